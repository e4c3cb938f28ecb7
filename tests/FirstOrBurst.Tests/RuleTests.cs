/*
 * Checks the pieces that the job tests rest on. These are pixel collision for plain rectangles and
 * for transformed sprites, the bounding box of a rotated rectangle, and car-to-car blocking. They
 * are also the track-section steps, checkpoints and laps, the end of a round, the end of a race,
 * elimination, high-score filing and name entry. The pure functions are called directly as
 * statics. The rest are set up by writing private fields through Driver, then calling one check
 * method of the game, so that no whole race has to be played.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace FirstOrBurst.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Fully opaque pixels, all White.
        /// </summary>
        static Color[] Opaque(int count) => Enumerable.Repeat(Color.White, count).ToArray();

        [Fact]
        public void IntersectPixelsOfRectanglesNeedsOpaquePixelsInTheOverlap()
        {
            // A is 2x2 and B is 6x2, each opaque only at its pixel (0, 1).
            Color[] dataA = new Color[4], dataB = new Color[12];
            // Index 2 is row 1, column 0 of the 2-wide A, and index 6 is row 1, column 0 of the
            // 6-wide B. At (0, 0) both opaque pixels fall on world (0, 1). At (1, 0) A's pixel
            // falls on (1, 1), which is clear in B, so the overlapping rectangles do not collide.
            // At (10, 10) they do not overlap at all.
            dataA[2] = dataB[6] = Color.White;
            Rectangle b = new Rectangle(0, 0, 6, 2);

            Assert.True(Game1.IntersectPixels(new Rectangle(0, 0, 2, 2), dataA, b, dataB));
            Assert.False(Game1.IntersectPixels(new Rectangle(1, 0, 2, 2), dataA, b, dataB));
            Assert.False(Game1.IntersectPixels(new Rectangle(10, 10, 2, 2), dataA, b, dataB));
        }

        [Fact]
        public void IntersectPixelsOfTransformedSpritesNeedsOpaquePixelsInBoth()
        {
            // A is an opaque 4x1 line; B is 4x4, opaque only at its pixel (0, 3).
            Color[] dataB = new Color[16];
            // Index 12 is row 3, column 0 of the 4-wide B. Rotating by a quarter turn maps A's
            // pixel (3, 0) to (0, 3), onto B's opaque pixel. Translating by (1, 3) lays A over
            // (1..4, 3) and misses B's pixel at (0, 3).
            dataB[12] = Color.White;

            Assert.True(Game1.IntersectPixels(Matrix.CreateRotationZ(MathHelper.PiOver2), 4, 1, Opaque(4), Matrix.Identity, 4, 4, dataB));
            Assert.False(Game1.IntersectPixels(Matrix.CreateTranslation(1, 3, 0), 4, 1, Opaque(4), Matrix.Identity, 4, 4, dataB));
            Assert.False(Game1.IntersectPixels(Matrix.CreateTranslation(10, 10, 0), 4, 1, Opaque(4), Matrix.Identity, 4, 4, dataB));
        }

        [Fact]
        public void CalculateBoundingRectangleHoldsTheRotatedCorners()
        {
            // The row-vector product rotates first, then translates. The corners (0,0), (40,0),
            // (0,20) and (40,20) turn to (0,0), (0,40), (-20,0) and (-20,40), then shift to x
            // 80..100 and y 100..140.
            Matrix transform = Matrix.CreateRotationZ(MathHelper.PiOver2) * Matrix.CreateTranslation(100, 100, 0);

            Assert.Equal(new Rectangle(80, 100, 20, 40), Game1.CalculateBoundingRectangle(new Rectangle(0, 0, 40, 20), transform));
        }

        [Fact]
        public void CheckCarCollisionsReturnsTheFirstActiveCarInTheWay()
        {
            using Driver d = new Driver();
            // Starting the race places the cars. The check is then called directly, without
            // waiting for the lights.
            d.Press(Keys.S);
            // Cars 1 and 2 are put just ahead of car 0 at (530, 80). With 3 as the third argument
            // both are in the way and car 1, the lower index, is returned. With -3 neither is.
            // Once car 1 is inactive, car 2 is returned.
            Driver.Set(d.Car(1), "Position", new Vector2(572, 80));
            Driver.Set(d.Car(2), "Position", new Vector2(572, 82));

            Assert.Equal(1, d.Game.CheckCarCollisions(0, 0, 3, 0));
            Assert.Equal(Game1.NO_COLLISION, d.Game.CheckCarCollisions(0, 0, -3, 0));
            Driver.Set(d.Car(1), "Active", false);
            Assert.Equal(2, d.Game.CheckCarCollisions(0, 0, 3, 0));
        }

        [Fact]
        public void CheckTrackSectionsForksAtFourJumpsFromFiveAndWrapsAfterTen()
        {
            using Driver d = new Driver();
            d.Press(Keys.S);
            object car = d.Car(1);
            // Puts car 1 in a section at a position, runs the section check, and returns the
            // section the car is in afterwards.
            int Next(int section, float x, float y)
            {
                Driver.Set(car, "trackSection", section);
                Driver.Set(car, "Position", new Vector2(x, y));
                d.Game.CheckTrackSections(1);
                return (int)Driver.Get(car, "trackSection");
            }

            // The same input, tried 100 times, gives both 5 and 6 and nothing else, so the step
            // out of section 4 varies between calls.
            Assert.Equal(new[] { 5, 6 }, Enumerable.Range(0, 100).Select(i => Next(4, 375, 0)).Distinct().OrderBy(s => s));
            // Section 5 goes straight to 8, past 6 and 7. Section 10 wraps to 0.
            Assert.Equal(8, Next(5, 126, 0));
            Assert.Equal(0, Next(10, 0, 130));
            Assert.Equal(2, Next(1, 0, 107));
            // At (677, 42), section 0 is kept.
            Assert.Equal(0, Next(0, 677, 42));
        }

        /// <summary>
        /// Places the car at the point (4, 50) in the checkpoint's own frame. That frame is rotated
        /// by the checkpoint's Angle in degrees and moved to its Position. The car is then set to
        /// angle 0 and the checkpoint is checked for that car.
        /// </summary>
        static void PutOnCheckpoint(Driver d, int car, int checkpoint)
        {
            object mark = d.Element("checkpoints", checkpoint);
            Matrix transform = Matrix.CreateRotationZ(MathHelper.ToRadians((int)Driver.Get(mark, "Angle"))) *
                               Matrix.CreateTranslation(new Vector3((Vector2)Driver.Get(mark, "Position"), 0));
            Driver.Set(d.Car(car), "Position", Vector2.Transform(new Vector2(4, 50), transform));
            Driver.Set(d.Car(car), "Angle", 0);
            d.Game.CheckCheckpoint(car);
        }

        /// <summary>Sets the round's counters and the laps of cars 0-3, then lets one car end its lap.</summary>
        static void EndLap(Driver d, int car, int carsToFinish, int lapCounter, int finished, params int[] laps)
        {
            d["carsToFinish"] = carsToFinish;
            d["carToFinishLapCounter"] = lapCounter;
            d["carsToFinishCounter"] = finished;
            for (int i = 0; i < laps.Length; i++) Driver.Set(d.Car(i), "lap", laps[i]);
            // Being started with checkpoint 2 passed, reaching checkpoint 3 completes the car's
            // lap.
            Driver.Set(d.Car(car), "started", true);
            Driver.Set(d.Car(car), "checkpoint", 2);
            PutOnCheckpoint(d, car, 3);
        }

        static int Lap(Driver d, int car) => (int)Driver.Get(d.Car(car), "lap");

        static bool Active(Driver d, int car) => (bool)Driver.Get(d.Car(car), "Active");

        [Fact]
        public void CheckCheckpointStartsAtTheStartLineAndCountsLapsInOrder()
        {
            using Driver d = new Driver();
            d.Press(Keys.S);

            // Checkpoint 1 does not start a car, but checkpoint 3 does. Then 2 and 3 alone do not
            // make a lap, while 0, 1, 2 and 3 in order do. Only the player's lap raises the score.
            PutOnCheckpoint(d, 0, 1);
            Assert.False((bool)Driver.Get(d.Car(0), "started"));
            PutOnCheckpoint(d, 0, 3);
            Assert.True((bool)Driver.Get(d.Car(0), "started"));

            PutOnCheckpoint(d, 0, 2);
            PutOnCheckpoint(d, 0, 3);
            Assert.Equal(0, Lap(d, 0));
            foreach (int checkpoint in new[] { 0, 1, 2, 3 }) PutOnCheckpoint(d, 0, checkpoint);
            Assert.Equal(1, Lap(d, 0));
            Assert.Equal(1, d["score"]);

            foreach (int checkpoint in new[] { 3, 0, 1, 2, 3 }) PutOnCheckpoint(d, 1, checkpoint);
            Assert.Equal(1, Lap(d, 1));
            Assert.Equal(1, d["score"]);
        }

        [Fact]
        public void CheckCheckpointExplodesTheCarsBehindAtTheEndOfARound()
        {
            using Driver d = new Driver();
            d.StartRace();
            // Car 1 goes from lap 0 to lap 1, joining the 2 cars already counted for a total of 3
            // = carsToFinish. That ends the round. Car 3, still on lap 0, explodes, while the
            // player on lap 1 is safe. The next round needs 2 cars to finish lap 2.
            EndLap(d, 1, 3, 1, 2, 1, 0, 2, 0);

            Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(i => Active(d, i)));
            Assert.True((bool)Driver.Get(d.Car(3), "Exploding"));
            Assert.False((bool)d["gameOver"]);
            Assert.Equal(2, d["carsToFinish"]);
            Assert.Equal(2, d["carToFinishLapCounter"]);
            // Car 2, already on its second lap, counts toward the next round.
            Assert.Equal(1, d["carsToFinishCounter"]);

            int frames = 0;
            // Frames run until the explosion ends, at most 600, and its progress stops at 18.
            while ((bool)Driver.Get(d.Car(3), "Exploding") && frames < 600) { d.Frame(); frames++; }
            Assert.Equal(18, Driver.Get(d.Car(3), "ExplodeProgress"));
        }

        [Fact]
        public void CheckCheckpointStartsTheNextRaceAfterTheLastRound()
        {
            using Driver d = new Driver();
            d.StartRace();
            d["score"] = 5;

            // Car 0 goes from lap 2 to lap 3, meeting lapCounter 3 while only 1 car was needed, so
            // the race is over. The race count rises to 2, the score goes from 5 to 6, laps and
            // cars reset, the lights restart, and the counters return to 3 cars and lap 1.
            EndLap(d, 0, 1, 3, 0, 2, 2, 3, 1);

            Assert.Equal(2, d["race"]);
            Assert.Equal(6, d["score"]);
            Assert.False((bool)d["gameOver"]);
            Assert.Equal("RED_LIGHTS_0", d.State("gameStartState"));
            Assert.Equal(new[] { 0, 0, 0, 0 }, Enumerable.Range(0, 4).Select(i => Lap(d, i)));
            Assert.True(Enumerable.Range(0, 4).All(i => Active(d, i)));
            Assert.Equal(3, d["carsToFinish"]);
            Assert.Equal(1, d["carToFinishLapCounter"]);
        }

        [Fact]
        public void CheckCheckpointEndsTheGameWhenThePlayerIsBehind()
        {
            using Driver d = new Driver();
            d.StartRace();
            // Car 1 reaches lap 2 as the second finisher needed, which ends the round. The player,
            // still on lap 1, explodes and the game is over. The lap counter and the race stay as
            // they were.
            EndLap(d, 1, 2, 2, 1, 1, 1, 2, 2);

            Assert.True((bool)d["gameOver"]);
            Assert.True((bool)Driver.Get(d.Car(0), "Exploding"));
            Assert.Equal(new[] { false, true, true, true }, Enumerable.Range(0, 4).Select(i => Active(d, i)));
            Assert.Equal(2, d["carToFinishLapCounter"]);
            Assert.Equal(1, d["race"]);
        }

        /// <summary>
        /// Starts a race, forces a game over with the given score, and presses Q to file it. The
        /// caller disposes the returned Driver.
        /// </summary>
        static Driver FileScore(int score)
        {
            Driver d = new Driver();
            d.Press(Keys.S);
            d["gameOver"] = true;
            d["score"] = score;
            d.Press(Keys.Q);
            return d;
        }

        [Fact]
        public void AScoreGoesAboveEqualEntriesAndALowerOneIsNotFiled()
        {
            using (Driver d = FileScore(18))
            {
                // 18 ties the default 18 and goes above it. The table keeps ten rows, so "Nobody -
                // 2" drops off. A score of 2 ties the last entry and takes row 9. A score of 1 is
                // below every entry, so nothing is filed and no name is typed.
                Assert.Equal(new[] { "Nobody - 20", " - 18", "Nobody - 18", "Nobody - 16", "Nobody - 14", "Nobody - 12",
                                     "Nobody - 10", "Nobody - 8", "Nobody - 6", "Nobody - 4" }, d.Rows());
                Assert.True((bool)d["NameEditing"]);
            }
            using (Driver d = FileScore(2))
            {
                Assert.Equal(" - 2", d.Rows()[9]);
                Assert.Equal(9, d["HighScorePos"]);
            }
            using (Driver d = FileScore(1))
            {
                Assert.Equal("HIGHSCORES", d.State("gameState"));
                Assert.Equal(Enumerable.Range(0, 10).Select(i => "Nobody - " + (20 - 2 * i)), d.Rows());
                Assert.Equal(-1, d["HighScorePos"]);
                Assert.False((bool)d["NameEditing"]);
            }
        }

        [Fact]
        public void EnterNameTypesLettersAndTopRowDigitsOnly()
        {
            using Driver d = FileScore(20);
            string Name() => (string)Driver.Get(d.Element("HighScores", 0), "name");

            // Back on an empty name does nothing. Numpad digits, function keys, punctuation, Shift
            // and Tab type nothing.
            d.Press(Keys.Back);
            foreach (Keys key in new[] { Keys.NumPad1, Keys.F1, Keys.OemComma, Keys.LeftShift, Keys.Tab }) d.Press(key);
            Assert.Equal("", Name());

            // Holding Z for three frames types one Z, because a key counts only on the frame it
            // goes down.
            d.Frames(3, Keys.Z);
            d.Frame();
            for (Keys key = Keys.D0; key <= Keys.D9; key++) d.Press(key);
            Assert.Equal("Z0123456789", Name());

            for (int i = 0; i < 12; i++) d.Press(Keys.A + i);
            Assert.Equal("Z0123456789ABCDEFGHI", Name());
            d.Press(Keys.Space);
            Assert.Equal(20, Name().Length);
            d.Press(Keys.Back);
            d.Press(Keys.Space);
            Assert.Equal("Z0123456789ABCDEFGH ", Name());
            // No Enter was pressed, so the row is still taking a name.
            Assert.True((bool)d["NameEditing"]);
        }
    }
}
