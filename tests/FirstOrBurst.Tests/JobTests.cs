/*
 * Plays a Game1 through Driver the way a player would: it presses keys frame by frame, then reads
 * the game's private fields to check each job. The jobs covered are the title screen and music,
 * the high-score and credits screens, the start lights, steering, the computer cars, elimination,
 * name entry and quitting. Each test builds its own Driver and disposes it at the end through a
 * using declaration. Some tests set private fields, such as the score after a game over, to reach
 * a state without playing whole races.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace FirstOrBurst.Tests
{
    /// <summary>One test for each job of the game, played through the keys.</summary>
    public class JobTests
    {
        /// <summary>
        /// Where cars 0 to 3 stand when a race begins. They must still stand here while the start
        /// lights are on.
        /// </summary>
        static readonly Vector2[] StartLine = { new Vector2(530, 80), new Vector2(550, 40), new Vector2(420, 40), new Vector2(400, 80) };

        /// <summary>
        /// Reads a car's Position field through reflection and unboxes it as a Vector2.
        /// </summary>
        static Vector2 Position(Driver d, int car) => (Vector2)Driver.Get(d.Car(car), "Position");

        /// <summary>
        /// Returns the colour of the picture's top-left pixel. It loads the picture through the
        /// game's own content manager, so it is the same asset the screen draws.
        /// </summary>
        static Color PictureColor(Driver d, string asset)
        {
            Color[] data = new Color[1];
            d.Game.Content.Load<Texture2D>(asset).GetData(0, new Rectangle(0, 0, 1, 1), data, 0, 1);
            return data[0];
        }

        [Fact]
        public void StartShowsTheTitleScreenAndPlaysTheMusic()
        {
            using Driver d = new Driver();

            Assert.Equal("TITLESCREEN", d.State("gameState"));
            Assert.Equal(800, d.Game.GraphicsDevice.PresentationParameters.BackBufferWidth);
            Assert.Equal(620, d.Game.GraphicsDevice.PresentationParameters.BackBufferHeight);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);

            Color[] screen = d.Draw();
            // The back buffer is indexed y * 800 + x. So these check the logo's corner pixel at
            // (240, 30) and the menu's corner pixel at (270, 370).
            Assert.Equal(PictureColor(d, "pictures\\TitleLogo"), screen[30 * 800 + 240]);
            Assert.Equal(PictureColor(d, "pictures\\Menu"), screen[370 * 800 + 270]);
            // The copyright, web address and version lines are red text at (650, 550).
            Assert.Contains(Enumerable.Range(550 * 800, 45 * 800).Select(i => screen[i]), c => c.R > 128 && c.G < 64);
        }

        [Fact]
        public void HShowsTheHighScoresAndQReturns()
        {
            using Driver d = new Driver();

            // Press holds the key for one frame and releases it on the next.
            d.Press(Keys.H);
            Assert.Equal("HIGHSCORES", d.State("gameState"));
            // The default table runs from 20 down to 2 in steps of two: i = 0 gives "Nobody - 20"
            // and i = 9 gives "Nobody - 2". HighScorePos is -1 when no row is taking a name.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => "Nobody - " + (20 - 2 * i)), d.Rows());
            Assert.Equal(-1, d["HighScorePos"]);

            d.Press(Keys.Q);
            Assert.Equal("TITLESCREEN", d.State("gameState"));
        }

        [Fact]
        public void CShowsTheCreditsAndQReturns()
        {
            using Driver d = new Driver();

            d.Press(Keys.C);
            Assert.Equal("CREDITS", d.State("gameState"));

            d.Press(Keys.Q);
            Assert.Equal("TITLESCREEN", d.State("gameState"));
        }

        [Fact]
        public void SStartsARaceBehindTheStartLights()
        {
            using Driver d = new Driver();

            // A single frame with S held is enough to enter the race.
            d.Frame(Keys.S);
            Assert.Equal("GAME", d.State("gameState"));
            Assert.Equal(1, d["race"]);
            Assert.Equal(0, d["score"]);
            Assert.Equal(StartLine, Enumerable.Range(0, 4).Select(i => Position(d, i)));
            // Exactly four of the maxCars slots are in use.
            Assert.Equal(4, Enumerable.Range(0, Game1.maxCars).Count(i => (bool)Driver.Get(d.Car(i), "Active")));

            // Up is held all along; each light comes one frame after its interval has passed.
            List<int> gaps = new List<int>();
            string light = d.State("gameStartState");
            int since = 0;
            // The ten-second cap makes a stuck light sequence fail the test instead of hanging it.
            // since counts the frames up to and including the frame on which the state changed.
            for (int frame = 0; frame < 60 * 10 && light != "RED_LIGHTS_DONE"; frame++)
            {
                d.Frame(Keys.Up);
                since++;
                if (d.State("gameStartState") != light)
                {
                    light = d.State("gameStartState");
                    gaps.Add(since);
                    since = 0;
                }
                // Holding Up must not move any car until the lights go off.
                if (light != "RED_LIGHTS_OFF" && light != "RED_LIGHTS_DONE")
                    Assert.Equal(StartLine, Enumerable.Range(0, 4).Select(i => Position(d, i)));
            }
            // Each gap is its interval in frames plus the frame the change waits. Five lights of
            // 60 frames (one second) give 61 each, then 240 frames (four seconds) give 241, and 30
            // frames (half a second) give 31.
            Assert.Equal(new[] { 61, 61, 61, 61, 61, 241, 31 }, gaps);
            // Once the lights are done, the held Up has moved the player off the line.
            Assert.NotEqual(StartLine[0], Position(d, 0));

            d.Press(Keys.Q);
            Assert.Equal("TITLESCREEN", d.State("gameState"));
        }

        [Fact]
        public void ArrowsDriveThePlayersCar()
        {
            using Driver d = new Driver();
            d.StartRace();
            // The computer cars are switched off so that only the player's car moves and nothing
            // blocks it.
            for (int i = 1; i < 4; i++) Driver.Set(d.Car(i), "Active", false);
            object car = d.Car(0);

            // Left turns by 3 per frame and Right turns back by 3. Up moves 3 pixels along x at
            // angle 0 (530 to 533), and Down moves back 1 (533 to 532).
            d.Frame(Keys.Left);
            Assert.Equal(-3, Driver.Get(car, "Angle"));
            d.Frame(Keys.Right);
            Assert.Equal(0, Driver.Get(car, "Angle"));
            d.Frame(Keys.Up);
            Assert.Equal(new Vector2(533, 80), Position(d, 0));
            d.Frame(Keys.Down);
            Assert.Equal(new Vector2(532, 80), Position(d, 0));

            // Opaque pixels of the collision texture slow the car to a third.
            Color[] track = (Color[])Driver.Get(d.Element("tracks", 0), "TextureData");
            // Driver.Get returns the game's own array, so filling it changes the track the game
            // tests against. Up then moves 3 / 3 = 1 pixel (532 to 533), and Right turns by 1
            // instead of 3.
            System.Array.Fill(track, Color.White);
            d.Frame(Keys.Up);
            Assert.Equal(new Vector2(533, 80), Position(d, 0));
            d.Frame(Keys.Right);
            Assert.Equal(1, Driver.Get(car, "Angle"));
            // The track is made clear again and the angle reset, so the next checks start driving
            // straight.
            System.Array.Fill(track, Color.Transparent);
            Driver.Set(car, "Angle", 0);

            // A move into another car is refused.
            Driver.Set(d.Car(1), "Active", true);
            // Car 1 sits 42 pixels ahead on the same line. Car 0's 3-pixel step would run into it,
            // so x stays at 533.
            Driver.Set(d.Car(1), "Position", new Vector2(575, 80));
            Driver.Set(d.Car(1), "Angle", 0);
            d.Frame(Keys.Up);
            Assert.Equal(new Vector2(533, 80), Position(d, 0));
            Driver.Set(d.Car(1), "Active", false);

            // Two frames of Up from 799 would reach 805, but the position stops at 800, the
            // back-buffer width.
            Driver.Set(car, "Position", new Vector2(799, 300));
            d.Frames(2, Keys.Up);
            Assert.Equal(new Vector2(800, 300), Position(d, 0));
        }

        [Fact]
        public void ComputerCarsFollowTheRouteAndBackUpAfterACollision()
        {
            using Driver d = new Driver();
            d.StartRace();
            // Records each track section car 1 enters, starting from section 0.
            List<int> route = new List<int> { 0 };
            // Wraps Driver.Frame and appends car 1's section whenever it differs from the last one
            // recorded.
            void Frame(params Keys[] keys)
            {
                d.Frame(keys);
                int section = (int)Driver.Get(d.Car(1), "trackSection");
                if (section != route[route.Count - 1]) route.Add(section);
            }

            // Car 3 drives into the player's car, which stands still.
            object car3 = d.Car(3);
            // No keys are held, so the player's car stands still. The loop waits up to one second
            // for car 3 to hit it and start backing up.
            for (int i = 0; i < 60 && !(bool)Driver.Get(car3, "BackingUp"); i++) Frame();
            float x = Position(d, 3).X;
            // Backing up moves car 3 one pixel left per frame for four frames and then ends.
            for (int i = 1; i <= 4; i++)
            {
                Assert.True((bool)Driver.Get(car3, "BackingUp"));
                Frame();
                Assert.Equal(x - i, Position(d, 3).X);
            }
            Assert.False((bool)Driver.Get(car3, "BackingUp"));

            // The player drives off to the right edge, and car 1 goes round.
            for (int i = 0; i < 60 * 30 && (route.Count < 3 || route[route.Count - 1] != 0); i++) Frame(Keys.Up);
            // Section 4 forks: one route goes through 5, the other through 6 and 7. Both join
            // again at 8 and wrap from 10 to 0.
            Assert.Contains(string.Join(",", route), new[] { "0,1,2,3,4,5,8,9,10,0", "0,1,2,3,4,6,7,8,9,10,0" });
        }

        [Fact]
        public void TheFirstRoundEliminatesAPlayerWhoNeverLaps()
        {
            using Driver d = new Driver();

            // The player holds Up from the lights and never finishes a lap. The three computer
            // cars' laps total 3 when the player is eliminated.
            d.PlayUntilGameOver();

            Assert.True((bool)d["gameOver"]);
            Assert.False((bool)Driver.Get(d.Car(0), "Active"));
            Assert.True((bool)Driver.Get(d.Car(0), "Exploding"));
            Assert.Equal(3, Enumerable.Range(1, 3).Sum(i => (int)Driver.Get(d.Car(i), "lap")));
            Assert.Equal(0, d["score"]);
            Assert.Equal(1, d["race"]);
            // Draws the game-over frame, with the player's car exploding, to check that drawing it
            // does not throw.
            d.Draw();
        }

        [Fact]
        public void AFiledScoreTakesATypedName()
        {
            using Driver d = new Driver();
            d.PlayUntilGameOver();
            // A score is set after the game over, so Q files it instead of a played score. 18 ties
            // the default 18 and takes row 1, above it, with an empty name.
            d["score"] = 18;

            d.Press(Keys.Q);
            Assert.Equal("HIGHSCORES", d.State("gameState"));
            Assert.Equal(1, d["HighScorePos"]);
            Assert.Equal(" - 18", d.Rows()[1]);

            // A and B are typed, Back removes B, D7 types 7, and Enter ends the name. After that
            // HighScorePos returns to -1.
            foreach (Keys key in new[] { Keys.A, Keys.B, Keys.Back, Keys.D7, Keys.Enter }) d.Press(key);
            Assert.Equal("A7 - 18", d.Rows()[1]);
            Assert.Equal(-1, d["HighScorePos"]);

            d.Press(Keys.Q);
            Assert.Equal("TITLESCREEN", d.State("gameState"));
            // A new game starts from race 1 with no score and no game over, whatever the last game
            // left.
            d.Press(Keys.S);
            Assert.Equal("GAME", d.State("gameState"));
            Assert.Equal(1, d["race"]);
            Assert.Equal(0, d["score"]);
            Assert.False((bool)d["gameOver"]);
        }

        [Fact]
        public void MPausesAndResumesTheMusicButIsTypedInAName()
        {
            using Driver d = new Driver();

            // On the title screen, M toggles the music between paused and playing.
            d.Press(Keys.M);
            Assert.Equal(MediaState.Paused, MediaPlayer.State);
            d.Press(Keys.M);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);

            d.PlayUntilGameOver();
            d["score"] = 20;
            d.Press(Keys.Q);
            // While a name is being typed, M is a letter and the music keeps playing. The score of
            // 20 ties the top entry and so takes row 0.
            d.Press(Keys.M);
            Assert.Equal("M - 20", d.Rows()[0]);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }

        [Fact]
        public void EscapeEndsTheGame()
        {
            using Driver d = new Driver();

            d.Frame(Keys.Escape);

            // Driver never calls Run, so this test reads the exit flag that Escape sets, not
            // whether the game loop ended. Driver's field lookup walks up to the MonoGame base
            // class to find it.
            Assert.True((bool)d["_shouldExit"]);
        }
    }
}
