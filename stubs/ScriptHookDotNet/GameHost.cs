// Stand-in for the game's side of HazardX's .NET ScriptHook: the script loader and the frame loop,
// plus the console commands that play the player. Not the real host; written for Liberty Hand only.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using GTA.@base;
using SD = System.Drawing;

namespace GTA.Host
{
    /// <summary>
    /// One stand-in game on a game folder: creates every Script in scripts/*.net.dll (Start),
    /// runs frames of FrameMs (Game.LastFrameTime 0.02 s) and executes command lines. The world
    /// is static (the current host): one host at a time.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        public const int FrameMs = WorldState.FrameMs;
        readonly WorldState _world;
        readonly List<Script> _scripts = new List<Script>();
        readonly List<Keys> _queuedKeyDowns = new List<Keys>();
        PointF _pendingMouse; int _pendingWheel;

        public GameHost(string gameFolder)
        {
            GameFolder = Path.GetFullPath(gameFolder);
            _world = new WorldState(GameFolder);
            WorldState.Current = _world;
        }

        public string GameFolder { get; private set; }
        public bool QuitRequested { get; private set; }
        public IList<Script> Scripts { get { return _scripts.AsReadOnly(); } }
        public int GameTime { get { return _world.GameTime; } }
        public Player Player { get { return _world.Player; } }
        public Ped PlayerPed { get { return _world.PlayerPed; } }
        public Camera CurrentCamera { get { return _world.CurrentCamera; } }
        /// <summary>The last frame drawn (scene, then what the scripts drew); null before the first frame.</summary>
        public Bitmap Frame { get { return _world.Frame; } }
        public HandleObject[] Entities { get { return _world.Entities.ToArray(); } }
        public HandleObject Find(int handle) { return _world.Find(handle); }
        public bool IsFrozen(int handle) { return Get<HandleObject>(handle).Frozen; }
        public float DoorAngle(int vehicle, int door) { return Get<Vehicle>(vehicle).DoorAngles[door]; }
        public bool IsDoorBroken(int vehicle, int door) { return Get<Vehicle>(vehicle).DoorBroken[door]; }
        public bool IsEngineOn(int vehicle) { return Get<Vehicle>(vehicle).EngineOn; }
        public bool IsStatic(int obj) { return Get<GTA.Object>(obj).Static; }
        public bool IsAttached(int obj) { return Get<GTA.Object>(obj).Attached; }
        public bool IsUprooted(int obj) { return Get<GTA.Object>(obj).Uprooted; }
        /// <summary>The vehicle and door an object broke off from (0 and -1 for any other object).</summary>
        public int BrokenFromVehicle(int obj, out int door) { GTA.Object o = Get<GTA.Object>(obj); door = o.BrokenDoor; return o.BrokenFromVehicle; }

        T Get<T>(int handle) where T : HandleObject
        {
            T entity = _world.Find(handle) as T;
            if (entity == null) throw new ArgumentException("no " + typeof(T).Name + " with handle " + handle);
            return entity;
        }

