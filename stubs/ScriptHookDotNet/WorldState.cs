// Stand-in for GTA IV's game world, as small as Liberty Hand's calls need: entities with
// position/heading/velocity, the player, cameras, input and a few game-state flags.
// Not the real game; written from Liberty Hand's calls only. One world is current at a time.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA.@base;

namespace GTA
{
    internal sealed class ModelInfo
    {
        public enum Kinds { Vehicle, Ped, Object }
        public string Name; public int Hash; public Kinds Kind; public bool IsCar, IsBoat;
        public Vector3 Minimum, Maximum; public float Mass; public int PassengerSeats;

        // Dimensions are local min/max around the entity's Position (its centre).
        static readonly ModelInfo[] All =
        {
            new ModelInfo { Name = "car", Hash = 0x1B2F3D41, Kind = Kinds.Vehicle, IsCar = true, Minimum = new Vector3(-0.95f, -2.35f, -0.75f), Maximum = new Vector3(0.95f, 2.35f, 0.75f), Mass = 1500f, PassengerSeats = 3 },
            new ModelInfo { Name = "police", Hash = unchecked((int)2321795001u), Kind = Kinds.Vehicle, IsCar = true, Minimum = new Vector3(-1f, -2.5f, -0.8f), Maximum = new Vector3(1f, 2.5f, 0.8f), Mass = 1700f, PassengerSeats = 3 },
            new ModelInfo { Name = "boat", Hash = 0x2C4E5A63, Kind = Kinds.Vehicle, IsBoat = true, Minimum = new Vector3(-1.2f, -3.5f, -0.8f), Maximum = new Vector3(1.2f, 3.5f, 0.8f), Mass = 2000f, PassengerSeats = 1 },
            new ModelInfo { Name = "ped", Hash = 0x3D5F6B74, Kind = Kinds.Ped, Minimum = new Vector3(-0.35f, -0.25f, -1f), Maximum = new Vector3(0.35f, 0.25f, 0.8f), Mass = 75f },
            new ModelInfo { Name = "prop", Hash = 0x4E607C85, Kind = Kinds.Object, Minimum = new Vector3(-0.5f, -0.5f, -0.5f), Maximum = new Vector3(0.5f, 0.5f, 0.5f), Mass = 40f },
        };
        /// <summary>
        /// Only the five models in All are known, so any other hash gives null here, whereas the
        /// game recognises every model it ships.
        /// </summary>
        public static ModelInfo ByHash(int hash) { foreach (ModelInfo m in All) if (m.Hash == hash) return m; return null; }
        public static ModelInfo ByName(string name) { foreach (ModelInfo m in All) if (string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) return m; return null; }
        public static string Names { get { return "car, police, boat, ped, prop"; } }
    }

    internal sealed class WorldState
    {
        internal static WorldState Current;
        internal static WorldState Require()
        {
            WorldState world = Current;
            if (world == null) throw new InvalidOperationException("No stand-in game host is running.");
            return world;
        }

        /// <summary>
        /// Frame time is fixed at 20 ms here, while the game's frame time varies with load.
        /// </summary>
        public const int FrameMs = 20;
        /// <summary>
        /// Resolution is fixed at 1280x720, unlike the game, which uses the display setting.
        /// </summary>
        public readonly Size Resolution = new Size(1280, 720);
        public readonly string InstallFolder;
        public int GameTime;
        public float LastFrameTime;
        int _handles;

        public readonly List<HandleObject> Entities = new List<HandleObject>();
        public readonly List<Camera> Cameras = new List<Camera>();
        public readonly Camera GameplayCamera;
        public Camera RenderCamera;
        public bool ScriptedCamsOn;
        public readonly Ped PlayerPed;
        public readonly Player Player;

        public readonly HashSet<Keys> KeysDown = new HashSet<Keys>();
        public readonly HashSet<MouseButtons> ButtonsDown = new HashSet<MouseButtons>();
        public PointF MouseThisFrame; public int WheelThisFrame;
        public bool Paused, Faded, Mission, Multiplayer, DriveByAllowed = true;
        public GameEpisode Episode = GameEpisode.GTAIV;

        public readonly List<string> Output = new List<string>();
        public string ShownText; public int ShownTextUntil;
        public Bitmap Frame;
        public System.Drawing.Graphics FrameGraphics; // open while the frame is drawn

        public WorldState(string installFolder)
        {
            InstallFolder = installFolder;
            GameplayCamera = new Camera(this, true);
            PlayerPed = Spawn(ModelInfo.ByName("ped"), new Vector3(), 0f) as Ped;
            Player = new Player(this);
        }

        public int NextHandle() { return ++_handles; }
        public void Print(string line) { lock (Output) Output.Add(line); }
        public bool Contains(HandleObject entity) { return Entities.Contains(entity); }
        public HandleObject Find(int handle) { foreach (HandleObject e in Entities) if (e.Handle == handle) return e; return null; }
        public Camera FindCamera(int handle) { foreach (Camera c in Cameras) if (c.Handle == handle) return c; return null; }
        public void DestroyCamera(Camera camera) { camera.Active = false; camera.Deleted = true; Cameras.Remove(camera); if (RenderCamera == camera) RenderCamera = null; }
        public Camera CurrentCamera
        {
            get { return ScriptedCamsOn && RenderCamera != null && RenderCamera.Active && RenderCamera.Exists() ? RenderCamera : GameplayCamera; }
        }
        /// <summary>What the gameplay camera follows: the player's vehicle, else the player.</summary>
        public HandleObject CameraAnchor { get { return PlayerPed.InVehicle != null ? (HandleObject)PlayerPed.InVehicle : PlayerPed; } }

