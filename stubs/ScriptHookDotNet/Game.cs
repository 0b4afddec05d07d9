// Stand-in for HazardX's .NET ScriptHook (GTA namespace): Game, World, Mouse, Script and its events.
// Not the real API; written from Liberty Hand's calls only. Everything reads the current host's world.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GTA
{
    public static class Game
    {
        static WorldState W { get { return WorldState.Require(); } }
        public static int GameTime { get { return W.GameTime; } }
        /// <summary>Seconds the last frame took.</summary>
        public static float LastFrameTime { get { return W.LastFrameTime; } }
        public static Size Resolution { get { return W.Resolution; } }
        public static string InstallFolder { get { return W.InstallFolder; } }
        /// <summary>
        /// This stub gives a fixed value, unlike the ScriptHook, which reports the version of the
        /// running game.
        /// </summary>
        public static GameVersion Version { get { return GameVersion.StandIn; } }
        public static GameEpisode CurrentEpisode { get { return W.Episode; } }
        public static bool isMultiplayer { get { return W.Multiplayer; } }
        public static Camera CurrentCamera { get { return W.CurrentCamera; } }
        public static Camera DefaultCamera { get { return W.GameplayCamera; } }
        public static Mouse Mouse { get { return new Mouse(W); } }
        public static bool Exists(GTA.@base.HandleObject entity) { return entity != null && entity.Exists(); }

        /// <summary>Generic Shift/Control/Menu keys are down when either side is.</summary>
        public static bool isKeyPressed(Keys key)
        {
            HashSet<Keys> down = W.KeysDown;
            if (down.Contains(key)) return true;
            if (key == Keys.ShiftKey) return down.Contains(Keys.LShiftKey) || down.Contains(Keys.RShiftKey);
            if (key == Keys.ControlKey) return down.Contains(Keys.LControlKey) || down.Contains(Keys.RControlKey);
            if (key == Keys.Menu) return down.Contains(Keys.LMenu) || down.Contains(Keys.RMenu);
            return false;
        }

        /// <summary>Shows the text for the given time; printed as "text: ..." when it newly appears.</summary>
        public static void DisplayText(string text, int duration)
        {
            WorldState w = W;
            bool same = text == w.ShownText && w.GameTime < w.ShownTextUntil;
            w.ShownText = text;
            w.ShownTextUntil = w.GameTime + Math.Max(0, duration);
            if (!same) w.Print("text: " + text);
        }
    }

    public sealed class Mouse
    {
        readonly WorldState _world;
        internal Mouse(WorldState world) { _world = world; }
        /// <summary>This frame's movement in screen units (1 = the screen's width or height).</summary>
        public PointF Movement { get { return _world.MouseThisFrame; } }
        public Point MovementPixel
        {
            get { return new Point((int)Math.Round(_world.MouseThisFrame.X * _world.Resolution.Width), (int)Math.Round(_world.MouseThisFrame.Y * _world.Resolution.Height)); }
        }
        public bool isButtonDown(MouseButtons button) { return _world.ButtonsDown.Contains(button); }
    }

    public static class World
    {
        static List<T> All<T>() where T : class
        {
            List<T> found = new List<T>();
            foreach (GTA.@base.HandleObject e in WorldState.Require().Entities) { T t = e as T; if (t != null) found.Add(t); }
            return found;
        }
        public static GTA.Object[] GetAllObjects() { return All<GTA.Object>().ToArray(); }
        public static Ped[] GetAllPeds() { return All<Ped>().ToArray(); }
        public static Vehicle[] GetVehicles(Vector3 position, float radius)
        {
            return All<Vehicle>().FindAll(v => (v.Pos - position).Length() <= radius).ToArray();
        }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
    public delegate void GraphicsEventHandler(object sender, GraphicsEventArgs e);

    public sealed class KeyEventArgs : EventArgs
    {
        internal KeyEventArgs(Keys key) { Key = key; }
        public Keys Key { get; private set; }
    }

    public sealed class GraphicsEventArgs : EventArgs
    {
        internal GraphicsEventArgs(Graphics graphics) { Graphics = graphics; }
        public Graphics Graphics { get; private set; }
    }

    /// <summary>Base of every script; the host creates each subclass found in scripts/*.net.dll.</summary>
    public abstract class Script
    {
        internal int NextTickAt;
        internal bool Terminated;
        protected Script() { WorldState.Require(); }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event GraphicsEventHandler PerFrameDrawing;
        /// <summary>Milliseconds between Tick events; 0 = every frame.</summary>
        public int Interval { internal get; set; }
        public Player Player { get { return WorldState.Require().Player; } }

        internal void RaiseTick() { EventHandler h = Tick; if (h != null) h(this, EventArgs.Empty); }
        internal void RaiseKeyDown(Keys key) { KeyEventHandler h = KeyDown; if (h != null) h(this, new KeyEventArgs(key)); }
        internal void RaisePerFrameDrawing(Graphics graphics) { GraphicsEventHandler h = PerFrameDrawing; if (h != null) h(this, new GraphicsEventArgs(graphics)); }
    }
}
