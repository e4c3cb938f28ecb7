/*
 * Runs a top-down racing game on XNA, with title, high-score, credits and race screens chosen by
 * gameState. Update reads input once per frame and switches screens on newly pressed keys. It then
 * steps the start lights and moves the player's car (index 0) and three computer cars, testing
 * each proposed move for pixel overlap with other cars and the track. Computer cars steer along a
 * chain of waypoints, and every car counts laps through four ordered checkpoints. Each round of
 * lap completions explodes the cars lagging behind, until the player either wins into the next
 * race or is eliminated. Draw renders whatever state Update leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace FirstOrBurst
{
    public class Game1 : Microsoft.Xna.Framework.Game
    {

        /// <summary>
        /// Set when the player's car is eliminated. While it is true, race updates stop and Q files
        /// the score instead of going back to the title.
        /// </summary>
        bool gameOver = false;
        private GraphicsDeviceManager graphics;
        private SpriteBatch spriteBatch;
        private SpriteFont font1;
        private SpriteFont font2;
        private gameStates gameState;
        private gameStartStates gameStartState;
        /// <summary>
        /// Seconds added up by Update. The start-light sequence sets it back at each stage,
        /// StartNextRace zeroes it, and explosion frames are timed against it.
        /// </summary>
        private double gameTimer;
        /// <summary>
        /// Only ever set to 0, so each start-light test measures gameTimer itself.
        /// </summary>
        private double gameStartStateTimer;

        public const int maxCars = 10; 
        public const int maxCheckpoints = 4; 
        public const int maxTrackSections = 11;
        public const int maxHighScores = 10;
        /// <summary>
        /// Seconds each explosion frame is held. With 18 frames, an explosion lasts about 1.8
        /// seconds.
        /// </summary>
        public const double explosionTime = 0.1;
        /// <summary>
        /// Returned by CheckCarCollisions when no car is hit. -1 can never be a valid index into
        /// cars.
        /// </summary>
        public const int NO_COLLISION = -1;
        /// <summary>
        /// A backing-up computer car stops once its progress exceeds this. With 3, it reverses for
        /// 4 frames (progress 1 to 4).
        /// </summary>
        public const int BACKING_UP_DISTANCE = 3;

        /// <summary>
        /// Index 0 is the player. StartNextRace activates indices 0 to 3, and the others stay
        /// inactive and are skipped everywhere.
        /// </summary>
        Car[] cars = new Car[maxCars]; 

        /// <summary>
        /// Lap completions needed to end the current elimination round. It starts at 3 each race
        /// and drops by one per round.
        /// </summary>
        int carsToFinish;
        /// <summary>
        /// Lap completions counted toward the current round. Any car's lap adds one, including a
        /// second lap by the same car.
        /// </summary>
        int carsToFinishCounter;
        /// <summary>
        /// When a round ends, active cars with fewer laps than this are exploded.
        /// </summary>
        int carToFinishLapCounter;

        Checkpoint[] checkpoints = new Checkpoint[maxCheckpoints];
        Track[] tracks = new Track[1];
        TrackSection[] tracksections = new TrackSection[maxTrackSections];
        /// <summary>
        /// Kept sorted from highest score at index 0 to lowest at the end. The insertion code in
        /// Update relies on that order.
        /// </summary>
        HighScore[] HighScores = new HighScore[maxHighScores];

        /// <summary>
        /// IsKeyPressed compares these two states. The previous state is stored at the end of
        /// Update, so a held key counts as pressed on one frame only.
        /// </summary>
        KeyboardState currentKeyboardState;
        KeyboardState prevKeyboardState;

        /// <summary>
        /// Results of the most recent collision tests. They are reused for each car in turn within
        /// a frame.
        /// </summary>
        bool collisionTrack = false;
        int collisionCar = NO_COLLISION;

        /// <summary>
        /// True while the player types a name into HighScores[HighScorePos]. EnterName keeps its
        /// own pair of keyboard snapshots, separate from the per-frame pair above.
        /// </summary>
        bool NameEditing = false;
        KeyboardState oldNameKeyboardState;
        KeyboardState currentNameKeyboardState;

        /// <summary>
        /// Replaced with a new image at each start-light stage, and reset to the unlit image when
        /// the lights go out.
        /// </summary>
        Texture2D StartLights;
        Texture2D Explosion;
        Texture2D TitleScreenTitle;
        Texture2D TitleScreenMenu;

        int score;
        int race;
        int ReachedScore;
        /// <summary>
        /// Row of HighScores being edited and drawn in red. -1 means none.
        /// </summary>
        int HighScorePos = -1;

        Random random = new Random();

        /// <summary>
        /// Lets the music start on the first Update only, after content has loaded.
        /// </summary>
        bool firstUpdate = true;
        bool MusicOn = true;
        Song Music1;

        SoundEffect soundEffect;

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            // Every Content.Load path in this class is relative to this folder.
            Content.RootDirectory = "Content";
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // In XNA, base.Initialize calls LoadContent before returning. LoadContent's car setup
            // and ResetGame have therefore already run by the time the lines below execute, so
            // nothing LoadContent does may depend on them.
            base.Initialize();

            //This stuff should stay here unless you move it into an even earlier method
            gameState = gameStates.TITLESCREEN;
            // 800 by 620: cars are clamped to Y 600, and the bottom 20 pixels hold the score, lap
            // and race text drawn at Y 600.
            graphics.PreferredBackBufferWidth = 800;
            graphics.PreferredBackBufferHeight = 620;
            graphics.ApplyChanges();

            // Waypoints for computer cars. Each Position is the end point of a section, tested on
            // one axis only. AngleEnd is the heading in degrees the car turns toward while it is
            // in that section.
            for (int i = 0; i < maxTrackSections; i++)
            {
                tracksections[i] = new TrackSection();
            }

            // A car leaves section 0 when its X comes within 2 pixels of 674. Until then it turns
            // clockwise toward heading 0.
            tracksections[0].Position.X = 674;
            tracksections[0].Position.Y = 42;
            tracksections[0].EndAxisIsX = true;
            tracksections[0].NextPointAngleClockwise = true;
            tracksections[0].AngleEnd = 0;

            tracksections[1].Position.X = 742;
            tracksections[1].Position.Y = 107;
            tracksections[1].EndAxisIsX = false;
            tracksections[1].NextPointAngleClockwise = true;
            tracksections[1].AngleEnd = 90;

            tracksections[2].Position.X = 467;
            tracksections[2].Position.Y = 167;
            tracksections[2].EndAxisIsX = true;
            tracksections[2].NextPointAngleClockwise = true;
            tracksections[2].AngleEnd = 180;

            tracksections[3].Position.X = 714;
            tracksections[3].Position.Y = 472;
            tracksections[3].EndAxisIsX = false;
            tracksections[3].NextPointAngleClockwise = false;
            tracksections[3].AngleEnd = 37;

            // Section 4 is a fork: CheckTrackSections sends a car on to 5 or 6 at random. Section
            // 5 then jumps to 8, skipping 6 and 7, which form the other branch.
            tracksections[4].Position.X = 373;
            tracksections[4].Position.Y = 447;
            tracksections[4].EndAxisIsX = true;
            tracksections[4].NextPointAngleClockwise = true;
            tracksections[4].AngleEnd = 200;

            tracksections[5].Position.X = 128;
            tracksections[5].Position.Y = 528;
            tracksections[5].EndAxisIsX = true;
            tracksections[5].NextPointAngleClockwise = false;
            tracksections[5].AngleEnd = 160;

            tracksections[6].Position.X = 319;
            tracksections[6].Position.Y = 371;
            tracksections[6].EndAxisIsX = false;
            tracksections[6].NextPointAngleClockwise = true;
            tracksections[6].AngleEnd = 250;

            tracksections[7].Position.X = 152;
            tracksections[7].Position.Y = 374;
            tracksections[7].EndAxisIsX = true;
            tracksections[7].NextPointAngleClockwise = false;
            tracksections[7].AngleEnd = 160;

            tracksections[8].Position.X = 67;
            tracksections[8].Position.Y = 328;
            tracksections[8].EndAxisIsX = false;
            tracksections[8].NextPointAngleClockwise = true;
            tracksections[8].AngleEnd = 270;

            tracksections[9].Position.X = 0;
            tracksections[9].Position.Y = 228;
            tracksections[9].EndAxisIsX = false;
            tracksections[9].NextPointAngleClockwise = true;
            tracksections[9].AngleEnd = 315;

            // Section 10 is the last one. Passing its Y of 130 wraps the car back to section 0.
            tracksections[10].Position.X = 0;
            tracksections[10].Position.Y = 130;
            tracksections[10].EndAxisIsX = false;
            tracksections[10].NextPointAngleClockwise = false;
            tracksections[10].AngleEnd = 225;

            // Default table of scores 20, 18, ..., 2. Any final score of 2 or more therefore earns
            // a place at first.
            for (int i = 0; i < maxHighScores; i++)
            {
                HighScores[i] = new HighScore();
                HighScores[i].name = "Nobody";
                HighScores[i].score = 20 - (i * 2);
            }
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            font1 = Content.Load<SpriteFont>("fonts\\SpriteFont1");
            font2 = Content.Load<SpriteFont>("fonts\\SpriteFont2");

            Music1 = Content.Load<Song>("sounds\\Feelin Good");
            // Set before the first Play, which happens on the first Update.
            MediaPlayer.IsRepeating = true;
            soundEffect = Content.Load<SoundEffect>("sounds\\explosion-02");

            TitleScreenTitle = Content.Load<Texture2D>("pictures\\TitleLogo");
            TitleScreenMenu = Content.Load<Texture2D>("pictures\\Menu");
            StartLights = Content.Load<Texture2D>("pictures\\StartLights0Red");
            Explosion = Content.Load<Texture2D>("pictures\\TheExplosion");

            // Pixel colours are copied into TextureData so IntersectPixels can test exact overlap
            // with cars.
            for (int i = 0; i < maxCheckpoints; i++)
            {
                checkpoints[i] = new Checkpoint();
                checkpoints[i].Texture = Content.Load<Texture2D>("pictures\\Checkpoint");
                checkpoints[i].TextureData = new Color[checkpoints[i].Texture.Width * checkpoints[i].Texture.Height];
                checkpoints[i].Texture.GetData(checkpoints[i].TextureData);
                // With a zero origin, Position is the checkpoint's top-left corner, and rotation
                // pivots there.
                checkpoints[i].Origin = new Vector2(0, 0);
            }

            // Checkpoints in the order cars must cross them. Index 3 also serves as the start
            // line: a car that has not started is tested against index 3 only.
            checkpoints[0].Position.X = 460;
            checkpoints[0].Position.Y = 240;
            checkpoints[0].Angle = 60;

            checkpoints[1].Position.X = 770;
            checkpoints[1].Position.Y = 490;
            checkpoints[1].Angle = 90;

            checkpoints[2].Position.X = 120;
            checkpoints[2].Position.Y = 330;
            checkpoints[2].Angle = 90;

            checkpoints[3].Position.X = 598;
            checkpoints[3].Position.Y = 12;
            checkpoints[3].Angle = 0;

            // Position, Angle and Origin are all zero, so trackTransform works out to the identity
            // and track texels map straight to screen pixels.
            tracks[0] = new Track();
            tracks[0].Active = true;
            tracks[0].Position.X = 0;
            tracks[0].Position.Y = 0;
            tracks[0].Angle = 0;
            tracks[0].Texture = Content.Load<Texture2D>("tracks/Track01");
            tracks[0].TextureOverlay = Content.Load<Texture2D>("tracks/Track01Overlay");
            // Car collisions test the pixels of Texture, not the overlay that is drawn. Any opaque
            // pixel in it counts as a hit that slows a car.
            tracks[0].TextureData = new Color[tracks[0].Texture.Width * tracks[0].Texture.Height];
            tracks[0].Texture.GetData(tracks[0].TextureData);
            tracks[0].Origin = new Vector2(0, 0);
            tracks[0].trackTransform = Matrix.CreateTranslation(new Vector3(-tracks[0].Origin, 0.0f)) *
                                       Matrix.CreateRotationZ(MathHelper.ToRadians(tracks[0].Angle)) *
                                       Matrix.CreateTranslation(new Vector3(tracks[0].Position, 0.0f));

            // Every car must exist before ResetGame, which writes into all ten.
            for (int i = 0; i < maxCars; i++)
            {
                cars[i] = new Car();

                cars[i].lap = 0;
                cars[i].Active = false;
                cars[i].started = false;
                cars[i].checkpoint = -1;
                cars[i].trackSection = 0;
            }

            // Sets race 1, score 0, the start lights and the grid of cars 0 to 3.
            ResetGame();

            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(graphics.GraphicsDevice);
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            double elapsedTime = gameTime.ElapsedGameTime.TotalSeconds;
            gameTimer += elapsedTime;

            GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);

            // Allows the game to exit
            if (gamePadState.Buttons.Back == ButtonState.Pressed)
                this.Exit();

            currentKeyboardState = Keyboard.GetState();
            // Escape quits from any screen, as does the gamepad Back button above.
            if (currentKeyboardState.IsKeyDown(Keys.Escape))
            {
                this.Exit();
            }

            if (firstUpdate == true)
            {
                MediaPlayer.Play(Music1);
                firstUpdate = false;
            }

            // The title keys are tested one after another. Once S switches to GAME, the H and C
            // tests fail because they require TITLESCREEN.
            if ((gameState == gameStates.TITLESCREEN) && (IsKeyPressed(Keys.S)))
            {
                // ResetGame already zeroes gameTimer through StartNextRace. The assignments below
                // repeat that.
                ResetGame();

                gameState = gameStates.GAME;
                gameTimer = 0;
                gameStartStateTimer = 0;
            }

            if ((gameState == gameStates.TITLESCREEN) && (IsKeyPressed(Keys.H)))
            {
                gameState = gameStates.HIGHSCORES;
            }

            if ((gameState == gameStates.TITLESCREEN) && (IsKeyPressed(Keys.C)))
            {
                gameState = gameStates.CREDITS;
            }

            // M toggles music on any screen. It is blocked while a name is typed, because
            // EnterName accepts M as a letter.
            if (IsKeyPressed(Keys.M) && !NameEditing)
            {
                if (MusicOn == true)
                {
                    MusicOn = false;
                    MediaPlayer.Pause();
                }
                else
                {
                    MusicOn = true;
                    MediaPlayer.Resume();
                }
            }

            // Q has two uses. After game over on the race screen, it files the score. Otherwise,
            // from any screen including a race still running, it returns to the title. It is
            // ignored while typing so Q can be part of a name.
            if (IsKeyPressed(Keys.Q) && !NameEditing)
            {
                if ((gameOver == true) && (gameState == gameStates.GAME))
                {
                    ReachedScore = score;

                    // A score qualifies when it is at least the lowest entry, so a tie with the
                    // last place still gets in.
                    if (score >= HighScores[HighScores.Length - 1].score)
                    {
                        int i = HighScores.Length - 1;
                        // With the default table and a score of 10, i passes indices 9 to 5
                        // (scores 2, 4, 6, 8, 10) and stops at 4 (score 12). HighScorePos becomes
                        // 5, so the new entry lands above the equal score.
                        while ((i >= 0) && (HighScores[i].score <= score)) { i--; }
                        HighScorePos = i + 1;
                        // Shifts entries down one row from HighScorePos, dropping the old last
                        // entry. Working from the bottom up copies each row before it is
                        // overwritten.
                        for (i = HighScores.Length - 1; i > HighScorePos; i--)
                        {
                            HighScores[i].score = HighScores[i - 1].score;
                            HighScores[i].name = HighScores[i - 1].name;
                        }
                        // Starts the new entry with an empty name for EnterName to fill.
                        HighScores[HighScorePos].name = "";
                        HighScores[HighScorePos].score = score;
                    }
                    else
                    {
                        HighScorePos = -1;
                    }

                    // The table is shown whether or not the score qualified. Only a qualifying
                    // score starts name entry.
                    gameState = gameStates.HIGHSCORES;

                    if (HighScorePos != -1)
                    {
                        NameEditing = true;
                        // The Q that filed the score counts as already down, so it is not typed.
                        currentNameKeyboardState = currentKeyboardState;
                    }
                }
                else
                {
                    gameState = gameStates.TITLESCREEN;
                }
            }

            // Runs in the same frame as the Q press that opened the table, which EnterName ignores.
            if (gameState == gameStates.HIGHSCORES)
            {
                if ((NameEditing == true) && (HighScorePos != -1))
                {
                    EnterName(HighScorePos);
                }
            }

            // Race logic runs only on the race screen and only until the player is eliminated.
            if (gameOver == false && gameState == gameStates.GAME)
            {

                // Start-light ladder: one light comes on per second until five are lit, all five
                // stay for four more seconds, then they go out. Each stage sets gameTimer back, so
                // the next threshold counts from that stage and at most one stage advances per
                // frame.
                if (gameStartState != gameStartStates.RED_LIGHTS_DONE)
                {
                    if ((gameStartState == gameStartStates.RED_LIGHTS_0) && ((gameTimer - gameStartStateTimer) > 1))
                    {
                        gameStartState = gameStartStates.RED_LIGHTS_1;
                        StartLights = Content.Load<Texture2D>("pictures\\StartLights1Red");
                        gameTimer = gameStartStateTimer;
                    }
                    if ((gameStartState == gameStartStates.RED_LIGHTS_1) && ((gameTimer - gameStartStateTimer) > 1))
                    {
                        gameStartState = gameStartStates.RED_LIGHTS_2;
                        StartLights = Content.Load<Texture2D>("pictures\\StartLights2Red");
                        gameTimer = gameStartStateTimer;
                    }
                    if ((gameStartState == gameStartStates.RED_LIGHTS_2) && ((gameTimer - gameStartStateTimer) > 1))
                    {
                        gameStartState = gameStartStates.RED_LIGHTS_3;
                        StartLights = Content.Load<Texture2D>("pictures\\StartLights3Red");
                        gameTimer = gameStartStateTimer;
                    }
                    if ((gameStartState == gameStartStates.RED_LIGHTS_3) && ((gameTimer - gameStartStateTimer) > 1))
                    {
                        gameStartState = gameStartStates.RED_LIGHTS_4;
                        StartLights = Content.Load<Texture2D>("pictures\\StartLights4Red");
                        gameTimer = gameStartStateTimer;
                    }
                    if ((gameStartState == gameStartStates.RED_LIGHTS_4) && ((gameTimer - gameStartStateTimer) > 1))
                    {
                        gameStartState = gameStartStates.RED_LIGHTS_5;
                        StartLights = Content.Load<Texture2D>("pictures\\StartLights5Red");
                        gameTimer = gameStartStateTimer;
                    }
                    if ((gameStartState == gameStartStates.RED_LIGHTS_5) && ((gameTimer - gameStartStateTimer) > 4))
                    {
                        gameStartState = gameStartStates.RED_LIGHTS_OFF;
                        StartLights = Content.Load<Texture2D>("pictures\\StartLights0Red");
                        gameTimer = gameStartStateTimer;
                    }
                    // The lights-off stage lasts half a second. During it the unlit image is still
                    // drawn, while cars may already move (see the test below).
                    if ((gameStartState == gameStartStates.RED_LIGHTS_OFF) && ((gameTimer - gameStartStateTimer) > 0.5))
                    {
                        gameStartState = gameStartStates.RED_LIGHTS_DONE;
                    }
                }

                // Cars move in both OFF and DONE, so racing starts the moment the lights go out,
                // about nine seconds after the race begins.
                if ((gameStartState == gameStartStates.RED_LIGHTS_OFF) || (gameStartState == gameStartStates.RED_LIGHTS_DONE))
                {
                    KeyboardState keyboardState = Keyboard.GetState();

                    // Pixels per frame, truncated to an int. At XNA's default 60 updates a second,
                    // 200 × 1/60 ≈ 3.33 gives 3.
                    int speed = (int)(200 * gameTime.ElapsedGameTime.TotalSeconds);

                    bool carUpdate = false;
                    // turn, posX and posY describe the proposed move. Angle 0 moves along +X, and
                    // because screen Y grows downward, a positive turn rotates the car clockwise
                    // on screen.
                    int turn = 0;
                    float posX = 0;
                    float posY = 0;


                    if ((keyboardState.IsKeyDown(Keys.Left)) || (gamePadState.DPad.Left == ButtonState.Pressed))
                    {
                        carUpdate = true;
                        turn = -3;
                    }

                    // Right overrides Left when both are held. Down overrides Up in the same way
                    // below.
                    if ((keyboardState.IsKeyDown(Keys.Right)) || (gamePadState.DPad.Right == ButtonState.Pressed))
                    {
                        carUpdate = true;
                        turn = 3;
                    }

                    if ((keyboardState.IsKeyDown(Keys.Up)) || (gamePadState.DPad.Up == ButtonState.Pressed))
                    {
                        carUpdate = true;
                        posX = (float)(speed * System.Math.Cos(MathHelper.ToRadians(cars[0].Angle)));
                        posY = (float)(speed * System.Math.Sin(MathHelper.ToRadians(cars[0].Angle)));
                    }

                    if ((keyboardState.IsKeyDown(Keys.Down)) || (gamePadState.DPad.Down == ButtonState.Pressed))
                    {
                        carUpdate = true;
                        // speed/2 is integer division, so with speed 3 the car reverses 1 pixel
                        // per frame.
                        posX = -(float)((speed/2) * System.Math.Cos(MathHelper.ToRadians(cars[0].Angle)));
                        posY = -(float)((speed/2) * System.Math.Sin(MathHelper.ToRadians(cars[0].Angle)));
                    }

                    collisionCar = CheckCarCollisions(0, turn, posX, posY);

                    collisionTrack = false;
                    // Tests the proposed pose stored by CheckCarCollisions, not the car's current
                    // pose.
                    if (IntersectPixels(cars[0].carTransform, cars[0].carTexture.Width, cars[0].carTexture.Height, cars[0].carTextureData,
                                        tracks[0].trackTransform, tracks[0].Texture.Width, tracks[0].Texture.Height, tracks[0].TextureData))
                    {
                        collisionTrack = true;
                    }

                    // A move that would hit another car is dropped entirely. One that would
                    // overlap track pixels is applied at a third: with turn 3 and speed 3, the car
                    // turns 1 degree and moves 1 pixel.
                    if ((carUpdate == true) && (collisionCar == NO_COLLISION))
                    {
                        if (collisionTrack == false)
                        {
                            cars[0].Angle = cars[0].Angle + turn;
                            cars[0].Position.X = cars[0].Position.X + posX;
                            cars[0].Position.Y = cars[0].Position.Y + posY;
                        }
                        else
                        {
                            cars[0].Angle = cars[0].Angle + turn / 3;
                            cars[0].Position.X = cars[0].Position.X + posX / 3;
                            cars[0].Position.Y = cars[0].Position.Y + posY / 3;
                        }
                        // Keeps the player's centre inside the 800 by 600 play area. Unlike
                        // computer cars, the player's Angle is never wrapped.
                        cars[0].Position = Vector2.Clamp(cars[0].Position, new Vector2(0, 0), new Vector2(800, 600));
                    }

                    // Runs even when the car did not move, using its current pose.
                    CheckCheckpoint(0);

                    for (int i = 1; i < maxCars; i++)
                    {
                        if (cars[i].Active == true)
                        {
                            // A backing-up car reverses along its heading at a third of speed
                            // without turning. Its progress counts frames.
                            if (cars[i].BackingUp == true)
                            {
                                posX = -(float)(speed * System.Math.Cos(MathHelper.ToRadians(cars[i].Angle))) / 3;
                                posY = -(float)(speed * System.Math.Sin(MathHelper.ToRadians(cars[i].Angle))) / 3;
                                turn = 0;
                                cars[i].BackingUpProgress = cars[i].BackingUpProgress + 1;
                                if (cars[i].BackingUpProgress > BACKING_UP_DISTANCE)
                                    cars[i].BackingUp = false;
                            }
                            else
                            {
                                posX = (float)(speed * System.Math.Cos(MathHelper.ToRadians(cars[i].Angle)));
                                posY = (float)(speed * System.Math.Sin(MathHelper.ToRadians(cars[i].Angle)));
                                turn = 0;
                                // Turns 3 degrees per frame, in the section's direction, until
                                // Angle lies within 1 of AngleEnd. Toward AngleEnd 37 from 0, the
                                // angles run 0, 3, ..., 36 and stop, since 36 is neither ≤ 35 nor
                                // ≥ 39.
                                if ((cars[i].Angle <= tracksections[cars[i].trackSection].AngleEnd - 2) ||
                                   (cars[i].Angle >= tracksections[cars[i].trackSection].AngleEnd + 2))
                                {
                                    if (tracksections[cars[i].trackSection].NextPointAngleClockwise == true)
                                        turn = turn + 3;
                                    else
                                        turn = turn - 3;
                                }
                            }

                            // Tests the proposed move against the other cars' current poses, and
                            // stores the proposed transform for the track test below.
                            collisionCar = CheckCarCollisions(i, turn, posX, posY);

                            // A computer car that would hit a car skips the track test and does
                            // not move this frame.
                            if (collisionCar == NO_COLLISION)
                            {
                                collisionTrack = false;
                                if (IntersectPixels(cars[i].carTransform, cars[i].carTexture.Width, cars[i].carTexture.Height, cars[i].carTextureData,
                                                    tracks[0].trackTransform, tracks[0].Texture.Width, tracks[0].Texture.Height, tracks[0].TextureData))
                                {
                                    collisionTrack = true;
                                }

                                if (collisionTrack == false)
                                {
                                    cars[i].Angle = cars[i].Angle + turn;
                                    cars[i].Position.X = cars[i].Position.X + posX;
                                    cars[i].Position.Y = cars[i].Position.Y + posY;
                                    // Wraps only upward past 360, and only on a full-speed move.
                                    // Counter-clockwise turns can leave Angle negative.
                                    if (cars[i].Angle >= 360)
                                        cars[i].Angle = cars[i].Angle - 360;
                                }
                                else
                                {
                                    cars[i].Angle = cars[i].Angle + turn / 3;
                                    cars[i].Position.X = cars[i].Position.X + posX / 3;
                                    cars[i].Position.Y = cars[i].Position.Y + posY / 3;
                                }
                            }
                            else
                            {
                                // Computer car ran into another car, which often results from tough maneuvers.  Back it up a little.
                                cars[i].BackingUp = true;
                                // Restarts the backing-up count even if the car was already
                                // reversing.
                                cars[i].BackingUpProgress = 0;
                            }
                            // Waypoints are checked after the move, so the new position decides
                            // whether the car enters the next section.
                            CheckTrackSections(i);
                            CheckCheckpoint(i);
                        }
                        else
                        {
                            // Inactive cars are only animated while exploding. They advance one
                            // frame per explosionTime through 18 frames (three rows of six), after
                            // which they are no longer drawn.
                            if (cars[i].Exploding == true)
                            {
                                if (gameTimer > cars[i].explosionTimer)
                                {
                                    cars[i].ExplodeProgress = cars[i].ExplodeProgress + 1;
                                    if (cars[i].ExplodeProgress == 6 * 3)
                                    {
                                        cars[i].Exploding = false;
                                    }
                                    cars[i].explosionTimer = gameTimer + explosionTime;
                                }
                            }
                        }
                    }
                }

            }

            // Stored last so the next frame's IsKeyPressed sees this frame's keys as previous.
            prevKeyboardState = currentKeyboardState;

            base.Update(gameTime);
        }


        /// <summary>
        /// Black screen with the logo and menu images, plus credit text and the running assembly's
        /// version in the lower right.
        /// </summary>
        private void DrawTitleScreen()
        {
            GraphicsDevice.Clear(Color.Black);
            spriteBatch.Begin();

            spriteBatch.Draw(TitleScreenTitle, new Rectangle(230, 20, TitleScreenTitle.Width, TitleScreenTitle.Height), Color.White);
            spriteBatch.Draw(TitleScreenMenu, new Rectangle(260, 360, TitleScreenMenu.Width, TitleScreenMenu.Height), Color.White);
            spriteBatch.DrawString(font1, "(c) 2011: A. Sample", new Vector2(650, 550), Color.Red);
            spriteBatch.DrawString(font1, "www.racingstudio.example", new Vector2(650, 565), Color.Red);
            // Read from the executing assembly, so the version shown is the one built into the
            // program.
            Version AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            spriteBatch.DrawString(font1, "Version: " + AppVersion, new Vector2(650, 580), Color.Red);

            spriteBatch.End();
        }


        /// <summary>
        /// Draws row i at Y 260 + 20i. The row being edited is red, so the player can see where the
        /// name is typed.
        /// </summary>
        private void DrawHighScoresScreen()
        {
            GraphicsDevice.Clear(Color.White);

            spriteBatch.Begin();

            spriteBatch.DrawString(font2, "High Scores", new Vector2(300, 200), Color.Black, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);

            for (int i = 0; i < maxHighScores; i++)
            {
                if (HighScorePos == i)
                    spriteBatch.DrawString(font2, HighScores[i].name + " - " + HighScores[i].score, 
                                           new Vector2(300, 260 + (i * 20)), Color.Red, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);
                else
                    spriteBatch.DrawString(font2, HighScores[i].name + " - " + HighScores[i].score, 
                                           new Vector2(300, 260 + (i * 20)), Color.Black, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);
            }

            spriteBatch.DrawString(font1, "Press Q to return to title screen", new Vector2(300, 500), Color.Black, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);

            spriteBatch.End();
        }

        /// <summary>
        /// Static credits text. Q in Update returns to the title.
        /// </summary>
        private void DrawCreditsScreen()
        {
            GraphicsDevice.Clear(Color.White);

            spriteBatch.Begin();
            spriteBatch.DrawString(font2, "Credits:", new Vector2(300, 200), Color.Black, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);
            spriteBatch.DrawString(font2, "Programming: Alex Sample", new Vector2(300, 250), Color.Black, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);
            spriteBatch.DrawString(font2, "Music: Jordan Example", new Vector2(300, 290), Color.Black, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);
            spriteBatch.DrawString(font2, "Song title: Feelin Good", new Vector2(300, 310), Color.Black, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);
            spriteBatch.DrawString(font2, "Car images: Sam Placeholder", new Vector2(300, 350), Color.Black, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);
            spriteBatch.DrawString(font1, "Press Q to return to title screen", new Vector2(300, 500), Color.Black, 0, new Vector2(0, 0), 1.0f, SpriteEffects.None, 0);
            spriteBatch.End();
        }


        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // Only one screen matches gameState. Each helper clears the screen and opens its own
            // sprite batch.
            if (gameState == gameStates.TITLESCREEN)
            {
                DrawTitleScreen();
            }

            if (gameState == gameStates.HIGHSCORES)
            {
                DrawHighScoresScreen();
            }

            if (gameState == gameStates.CREDITS)
            {
                DrawCreditsScreen();
            }

            if (gameState == gameStates.GAME)
            {
                GraphicsDevice.Clear(Color.Black);

                spriteBatch.Begin();

                // Draws the overlay texture. Collisions use the track's other texture, loaded into
                // TextureData.
                spriteBatch.Draw(tracks[0].TextureOverlay, tracks[0].Position, null, Color.White, MathHelper.ToRadians(tracks[0].Angle), tracks[0].Origin, 1.0f, SpriteEffects.None, 0);

                // Lights stay on screen until DONE, so the unlit image also shows during OFF.
                if (gameStartState != gameStartStates.RED_LIGHTS_DONE)
                {
                    spriteBatch.Draw(StartLights, new Vector2(598,12), Color.White);
                }

                spriteBatch.DrawString(font1, "Score: " + score, new Vector2(10, 600), Color.White);
                // lap counts completed laps, so lap + 1 is the lap being driven.
                spriteBatch.DrawString(font1, "Lap: " + (cars[0].lap + 1) + "/3", new Vector2(80, 600), Color.Cyan);
                spriteBatch.DrawString(font1, "Race: " + race, new Vector2(140, 600), Color.Cyan);
                if (gameOver == true)
                {
                    spriteBatch.DrawString(font1, "Game Over (press Q)", new Vector2(300, 600), Color.Red);
                }

                foreach (Car car in cars)
                {
                    if (car.Active == true)
                    {
                        // carOrigin is the sprite centre, so the car rotates about its Position.
                        spriteBatch.Draw(car.carTexture, car.Position, null, Color.White, MathHelper.ToRadians(car.Angle), car.carOrigin, 1.0f, SpriteEffects.None, 0);
                    }
                    if (car.Exploding == true)
                    {
                        // Frames are 35 by 50 in three rows of six. Progress 8 picks the source
                        // rectangle at (70, 50). The frame is drawn with its top-left corner at
                        // the car's centre, with no rotation.
                        if (car.ExplodeProgress < 6)
                            spriteBatch.Draw(Explosion, car.Position, new Rectangle((car.ExplodeProgress * 35), 0, 35, 50), Color.White);
                        else
                            if (car.ExplodeProgress < 12)
                                spriteBatch.Draw(Explosion, car.Position, new Rectangle(((car.ExplodeProgress - 6) * 35), 50, 35, 50), Color.White);
                            else
                                spriteBatch.Draw(Explosion, car.Position, new Rectangle(((car.ExplodeProgress - 12) * 35), 100, 35, 50), Color.White);
                    }
                }
                
                
                spriteBatch.End();


            }

            base.Draw(gameTime);
        }

        /// <summary>
        /// New game: race 1 with a fresh grid, then the score and game-over flag cleared.
        /// </summary>
        private void ResetGame()
        {
            race = 1;
            StartNextRace();
            score = 0;
            gameOver = false;
        }

        /// <summary>
        /// Restarts the lights and the elimination counters, clears every car, then places cars 0
        /// to 3 and loads their textures. Cars 4 to 9 stay inactive.
        /// </summary>
        private void StartNextRace()
        {
            gameStartState = gameStartStates.RED_LIGHTS_0;
            // The first light comes a second after the race starts, as after S.
            gameTimer = 0;

            // With four cars, three rounds eliminate the trailing cars one round at a time until
            // carsToFinish reaches 0.
            carsToFinish = 3;
            carsToFinishCounter = 0;
            carToFinishLapCounter = 1;

            // Clears lap, checkpoint, waypoint, explosion and backing-up state left from the
            // previous race.
            for (int i = 0; i < maxCars; i++)
            {
                cars[i].lap = 0;
                cars[i].Active = false;
                cars[i].started = false;
                cars[i].checkpoint = -1;
                cars[i].trackSection = 0;
                cars[i].Exploding = false;
                cars[i].ExplodeProgress = 0;
                cars[i].BackingUp = false;
            }

            cars[0].Active = true;
            cars[0].Position.X = 530;
            cars[0].Position.Y = 80;
            cars[0].Angle = 0;
            cars[0].carTexture = Content.Load<Texture2D>("cars/Chevrolet Camaro Smaller");
            // Pixel data for IntersectPixels. carOrigin at the texture centre makes Position the
            // car's centre and rotation pivot.
            cars[0].carTextureData = new Color[cars[0].carTexture.Width * cars[0].carTexture.Height];
            cars[0].carTexture.GetData(cars[0].carTextureData);
            cars[0].carOrigin = new Vector2(cars[0].carTexture.Width / 2, cars[0].carTexture.Height / 2);

            cars[1].Active = true;
            cars[1].Position.X = 550;
            cars[1].Position.Y = 40;
            cars[1].Angle = 0;
            cars[1].carTexture = Content.Load<Texture2D>("cars/Chevrolet Camaro Smaller Green");
            cars[1].carTextureData = new Color[cars[1].carTexture.Width * cars[1].carTexture.Height];
            cars[1].carTexture.GetData(cars[1].carTextureData);
            cars[1].carOrigin = new Vector2(cars[1].carTexture.Width / 2, cars[1].carTexture.Height / 2);

            cars[2].Active = true;
            cars[2].Position.X = 420;
            cars[2].Position.Y = 40;
            cars[2].Angle = 0;
            cars[2].carTexture = Content.Load<Texture2D>("cars/Chevrolet Camaro Smaller Blue");
            cars[2].carTextureData = new Color[cars[2].carTexture.Width * cars[2].carTexture.Height];
            cars[2].carTexture.GetData(cars[2].carTextureData);
            cars[2].carOrigin = new Vector2(cars[2].carTexture.Width / 2, cars[2].carTexture.Height / 2);

            cars[3].Active = true;
            cars[3].Position.X = 400;
            cars[3].Position.Y = 80;
            cars[3].Angle = 0;
            cars[3].carTexture = Content.Load<Texture2D>("cars/Chevrolet Camaro Smaller Red");
            cars[3].carTextureData = new Color[cars[3].carTexture.Width * cars[3].carTexture.Height];
            cars[3].carTexture.GetData(cars[3].carTextureData);
            cars[3].carOrigin = new Vector2(cars[3].carTexture.Width / 2, cars[3].carTexture.Height / 2);

        }

     
        // Helper for checking if a key was pressed during this update
        private bool IsKeyPressed(Keys key)
        {
            // True only on the frame the key goes down. Holding the key does not repeat it.
            return currentKeyboardState.IsKeyDown(key) && prevKeyboardState.IsKeyUp(key);
        }

        private int RandomNumber(int min, int max)
        {
            // Random.Next excludes its upper bound, so adding 1 makes max inclusive.
            // RandomNumber(0, 1) returns 0 or 1.
            return random.Next(min, max + 1);
        }

        // Miscellaneous functions

        private void EnterName(int ListPos)
        {
            // Compares against its own previous snapshot, so each key counts once when it goes
            // down. The first call compares against the Q frame, so that Q is not typed.
            oldNameKeyboardState = currentNameKeyboardState;
            currentNameKeyboardState = Keyboard.GetState();

            // Several keys going down in the same frame are all handled, in the order
            // GetPressedKeys lists them.
            Keys[] pressedKeys = currentNameKeyboardState.GetPressedKeys();

            foreach (Keys pressedKey in pressedKeys)
            {
                if (oldNameKeyboardState.IsKeyUp(pressedKey))
                {
                    if (pressedKey == Keys.Enter)
                    {
                        // Ends editing and clears the highlight. The name stays as typed, even if
                        // empty.
                        NameEditing = false;
                        HighScorePos = -1;
                    }
                    else
                    {
                        if (pressedKey == Keys.Back)
                        {
                            // Backspace on an empty name does nothing.
                            if (HighScores[ListPos].name.Length > 0)
                                HighScores[ListPos].name = HighScores[ListPos].name.Remove(HighScores[ListPos].name.Length - 1, 1);
                        }
                        else
                        {
                            if (pressedKey == Keys.Space)
                            {
                                // Names are capped at 20 characters, for spaces as well as letters
                                // and digits.
                                if (HighScores[ListPos].name.Length < 20)
                                    HighScores[ListPos].name = HighScores[ListPos].name.Insert(HighScores[ListPos].name.Length, " ");
                            }
                            else
                            {
                                // Only the letters A–Z and the top-row digits D0–D9 are typed.
                                // Every other key, the numeric keypad included, is ignored.
                                if ((HighScores[ListPos].name.Length < 20) && ((pressedKey >= Keys.A && pressedKey <= Keys.Z) || (pressedKey >= Keys.D0 && pressedKey <= Keys.D9)))
                                {
                                    // Digit keys are named "D0" to "D9", so the digit comes from
                                    // the distance to D0: D5 gives "5". Letter names are single
                                    // capitals.
                                    if (pressedKey >= Keys.D0 && pressedKey <= Keys.D9)
                                        HighScores[ListPos].name += (pressedKey - Keys.D0).ToString();
                                    else
                                        HighScores[ListPos].name += pressedKey.ToString();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Advances car carID to its next waypoint when its position comes within 2 pixels of the
        /// section's end point on that section's axis. A move of about 3 pixels per frame along the
        /// axis cannot jump over this window, which is 4 pixels wide.
        /// </summary>
        public void CheckTrackSections(int carID)
        {
            int randomBranch;

            if (tracksections[cars[carID].trackSection].EndAxisIsX == true)
            {
                if ((cars[carID].Position.X >= (tracksections[cars[carID].trackSection].Position.X - 2)) &&
                   (cars[carID].Position.X <= (tracksections[cars[carID].trackSection].Position.X + 2)))
                {
                    // Fork: section 4 leads to 5 or 6 at random, and 5 leads straight to 8. Every
                    // other section on the X axis leads to the next index.
                    if (cars[carID].trackSection == 4)
                    {
                        randomBranch = RandomNumber(0, 1);
                        if (randomBranch == 0)
                            cars[carID].trackSection = cars[carID].trackSection + 1;
                        else
                            cars[carID].trackSection = cars[carID].trackSection + 2;
                    }
                    else
                    {
                        if (cars[carID].trackSection == 5)
                            cars[carID].trackSection = cars[carID].trackSection + 3;
                        else
                            cars[carID].trackSection = cars[carID].trackSection + 1;
                    }

                    // Wraps past the last section back to 0.
                    if (cars[carID].trackSection >= maxTrackSections)
                        cars[carID].trackSection = 0;
                }
            }
            else
            {
                if ((cars[carID].Position.Y >= (tracksections[cars[carID].trackSection].Position.Y - 2)) &&
                   (cars[carID].Position.Y <= (tracksections[cars[carID].trackSection].Position.Y + 2)))
                {
                    // Sections ending on the Y axis always lead to the next index. Section 10,
                    // ending at Y 130, wraps to 0.
                    cars[carID].trackSection = cars[carID].trackSection + 1;
                    if (cars[carID].trackSection >= maxTrackSections)
                        cars[carID].trackSection = 0;
                }
            }
        }

        #region Checkers


        /// <summary>
        /// Tests car carID at its proposed pose (angle plus turn, position plus posX/posY) against
        /// every other active car at its current pose. It returns the lowest index hit, or
        /// NO_COLLISION. It also stores the proposed transform in carTransform, which the track
        /// test in Update reads next, so this call must come before that test.
        /// </summary>
        public int CheckCarCollisions(int carID, int turn, float posX, float posY)
        {
            int carCollide = NO_COLLISION;
            cars[carID].carTransform = Matrix.CreateTranslation(new Vector3(-cars[carID].carOrigin, 0.0f)) *
                                       Matrix.CreateRotationZ(MathHelper.ToRadians(cars[carID].Angle + turn)) *
                                       Matrix.CreateTranslation(new Vector3(cars[carID].Position.X + posX, cars[carID].Position.Y + posY, 0.0f));
            // The bounding rectangle is a cheap first test that skips the pixel scan for cars that
            // are far apart.
            cars[carID].carRectangle = CalculateBoundingRectangle(new Rectangle(0, 0, cars[carID].carTexture.Width, cars[carID].carTexture.Height), cars[carID].carTransform);

            int i = 0;
            while (i < maxCars)
            {
                if ((i != carID) && cars[i].Active)
                {
                    // Rebuilds the other car's transform from its current pose, overwriting any
                    // proposed transform stored for it earlier this frame.
                    cars[i].carTransform = Matrix.CreateTranslation(new Vector3(-cars[i].carOrigin, 0.0f)) *
                                           Matrix.CreateRotationZ(MathHelper.ToRadians(cars[i].Angle)) *
                                           Matrix.CreateTranslation(new Vector3(cars[i].Position, 0.0f));
                    cars[i].carRectangle = CalculateBoundingRectangle(new Rectangle(0, 0, cars[i].carTexture.Width, cars[i].carTexture.Height), cars[i].carTransform);

                    if (cars[carID].carRectangle.Intersects(cars[i].carRectangle))
                    {
                        if (IntersectPixels(cars[carID].carTransform, cars[carID].carTexture.Width, cars[carID].carTexture.Height, cars[carID].carTextureData,
                                        cars[i].carTransform, cars[i].carTexture.Width, cars[i].carTexture.Height, cars[i].carTextureData))
                        {
                            carCollide = i;
                        }
                    }
                }
                // Setting i to maxCars ends the loop after the increment, so the lowest-index hit
                // is returned.
                if (carCollide != NO_COLLISION) i = maxCars;
                i = i + 1;
            }
            return carCollide;
        }

        /// <summary>
        /// Tests car carID at its current pose against its next checkpoint only, so checkpoints
        /// crossed out of order are ignored. It also counts laps and runs the elimination rounds.
        /// </summary>
        public void CheckCheckpoint(int carID)
        {
            int i;

            Matrix carTransform = Matrix.CreateTranslation(new Vector3(-cars[carID].carOrigin, 0.0f)) *
                                   Matrix.CreateRotationZ(MathHelper.ToRadians(cars[carID].Angle)) *
                                   Matrix.CreateTranslation(new Vector3(cars[carID].Position.X, cars[carID].Position.Y, 0.0f));
            Rectangle carRectangle = CalculateBoundingRectangle(new Rectangle(0, 0, cars[carID].carTexture.Width, cars[carID].carTexture.Height), carTransform);

            //Detect car start from first checkpoint
            if (cars[carID].started == false)
                i = 3;
            else
                i = cars[carID].checkpoint + 1;
            Matrix checkpointTransform = Matrix.CreateTranslation(new Vector3(-checkpoints[i].Origin, 0.0f)) *
                                         Matrix.CreateRotationZ(MathHelper.ToRadians(checkpoints[i].Angle)) *
                                         Matrix.CreateTranslation(new Vector3(checkpoints[i].Position, 0.0f));
            Rectangle checkpointRectangle = CalculateBoundingRectangle(new Rectangle(0, 0, checkpoints[i].Texture.Width, checkpoints[i].Texture.Height), checkpointTransform);

            // The rectangle test skips the pixel scan when the boxes do not meet.
            if (carRectangle.Intersects(checkpointRectangle))
            {
                if (IntersectPixels(carTransform, cars[carID].carTexture.Width, cars[carID].carTexture.Height, cars[carID].carTextureData,
                                    checkpointTransform, checkpoints[i].Texture.Width, checkpoints[i].Texture.Height, checkpoints[i].TextureData))
                {
                    cars[carID].checkpoint = cars[carID].checkpoint + 1;
                    if ((cars[carID].started == true) && (cars[carID].checkpoint == maxCheckpoints - 1))
                    {
                        // Only the player's laps score, one point each.
                        if (carID == 0)
                            score = score + 1;

                        cars[carID].lap = cars[carID].lap + 1;
                        cars[carID].checkpoint = -1;
                        carsToFinishCounter = carsToFinishCounter + 1;

                        // A round ends when enough laps are counted. In the first round (needing
                        // 3, lap threshold 1), any active car still on lap 0 after three lap
                        // completions explodes.
                        if (carsToFinishCounter >= carsToFinish)    //race completed
                        {
                            for (i = 0; i < maxCars; i++)
                            {
                                if ((cars[i].Active) && (cars[i].lap < carToFinishLapCounter))
                                {
                                    cars[i].Active = false;
                                    cars[i].Exploding = true;
                                    cars[i].ExplodeProgress = 0;
                                    cars[i].explosionTimer = gameTimer + explosionTime;
                                    soundEffect.Play();
                                }
                            }
                            // Eliminating the player ends the game, which stops race updates in
                            // Update.
                            if (!cars[0].Active)
                                gameOver = true;

                            carsToFinish = carsToFinish - 1;
                            if (carsToFinish == 0)  //no more cars to finish so start next race
                            {
                                // The player survived the last round, so the next race starts.
                                // StartNextRace sets carToFinishLapCounter to 1, the line below
                                // sets it to 0, and the increment further down brings it back to
                                // 1.
                                if (cars[0].Active)
                                {
                                    race++;
                                    StartNextRace();
                                    carToFinishLapCounter = 0;
                                }
                            }
                            else
                            {
                                // Restarts the count from cars already ahead. After round one
                                // (threshold still 1), it counts active cars on 2 or more laps,
                                // and the threshold then rises to 2.
                                carsToFinishCounter = 0;
                                for (i = 0; i < maxCars; i++)
                                {
                                    if ((cars[i].Active) && (cars[i].lap > carToFinishLapCounter))
                                        carsToFinishCounter = carsToFinishCounter + 1;
                                }
                            }
                            if (!gameOver)
                                carToFinishLapCounter = carToFinishLapCounter + 1;
                        }
                    }
                    else
                    {
                        // Crossing the start line makes index 0 the next target.
                        if (cars[carID].started == false)
                            cars[carID].checkpoint = -1;
                        cars[carID].started = true;
                    }
                }
            }
        }

        /// <summary>
        /// Axis-aligned overlap of two unrotated sprites. It scans only the shared rectangle,
        /// indexes each row-major array by its own rectangle's width, and returns at the first
        /// pixel where both alphas are non-zero. When the rectangles do not meet, the loops never
        /// run and the result is false.
        /// </summary>
        public static bool IntersectPixels(Rectangle rectangleA, Color[] dataA, Rectangle rectangleB, Color[] dataB)
        {
            int top = Math.Max(rectangleA.Top, rectangleB.Top);
            int bottom = Math.Min(rectangleA.Bottom, rectangleB.Bottom);
            int left = Math.Max(rectangleA.Left, rectangleB.Left);
            int right = Math.Min(rectangleA.Right, rectangleB.Right);

            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    Color colorA = dataA[(x - rectangleA.Left) + (y - rectangleA.Top) * (rectangleA.Width)];
                    Color colorB = dataB[(x - rectangleB.Left) + (y - rectangleB.Top) * (rectangleB.Width)];

                    if (colorA.A != 0 && colorB.A != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Overlap of two transformed sprites: every pixel of A is mapped into B's texture space
        /// and tested there. The work is widthA × heightA, so passing the smaller sprite as A, as
        /// with the car against the track, keeps it cheap.
        /// </summary>
        public static bool IntersectPixels(Matrix transformA, int widthA, int heightA, Color[] dataA,
                                           Matrix transformB, int widthB, int heightB, Color[] dataB)
        {
            // With XNA's row-vector matrices, this maps A's local space to world space and then
            // into B's local space.
            Matrix transformAToB = transformA * Matrix.Invert(transformB);

            // TransformNormal ignores translation, giving how far one pixel step in A moves in B.
            // The loops add these steps instead of transforming each pixel.
            Vector2 stepX = Vector2.TransformNormal(Vector2.UnitX, transformAToB);
            Vector2 stepY = Vector2.TransformNormal(Vector2.UnitY, transformAToB);

            // Where A's top-left pixel falls in B. Each row starts from here, shifted by stepY per
            // row.
            Vector2 yPosInB = Vector2.Transform(Vector2.Zero, transformAToB);

            for (int yA = 0; yA < heightA; yA++)
            {
                Vector2 posInB = yPosInB;

                for (int xA = 0; xA < widthA; xA++)
                {

                    // Rounds to the nearest texel of B.
                    int xB = (int)Math.Round(posInB.X);
                    int yB = (int)Math.Round(posInB.Y);

                    // Pixels of A that fall outside B's texture are skipped, not counted as hits.
                    if (0 <= xB && xB < widthB &&
                        0 <= yB && yB < heightB)
                    {

                        Color colorA = dataA[xA + yA * widthA];
                        Color colorB = dataB[xB + yB * widthB];

                        if (colorA.A != 0 && colorB.A != 0)
                            return true;
                    }

                    posInB += stepX;
                }

                yPosInB += stepY;
            }

            return false;
        }

        /// <summary>
        /// Axis-aligned box around a transformed rectangle, built from the min and max of its four
        /// transformed corners. The int casts truncate: corners from X 10.7 to 40.2 give Left 10
        /// and Width 29.
        /// </summary>
        public static Rectangle CalculateBoundingRectangle(Rectangle rectangle, Matrix transform)
        {
            Vector2 leftTop = new Vector2(rectangle.Left, rectangle.Top);
            Vector2 rightTop = new Vector2(rectangle.Right, rectangle.Top);
            Vector2 leftBottom = new Vector2(rectangle.Left, rectangle.Bottom);
            Vector2 rightBottom = new Vector2(rectangle.Right, rectangle.Bottom);

            Vector2.Transform(ref leftTop, ref transform, out leftTop);
            Vector2.Transform(ref rightTop, ref transform, out rightTop);
            Vector2.Transform(ref leftBottom, ref transform, out leftBottom);
            Vector2.Transform(ref rightBottom, ref transform, out rightBottom);

            Vector2 min = Vector2.Min(Vector2.Min(leftTop, rightTop), Vector2.Min(leftBottom, rightBottom));
            Vector2 max = Vector2.Max(Vector2.Max(leftTop, rightTop), Vector2.Max(leftBottom, rightBottom));

            return new Rectangle((int)min.X, (int)min.Y, (int)(max.X - min.X), (int)(max.Y - min.Y));
        }
        #endregion

        /// <summary>
        /// Screen selector for Update and Draw. GAME covers the lights, the race and the game-over
        /// display.
        /// </summary>
        private enum gameStates { TITLESCREEN = 1, HIGHSCORES = 2, CREDITS = 3, GAME = 4 };

        /// <summary>
        /// Start-light stages in order. Cars may move in RED_LIGHTS_OFF and RED_LIGHTS_DONE, and
        /// the lights stop being drawn at RED_LIGHTS_DONE.
        /// </summary>
        enum gameStartStates { RED_LIGHTS_0 = 1, RED_LIGHTS_1 = 2, RED_LIGHTS_2 = 3, RED_LIGHTS_3 = 4, RED_LIGHTS_4 = 5, RED_LIGHTS_5 = 6, RED_LIGHTS_OFF = 7, RED_LIGHTS_DONE = 8 }; // gameState 4 but playing state

        /// <summary>
        /// Per-car race state. started and checkpoint track progress through the checkpoints,
        /// trackSection indexes tracksections for steering, and Angle is in whole degrees.
        /// carTransform and carRectangle hold the pose last computed by a collision test, proposed
        /// or current. ExplodeProgress runs from 0 to 17 over explosion frames, with explosionTimer
        /// as the gameTimer value for the next frame.
        /// </summary>
        private class Car
        {
            public bool Active;
            public Vector2 Position;
            public bool started;
            public int checkpoint;
            public int trackSection;
            public int lap;
            public int Angle;
            public Texture2D carTexture;
            public Color[] carTextureData;
            public Vector2 carOrigin;
            public Matrix carTransform;
            public Rectangle carRectangle;
            public bool Exploding;
            public int ExplodeProgress;
            public double explosionTimer;
            public bool BackingUp;
            public int BackingUpProgress;
        }

        /// <summary>
        /// Track data. Texture supplies collision pixels, TextureOverlay is what is drawn, and
        /// trackTransform maps texture pixels to the screen.
        /// </summary>
        private class Track
        {
            public bool Active;
            public Vector2 Position;
            public int Angle;
            public Texture2D Texture;
            public Texture2D TextureOverlay;
            public Color[] TextureData;
            public Vector2 Origin;
            public Matrix trackTransform;
        }

        /// <summary>
        /// A checkpoint sprite placed by its top-left Position and rotated by Angle in degrees.
        /// TextureData holds its pixels for overlap tests.
        /// </summary>
        private class Checkpoint
        {
            public Vector2 Position;
            public Texture2D Texture;
            public int Angle;
            public Color[] TextureData;
            public Vector2 Origin;
        }

        /// <summary>
        /// A waypoint for computer cars. EndAxisIsX picks whether X or Y is compared with Position,
        /// NextPointAngleClockwise gives the turn direction, and AngleEnd is the heading to turn
        /// toward.
        /// </summary>
        private class TrackSection
        {
            public Vector2 Position;
            public bool EndAxisIsX;
            public bool NextPointAngleClockwise;
            public int AngleEnd;
        }

        /// <summary>
        /// One row of the high-score table. name is filled in by EnterName after a new score is
        /// inserted.
        /// </summary>
        private class HighScore
        {
            public String name;
            public int score;
        }
    }
}