        /// <summary>Like the ScriptHook: creates every non-abstract Script subclass in scripts/*.net.dll.</summary>
        public List<string> Start()
        {
            WorldState.Current = _world;
            List<string> lines = new List<string>();
            string folder = Path.Combine(GameFolder, "scripts");
            // Only compiled *.net.dll files are loaded here, unlike the ScriptHook, which also
            // compiles *.net.cs and *.net.vb source scripts found in the same folder.
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.net.dll") : new string[0];
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                Type[] types;
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(file);
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName)
                        ?? Assembly.LoadFrom(file);
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    lines.Add("error: " + Path.GetFileName(file) + ": " + e.LoaderExceptions.FirstOrDefault());
                    types = e.Types.Where(t => t != null).ToArray();
                }
                catch (Exception e) { lines.Add("error: cannot load " + Path.GetFileName(file) + ": " + e); continue; }
                foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
                {
                    try
                    {
                        _scripts.Add((Script)Activator.CreateInstance(type, true));
                        lines.AddRange(TakeOutput());
                        lines.Add("script: " + type.FullName + " started");
                    }
                    catch (Exception e)
                    {
                        lines.AddRange(TakeOutput());
                        lines.Add("error: " + type.FullName + " constructor failed: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                    }
                }
            }
            if (_scripts.Count == 0) lines.Add("script: none found in " + folder);
            return lines;
        }

        /// <summary>Runs one command line; returns its output and every text:/sound:/error: line printed meanwhile.</summary>
        public List<string> Execute(string line)
        {
            WorldState.Current = _world;
            List<string> output = TakeOutput();
            try { Run(Split(line), output); }
            catch (IndexOutOfRangeException) { output.Add("error: too few arguments: " + line); }
            catch (Exception e) { output.Add("error: " + e.Message); }
            output.AddRange(TakeOutput());
            return output;
        }

        static string[] Split(string line) { return (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries); }

        void Run(string[] a, List<string> output)
        {
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            switch (a[0].ToLowerInvariant())
            {
                case "spawn": output.Add(Spawn(a).ToString(CultureInfo.InvariantCulture)); break;
                case "player":
                    if (a[1] == "pos") _world.Player.TeleportTo(Vec(a, 2));
                    else if (a[1] == "enter") _world.EnterVehicle(_world.PlayerPed, Get<Vehicle>(Int(a[2])));
                    else if (a[1] == "leave") _world.LeaveVehicle(_world.PlayerPed);
                    else throw new ArgumentException("player pos x y z | enter <vehicle> | leave");
                    break;
                case "key":
                    Keys key = Parse<Keys>(a[1]);
                    if (Down(a[2])) { _world.KeysDown.Add(key); _queuedKeyDowns.Add(key); } else _world.KeysDown.Remove(key);
                    break;
                case "button":
                    MouseButtons button = Parse<MouseButtons>(a[1]);
                    if (Down(a[2])) _world.ButtonsDown.Add(button); else _world.ButtonsDown.Remove(button);
                    break;
                case "mouse": _pendingMouse = new PointF(_pendingMouse.X + Float(a[1]), _pendingMouse.Y + Float(a[2])); break;
                case "wheel": _pendingWheel += Int(a[1]); break;
                case "tick": RunFrames(a.Length > 1 ? Int(a[1]) : 1, output); break;
                case "set":
                    bool on = a[2] == "on";
                    if (!on && a[2] != "off") throw new ArgumentException("set <flag> on|off");
                    if (a[1] == "pause") _world.Paused = on;
                    else if (a[1] == "fade") _world.Faded = on;
                    else if (a[1] == "mission") _world.Mission = on;
                    else if (a[1] == "multiplayer") _world.Multiplayer = on;
                    else throw new ArgumentException("set pause|fade|mission|multiplayer on|off");
                    break;
                case "episode":
                    int episode = Int(a[1]);
                    if (episode < 0 || episode > 2) throw new ArgumentException("episode 0|1|2");
                    _world.Episode = (GameEpisode)episode;
                    break;
                case "state": output.AddRange(State()); break;
                case "shot":
                    if (_world.Frame == null) throw new InvalidOperationException("no frame drawn yet; run tick first");
                    _world.Frame.Save(a[1], ImageFormat.Png);
                    output.Add("saved " + a[1]);
                    break;
                case "quit": QuitRequested = true; break;
                default: throw new ArgumentException("unknown command: " + a[0]);
            }
        }

        int Spawn(string[] a)
        {
            ModelInfo model = ModelInfo.ByName(a[2]);
            if (model == null) throw new ArgumentException("unknown model " + a[2] + " (models: " + ModelInfo.Names + ")");
            if (!string.Equals(model.Kind.ToString(), a[1], StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("model " + model.Name + " is of kind " + model.Kind.ToString().ToLowerInvariant() + ", not " + a[1]);
            float heading = 0f;
            HashSet<string> flags = new HashSet<string>();
            for (int i = 6; i < a.Length; i++)
            {
                if (a[i].StartsWith("heading=")) heading = Float(a[i].Substring(8));
                else flags.Add(a[i].ToLowerInvariant());
            }
            HandleObject entity = _world.Spawn(model, Vec(a, 3), heading);
            Vehicle vehicle = entity as Vehicle; Ped ped = entity as Ped; GTA.Object obj = entity as GTA.Object;
            foreach (string flag in flags)
            {
                if (flag == "mission" && vehicle != null) vehicle.RequiredForMission = true;
                else if (flag == "mission" && ped != null) ped.RequiredForMission = true;
                else if (flag == "driver" && vehicle != null) _world.EnterVehicle((Ped)_world.Spawn(ModelInfo.ByName("ped"), vehicle.Pos, heading), vehicle);
                else if (flag == "dead" && ped != null) ped.Alive = false;
                else if (flag == "scenario" && ped != null) ped.UsingScenario = true;
                else if (flag == "static" && obj != null) obj.Static = true;
                else if (flag == "attached" && obj != null) obj.Attached = true;
                else { _world.Entities.Remove(entity); throw new ArgumentException("flag " + flag + " does not apply to a " + a[1]); }
            }
            return entity.Handle;
        }

        /// <summary>Runs frames; each: time, input, KeyDown, Tick (by Interval), motion, drawing.</summary>
        public List<string> RunFrames(int count)
        {
            WorldState.Current = _world;
            List<string> output = TakeOutput();
            RunFrames(count, output);
            return output;
        }

        void RunFrames(int count, List<string> output)
        {
            for (int i = 0; i < count; i++)
            {
                Step();
                output.AddRange(TakeOutput());
            }
        }

        void Step()
        {
            WorldState w = _world;
            w.GameTime += FrameMs;
            w.LastFrameTime = FrameMs / 1000f;
            w.MouseThisFrame = _pendingMouse; _pendingMouse = PointF.Empty;
            w.WheelThisFrame = _pendingWheel; _pendingWheel = 0;
            Keys[] keys = _queuedKeyDowns.ToArray();
            _queuedKeyDowns.Clear();
            foreach (Script script in _scripts)
                foreach (Keys key in keys) Raise(script, "KeyDown", () => script.RaiseKeyDown(key));
            foreach (Script script in _scripts)
            {
                if (w.GameTime < script.NextTickAt) continue;
                script.NextTickAt = w.GameTime + Math.Max(0, script.Interval);
                Raise(script, "Tick", script.RaiseTick);
            }
            w.StepPhysics(w.LastFrameTime);
            Draw();
            w.MouseThisFrame = PointF.Empty;
            w.WheelThisFrame = 0;
        }

        /// <summary>An exception ends the script, as with the ScriptHook.</summary>
        void Raise(Script script, string what, Action action)
        {
            if (script.Terminated) return;
            try { action(); }
            catch (Exception e)
            {
                script.Terminated = true;
                _world.Print("error: " + script.GetType().FullName + " " + what + " threw; script terminated: " + e);
            }
        }

        void Draw()
        {
            WorldState w = _world;
            if (w.Frame == null) w.Frame = new Bitmap(w.Resolution.Width, w.Resolution.Height, PixelFormat.Format32bppArgb);
            using (SD.Graphics g = SD.Graphics.FromImage(w.Frame))
            {
                w.FrameGraphics = g;
                try
                {
                    g.Clear(Color.FromArgb(255, 46, 52, 60));
                    DrawScene(g);
                    Graphics graphics = new Graphics(g, w.Resolution);
                    foreach (Script script in _scripts) Raise(script, "PerFrameDrawing", () => script.RaisePerFrameDrawing(graphics));
                }
                finally { w.FrameGraphics = null; }
            }
        }

        /// <summary>The world, very simply: a ground grid and each entity's box through the current camera.</summary>
        void DrawScene(SD.Graphics g)
        {
            WorldState w = _world;
            using (Pen grid = new Pen(Color.FromArgb(255, 70, 78, 88), 1f))
                for (int i = -60; i <= 60; i += 5)
                {
                    Segment(g, grid, new Vector3(i, -60f, -1f), new Vector3(i, 60f, -1f));
                    Segment(g, grid, new Vector3(-60f, i, -1f), new Vector3(60f, i, -1f));
                }
            using (SD.Font label = new SD.Font("DejaVu Sans", 11f, GraphicsUnit.Pixel))
                foreach (HandleObject e in w.Entities)
                {
                    if (e is Ped && ((Ped)e).InVehicle != null) continue;
                    Color color = e == w.PlayerPed ? Color.White : e is Vehicle ? Color.FromArgb(110, 160, 255) : e is Ped ? Color.FromArgb(120, 220, 120) : Color.FromArgb(240, 170, 80);
                    Vector3 min = e.Info.Minimum, max = e.Info.Maximum;
                    Ped ped = e as Ped;
                    bool lying = ped != null && (!ped.Alive || ped.IsRagdoll);
                    Vector3[] c = new Vector3[8];
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 local = new Vector3((k & 1) == 0 ? min.X : max.X, (k & 2) == 0 ? min.Y : max.Y, (k & 4) == 0 ? min.Z : max.Z);
                        if (lying) local = new Vector3(local.X, local.Z, -0.85f + local.Y); // as Ped.GetBonePosition lays the body
                        c[k] = e.GetOffsetPosition(local);
                    }
                    using (Pen pen = new Pen(color, e.Frozen ? 3f : 1.5f))
                        for (int k = 0; k < 8; k++)
                            for (int bit = 1; bit < 8; bit <<= 1)
                                if ((k & bit) == 0) Segment(g, pen, c[k], c[k | bit]);
                    PointF at;
                    if (Pixel(e.Pos, out at))
                        using (SolidBrush brush = new SolidBrush(color)) g.DrawString(e.Handle.ToString(CultureInfo.InvariantCulture), label, brush, at);
                }
            if (w.ShownText != null && w.GameTime < w.ShownTextUntil)
                using (SD.Font font = new SD.Font("DejaVu Sans", 16f, GraphicsUnit.Pixel))
                using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center })
                    g.DrawString(w.ShownText, font, Brushes.White, new RectangleF(0f, w.Resolution.Height * 0.05f, w.Resolution.Width, 60f), centre);
        }

        /// <summary>A line in the world, cut where it passes behind the camera.</summary>
        void Segment(SD.Graphics g, Pen pen, Vector3 a, Vector3 b)
        {
            Camera camera = _world.CurrentCamera;
            Vector3 eye = camera.Position, forward = camera.Direction;
            const float near = 0.3f;
            float da = WorldState.Dot(a - eye, forward), db = WorldState.Dot(b - eye, forward);
            if (da < near && db < near) return;
            if (da < near) a = a + (b - a) * ((near - da) / (db - da));
            else if (db < near) b = b + (a - b) * ((near - db) / (da - db));
            PointF pa, pb;
            if (Pixel(a, out pa) && Pixel(b, out pb)) g.DrawLine(pen, pa, pb);
        }

        /// <summary>Pixel position of a point in front of the current camera.</summary>
        bool Pixel(Vector3 world, out PointF pixel)
        {
            float x, y;
            _world.Project(world, out x, out y);
            pixel = new PointF(x * _world.Resolution.Width, y * _world.Resolution.Height);
            Camera camera = _world.CurrentCamera;
            return WorldState.Dot(world - camera.Position, camera.Direction) > 0.29f;
        }

        /// <summary>Every entity and the camera, one line each.</summary>
        public List<string> State()
        {
            WorldState w = _world;
            Camera camera = w.CurrentCamera;
            List<string> lines = new List<string>
            {
                string.Format(CultureInfo.InvariantCulture, "time={0} episode={1} pause={2} fade={3} mission={4} multiplayer={5} control={6}",
                    w.GameTime, (int)w.Episode, OnOff(w.Paused), OnOff(w.Faded), OnOff(w.Mission), OnOff(w.Multiplayer), OnOff(w.Player.CanControl)),
                string.Format(CultureInfo.InvariantCulture, "camera {0} {1} pos={2} rot={3} fov={4:0.0}",
                    camera.IsGameplay ? "gameplay" : "scripted", camera.Handle, camera.Position, camera.Rotation, camera.FOV),
            };
            foreach (HandleObject e in w.Entities)
            {
                StringBuilder s = new StringBuilder();
                s.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} model={2} pos={3} vel={4} heading={5:0.0}",
                    e is Vehicle ? "vehicle" : e is Ped ? "ped" : "object", e.Handle, e.Info.Name, e.Pos, e.Vel, e.HeadingDegrees);
                if (e.Frozen) s.Append(" frozen");
                Vehicle v = e as Vehicle;
                if (v != null)
                {
                    if (v.RequiredForMission) s.Append(" mission");
                    s.Append(" engine=" + OnOff(v.EngineOn));
                    for (int seat = 0; seat < v.Seats.Length; seat++)
                        if (v.Seats[seat] != null) s.Append((seat == 0 ? " driver=" : " passenger=") + v.Seats[seat].Handle);
                    for (int d = 0; d < 6; d++)
                        if (v.DoorBroken[d]) s.Append(" door" + d + "=broken");
                        else if (v.DoorAngles[d] != 0f) s.Append(string.Format(CultureInfo.InvariantCulture, " door{0}={1:0.00}", d, v.DoorAngles[d]));
                }
                Ped p = e as Ped;
                if (p != null)
                {
                    if (p == w.PlayerPed) s.Append(" player");
                    s.Append(p.Alive ? " alive" : " dead");
                    if (p.IsRagdoll) s.Append(" ragdoll");
                    if (p.InVehicle != null) s.Append(" vehicle=" + p.InVehicle.Handle);
                    if (p.RequiredForMission) s.Append(" mission");
                    if (p.UsingScenario) s.Append(" scenario");
                    s.Append(" task=" + p.TaskName);
                    GTA.Euphoria.PedEuphoria eu = p.EuphoriaHelpers;
                    if (eu.BodyBalance.Running) s.Append(" euphoria=BodyBalance");
                    if (eu.ArmsWindmill.Running) s.Append(" euphoria=ArmsWindmill");
                    if (eu.Grab.Running) s.Append(" euphoria=Grab");
                }
                GTA.Object o = e as GTA.Object;
                if (o != null)
                {
                    if (o.Static) s.Append(" static");
                    if (o.Attached) s.Append(" attached");
                    if (o.Uprooted) s.Append(" uprooted");
                    if (o.BrokenFromVehicle != 0) s.Append(" brokenFrom=" + o.BrokenFromVehicle + " door=" + o.BrokenDoor);
                }
                lines.Add(s.ToString());
            }
            return lines;
        }

        List<string> TakeOutput()
        {
            lock (_world.Output)
            {
                List<string> lines = new List<string>(_world.Output);
                _world.Output.Clear();
                return lines;
            }
        }

        public void Dispose()
        {
            if (WorldState.Current == _world) WorldState.Current = null;
            if (_world.Frame != null) { _world.Frame.Dispose(); _world.Frame = null; }
        }

        static string OnOff(bool value) { return value ? "on" : "off"; }
        static bool Down(string value)
        {
            if (value == "down") return true;
            if (value == "up") return false;
            throw new ArgumentException("expected down or up, not " + value);
        }
        static T Parse<T>(string name) where T : struct
        {
            T value;
            if (!Enum.TryParse(name, true, out value)) throw new ArgumentException("unknown " + typeof(T).Name + " " + name);
            return value;
        }
        static int Int(string s) { return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture); }
        static float Float(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
        static Vector3 Vec(string[] a, int i) { return new Vector3(Float(a[i]), Float(a[i + 1]), Float(a[i + 2])); }
    }
}
