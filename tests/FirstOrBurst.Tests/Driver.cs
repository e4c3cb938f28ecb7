using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

// MonoGame allows one game at a time in a process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirstOrBurst.Tests
{
    /// <summary>
    /// Drives one Game1, created as Program.cs creates it, one Update at a time at 60 frames a
    /// second, with the keys handed to MonoGame's Keyboard. Private state is read and set through
    /// reflection.
    /// </summary>
    public sealed class Driver : IDisposable
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly MethodInfo SetKeys = typeof(Keyboard).GetMethod("SetKeys", All);
        static readonly MethodInfo UpdateMethod = typeof(Game1).GetMethod("Update", All);
        static readonly MethodInfo DrawMethod = typeof(Game1).GetMethod("Draw", All);
        static readonly TimeSpan FrameTime = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);

        public readonly Game1 Game;
        TimeSpan total;

        public Driver()
        {
            SetKeys.Invoke(null, new object[] { new List<Keys>() });
            Game = new Game1();
            Game.RunOneFrame();
        }

        public void Frame(params Keys[] keys)
        {
            SetKeys.Invoke(null, new object[] { new List<Keys>(keys) });
            total += FrameTime;
            UpdateMethod.Invoke(Game, new object[] { new GameTime(total, FrameTime) });
        }

        public void Frames(int count, params Keys[] keys)
        {
            for (int i = 0; i < count; i++) Frame(keys);
        }

        /// <summary>One frame with the keys down, then one with all keys up.</summary>
        public void Press(params Keys[] keys)
        {
            Frame(keys);
            Frame();
        }

        /// <summary>S on the title screen, then frames until the lights go off.</summary>
        public void StartRace()
        {
            Press(Keys.S);
            for (int i = 0; i < 60 * 10 && State("gameStartState") != "RED_LIGHTS_OFF"; i++) Frame();
        }

        /// <summary>Up held from the lights until the first round eliminates the player.</summary>
        public void PlayUntilGameOver()
        {
            StartRace();
            for (int i = 0; i < 60 * 60 && !(bool)this["gameOver"]; i++) Frame(Keys.Up);
        }

        /// <summary>Draws one frame and returns the back buffer, row by row.</summary>
        public Color[] Draw()
        {
            DrawMethod.Invoke(Game, new object[] { new GameTime(total, FrameTime) });
            Color[] pixels = new Color[800 * 620];
            Game.GraphicsDevice.GetBackBufferData(pixels);
            return pixels;
        }

        /// <summary>The high-score table as the screen writes its rows.</summary>
        public string[] Rows()
        {
            string[] rows = new string[10];
            for (int i = 0; i < 10; i++)
            {
                object row = Element("HighScores", i);
                rows[i] = Get(row, "name") + " - " + Get(row, "score");
            }
            return rows;
        }

        public object this[string name]
        {
            get { return Get(Game, name); }
            set { Set(Game, name, value); }
        }

        public string State(string name) => this[name].ToString();

        public object Car(int i) => Element("cars", i);

        public object Element(string array, int i) => ((Array)this[array]).GetValue(i);

        public static object Get(object target, string name) => Field(target.GetType(), name).GetValue(target);

        public static void Set(object target, string name, object value) => Field(target.GetType(), name).SetValue(target, value);

        static FieldInfo Field(Type type, string name) => type.GetField(name, All) ?? Field(type.BaseType, name);

        public void Dispose() => Game.Dispose();
    }
}