        public HandleObject Spawn(ModelInfo model, Vector3 position, float heading)
        {
            HandleObject entity;
            if (model.Kind == ModelInfo.Kinds.Vehicle) entity = new Vehicle(this, model, position, heading);
            else if (model.Kind == ModelInfo.Kinds.Ped) entity = new Ped(this, model, position, heading);
            else entity = new GTA.Object(this, model, position, heading);
            Entities.Add(entity);
            return entity;
        }

        public void EnterVehicle(Ped ped, Vehicle vehicle)
        {
            LeaveVehicle(ped);
            int seat = Array.IndexOf(vehicle.Seats, null);
            if (seat < 0) throw new InvalidOperationException("vehicle " + vehicle.Handle + " has no free seat");
            vehicle.Seats[seat] = ped;
            ped.InVehicle = vehicle;
            ped.Pos = vehicle.Pos; ped.Vel = vehicle.Vel;
        }

        public void LeaveVehicle(Ped ped)
        {
            Vehicle vehicle = ped.InVehicle;
            if (vehicle == null) return;
            int seat = Array.IndexOf(vehicle.Seats, ped);
            if (seat >= 0) vehicle.Seats[seat] = null;
            ped.InVehicle = null;
            ped.Pos = vehicle.GetOffsetPosition(new Vector3(vehicle.Info.Minimum.X - 0.6f, 0f, 0f));
            ped.Vel = new Vector3();
        }

        // Local point of each door on the car's side or top: 0 LF, 1 RF, 2 LR, 3 RR, 4 hood, 5 trunk.
        public static Vector3 DoorPoint(Vehicle v, int door)
        {
            Vector3 min = v.Info.Minimum, max = v.Info.Maximum;
            float length = max.Y - min.Y, middle = (min.Z + max.Z) * 0.5f;
            switch (door)
            {
                case 0: return new Vector3(min.X, min.Y + length * 0.59f, middle);
                case 1: return new Vector3(max.X, min.Y + length * 0.59f, middle);
                case 2: return new Vector3(min.X, min.Y + length * 0.33f, middle);
                case 3: return new Vector3(max.X, min.Y + length * 0.33f, middle);
                case 4: return new Vector3(0f, min.Y + length * 0.86f, max.Z);
                default: return new Vector3(0f, min.Y + length * 0.1f, max.Z);
            }
        }

        /// <summary>Marks the door broken and, unless deleted, adds a new object with the car's model at that door, moving with the car.</summary>
        public void BreakDoor(Vehicle vehicle, int door, bool deleteDoor)
        {
            if (vehicle.DoorBroken[door]) return;
            vehicle.DoorBroken[door] = true;
            vehicle.DoorAngles[door] = 0f;
            if (deleteDoor) return;
            Vector3 local = DoorPoint(vehicle, door);
            Vector3 outward = door == 4 || door == 5 ? new Vector3(0f, 0f, 0.15f) : new Vector3(local.X < 0f ? -0.15f : 0.15f, 0f, 0f);
            // The broken-off part reuses the whole car's model and bounds and gets a fixed 25 kg
            // mass, whereas the game detaches a separate door piece.
            GTA.Object part = new GTA.Object(this, vehicle.Info, vehicle.GetOffsetPosition(local + outward), vehicle.HeadingDegrees);
            Entities.Add(part);
            part.Vel = vehicle.Vel;
            part.Mass = 25f;
            part.BrokenFromVehicle = vehicle.Handle;
            part.BrokenDoor = door;
        }

        /// <summary>Projects with the current camera: x,y in 0..1 of the screen; true when in front and on screen.</summary>
        public bool Project(Vector3 world, out float x, out float y)
        {
            Camera camera = CurrentCamera;
            Vector3 forward = camera.Direction;
            Vector3 right = Normalize(Cross(forward, new Vector3(0f, 0f, 1f)));
            Vector3 up = Cross(right, forward);
            Vector3 d = world - camera.Position;
            float depth = Dot(d, forward);
            float tangent = (float)Math.Tan(camera.FOV * Math.PI / 360.0);
            float aspect = Resolution.Width / (float)Resolution.Height;
            float safeDepth = Math.Abs(depth) < 0.001f ? 0.001f : depth;
            x = 0.5f + 0.5f * Dot(d, right) / (safeDepth * tangent * aspect);
            y = 0.5f - 0.5f * Dot(d, up) / (safeDepth * tangent);
            return depth > 0.05f && x >= 0f && x <= 1f && y >= 0f && y <= 1f;
        }

        /// <summary>One frame of motion: velocity into position unless frozen or fixed, with mild drag.</summary>
        public void StepPhysics(float dt)
        {
            // Motion here is only velocity integrated into position with exponential drag; there
            // is no gravity and no collision, unlike the game's physics.
            float keep = (float)Math.Exp(-1.5 * dt);
            foreach (HandleObject e in Entities)
            {
                Ped ped = e as Ped;
                if (ped != null && ped.InVehicle != null) continue;
                GTA.Object o = e as GTA.Object;
                if (e.Frozen || (o != null && (o.Static || o.Attached))) { e.Vel = new Vector3(); continue; }
                e.Pos = e.Pos + e.Vel * dt;
                e.Vel = e.Vel * keep;
                if (e.Vel.Length() < 0.01f) e.Vel = new Vector3();
            }
            foreach (HandleObject e in Entities)
            {
                Ped ped = e as Ped;
                if (ped != null && ped.InVehicle != null) { ped.Pos = ped.InVehicle.Pos; ped.Vel = ped.InVehicle.Vel; ped.HeadingDegrees = ped.InVehicle.HeadingDegrees; }
            }
        }

        internal static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        internal static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        internal static Vector3 Normalize(Vector3 v) { float l = v.Length(); return l < 1e-6f ? new Vector3(1f, 0f, 0f) : v / l; }
    }
}
