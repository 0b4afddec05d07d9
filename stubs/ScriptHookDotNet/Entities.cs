// Stand-in for HazardX's .NET ScriptHook (GTA namespace): Ped, Vehicle, Object, Camera, Player.
// Not the real API; written from Liberty Hand's calls only. Each entity holds its own state in
// the host's small world (WorldState).
using System;
using System.Collections.Generic;

namespace GTA.@base
{
    public interface iHandleObject { int Handle { get; } }

    /// <summary>What every world entity shares: handle, model, position, heading, velocity.</summary>
    public abstract class HandleObject : iHandleObject
    {
        internal readonly WorldState World;
        internal readonly ModelInfo Info;
        internal Vector3 Pos, Vel;
        internal float HeadingDegrees;
        internal bool Frozen;
        internal float Mass;

        internal HandleObject(WorldState world, ModelInfo info, Vector3 position, float heading)
        {
            World = world; Info = info; Pos = position; HeadingDegrees = heading; Mass = info.Mass;
            Handle = world.NextHandle();
        }

        public int Handle { get; private set; }
        public bool Exists() { return World.Contains(this); }
        public Model Model { get { return new Model(Info.Hash); } }
        public Vector3 Position { get { Check(); return Pos; } set { Check(); Pos = value; } }
        public Vector3 Velocity { get { Check(); return Vel; } set { Check(); if (!Frozen) Vel = value; } }
        public bool FreezePosition { set { Check(); Frozen = value; if (value) Vel = new Vector3(); } }
        /// <summary>Local (x right, y forward, z up) to world, using the heading.</summary>
        public Vector3 GetOffsetPosition(Vector3 offset) { Check(); return Pos + Right * offset.X + Forward * offset.Y + new Vector3(0f, 0f, offset.Z); }

        internal Vector3 Forward { get { double h = HeadingDegrees * Math.PI / 180.0; return new Vector3((float)-Math.Sin(h), (float)Math.Cos(h), 0f); } }
        internal Vector3 Right { get { double h = HeadingDegrees * Math.PI / 180.0; return new Vector3((float)Math.Cos(h), (float)Math.Sin(h), 0f); } }
        internal Vector3 ToLocal(Vector3 world)
        {
            Vector3 d = world - Pos, r = Right, f = Forward;
            return new Vector3(d.X * r.X + d.Y * r.Y, d.X * f.X + d.Y * f.Y, d.Z);
        }
        /// <summary>A velocity change, unless frozen (treats a force as velocity change per call).</summary>
        internal void Push(Vector3 change) { if (!Frozen) Vel = Vel + change; }
        internal void Check() { if (!Exists()) throw new NonExistingObjectException(GetType().Name + " " + Handle); }
    }
}

namespace GTA
{
    using GTA.@base;

    public sealed class Vehicle : HandleObject
    {
        internal readonly Ped[] Seats;            // [0] driver, then passengers
        internal readonly float[] DoorAngles = new float[6];
        internal readonly bool[] DoorBroken = new bool[6];
        internal bool RequiredForMission, EngineOn = true;

        internal Vehicle(WorldState world, ModelInfo info, Vector3 position, float heading)
            : base(world, info, position, heading) { Seats = new Ped[1 + info.PassengerSeats]; }

        public Vector3 Direction { get { Check(); return Forward; } }
        public bool isRequiredForMission { get { Check(); return RequiredForMission; } }
        public int PassengerSeats { get { Check(); return Info.PassengerSeats; } }
        /// <summary>World to local, using the heading.</summary>
        public Vector3 GetOffset(Vector3 worldPosition) { Check(); return ToLocal(worldPosition); }
        public void ApplyForce(Vector3 force) { Check(); Push(force); }
        /// <summary>
        /// The rotation argument is ignored here, so the call only changes velocity, unlike the
        /// ScriptHook, which passes it on to the game together with the force.
        /// </summary>
        public void ApplyForce(Vector3 force, Vector3 rotation) { Check(); Push(force); }
        public Ped GetPedOnSeat(VehicleSeat seat)
        {
            Check();
            int index = (int)seat + 1;
            return index >= 0 && index < Seats.Length ? Seats[index] : null;
        }
        public VehicleDoorState Door(VehicleDoor door) { Check(); return new VehicleDoorState(this, (int)door); }
    }

    /// <summary>What <c>Vehicle.Door(...)</c> gives: the door's opening angle (radians).</summary>
    public sealed class VehicleDoorState
    {
        readonly Vehicle _vehicle; readonly int _index;
        internal VehicleDoorState(Vehicle vehicle, int index) { _vehicle = vehicle; _index = index; }
        public float Angle { get { _vehicle.Check(); return _index >= 0 && _index < 6 ? _vehicle.DoorAngles[_index] : 0f; } }
    }

    public sealed class Ped : HandleObject
    {
        internal bool Alive = true, RequiredForMission, UsingScenario;
        internal int RagdollUntil = int.MinValue;
        internal Vehicle InVehicle;
        internal string TaskName = "none";
        internal readonly GTA.Euphoria.PedEuphoria EuphoriaHelpers = new GTA.Euphoria.PedEuphoria();

        internal Ped(WorldState world, ModelInfo info, Vector3 position, float heading)
            : base(world, info, position, heading) { }

        public bool isAlive { get { Check(); return Alive; } }
        public bool isRagdoll { get { Check(); return IsRagdoll; } }
        internal bool IsRagdoll { get { return World.GameTime < RagdollUntil; } }
        public bool isRequiredForMission { get { Check(); return RequiredForMission; } }
        public bool isInVehicle() { Check(); return InVehicle != null; }
        public Vehicle CurrentVehicle { get { Check(); return InVehicle; } }
        public void ForceRagdoll(int duration, bool tasks) { Check(); RagdollUntil = World.GameTime + Math.Max(0, duration); }
        public void ApplyForce(Vector3 force, Vector3 offset) { Check(); if (InVehicle == null) Push(force); }
        public GTA.Euphoria.PedEuphoria Euphoria { get { Check(); return EuphoriaHelpers; } }
        public PedTasks Task { get { Check(); return new PedTasks(this); } }

        // Fixed local offsets (x right, y forward, z up) of a standing body around the pelvis.
        static readonly Dictionary<int, Vector3> StandingBones = new Dictionary<int, Vector3>
        {
            { 1205, new Vector3(0f, 0.02f, 0.68f) },     // head
            { 13984, new Vector3(0f, 0f, 0.35f) },       // chest
            { 1218, new Vector3(-0.24f, 0.04f, 0.12f) }, // left forearm
            { 1219, new Vector3(-0.27f, 0.08f, -0.08f) },// left hand
            { 1225, new Vector3(0.24f, 0.04f, 0.12f) },  // right forearm
            { 1232, new Vector3(0.27f, 0.08f, -0.08f) }, // right hand
            { 417, new Vector3(-0.1f, 0f, -0.2f) },      // left thigh
            { 418, new Vector3(-0.1f, 0.02f, -0.55f) },  // left calf
            { 420, new Vector3(-0.1f, 0.1f, -0.95f) },   // left foot
            { 423, new Vector3(0.1f, 0.02f, -0.55f) },   // right calf
            { 425, new Vector3(0.1f, 0.1f, -0.95f) },    // right foot
        };

        /// <summary>Standing body, or lying along the heading when dead or ragdoll.</summary>
        public Vector3 GetBonePosition(Bone bone)
        {
            Check();
            Vector3 local;
            // A bone missing from this table gives the ped's own position in this stub, unlike the
            // game, which gives that bone's actual world position.
            if (!StandingBones.TryGetValue((int)bone, out local)) return Pos;
            if (!Alive || IsRagdoll) local = new Vector3(local.X, local.Z, -0.85f + local.Y);
            return GetOffsetPosition(local);
        }
    }

    /// <summary>What <c>Ped.Task</c> gives.</summary>
    public sealed class PedTasks
    {
        readonly Ped _ped;
        internal PedTasks(Ped ped) { _ped = ped; }
        /// <summary>
        /// The duration is ignored, so the task name stays "StandStill" until ClearAll; in the game
        /// the ped stands still only for that many milliseconds.
        /// </summary>
        public void StandStill(int duration) { _ped.Check(); _ped.TaskName = "StandStill"; }
        public void ClearAll() { _ped.Check(); _ped.TaskName = "none"; _ped.UsingScenario = false; }
    }

    public sealed class Object : HandleObject
    {
        internal bool Static, Attached, HasPhysics = true, Uprooted;
        internal int BrokenFromVehicle, BrokenDoor = -1;

        internal Object(WorldState world, ModelInfo info, Vector3 position, float heading)
            : base(world, info, position, heading) { }

        public void Detach() { Check(); Attached = false; }
    }

    public sealed class Camera : iHandleObject
    {
        readonly WorldState _world;
        readonly bool _gameplay;
        Vector3 _position, _rotation;
        float _fov = 65f;
        internal bool Active, Deleted;

        /// <summary>A new scripted camera.</summary>
        public Camera() : this(WorldState.Require(), false) { }
        internal Camera(WorldState world, bool gameplay)
        {
            _world = world; _gameplay = gameplay;
            Handle = world.NextHandle();
            if (!gameplay) world.Cameras.Add(this);
        }

        public int Handle { get; private set; }
        public bool Exists() { return _gameplay || (!Deleted && _world.Cameras.Contains(this)); }
        /// <summary>The gameplay camera sits 5 m behind and 3 m above the player (or its vehicle), pitched down 10 degrees.</summary>
        public Vector3 Position
        {
            get { Check(); if (!_gameplay) return _position; HandleObject anchor = _world.CameraAnchor; return anchor.Pos - anchor.Forward * 5f + new Vector3(0f, 0f, 3f); }
            set { Check(); if (!_gameplay) _position = value; }
        }
        /// <summary>Pitch (X), roll (Y), yaw (Z) in degrees; yaw 0 looks along +Y, positive yaw turns left.</summary>
        public Vector3 Rotation
        {
            get { Check(); return _gameplay ? new Vector3(-10f, 0f, _world.CameraAnchor.HeadingDegrees) : _rotation; }
            set { Check(); if (!_gameplay) _rotation = value; }
        }
        public Vector3 Direction
        {
            get
            {
                Vector3 r = Rotation;
                double pitch = r.X * Math.PI / 180.0, yaw = r.Z * Math.PI / 180.0;
                return new Vector3((float)(-Math.Sin(yaw) * Math.Cos(pitch)), (float)(Math.Cos(yaw) * Math.Cos(pitch)), (float)Math.Sin(pitch));
            }
        }
        /// <summary>Vertical field of view in degrees.</summary>
        public float FOV { get { Check(); return _fov; } set { Check(); if (!_gameplay) _fov = value; } }
        public void Activate() { Check(); if (_gameplay) return; Active = true; _world.ScriptedCamsOn = true; _world.RenderCamera = this; }
        public void Deactivate() { Check(); Active = false; if (_world.RenderCamera == this) _world.RenderCamera = null; }
        public void Delete() { if (_gameplay) return; Check(); _world.DestroyCamera(this); }
        internal bool IsGameplay { get { return _gameplay; } }
        void Check() { if (!Exists()) throw new NonExistingObjectException("camera " + Handle); }
    }

    public sealed class Player
    {
        readonly WorldState _world;
        internal bool CanControl = true;
        internal Player(WorldState world) { _world = world; }
        public Ped Character { get { return _world.PlayerPed; } }
        public int Index { get { return 0; } }
        public bool CanControlCharacter { get { return CanControl; } set { CanControl = value; } }
        public bool isOnMission { get { return _world.Mission; } }
        public void TeleportTo(Vector3 position) { _world.LeaveVehicle(_world.PlayerPed); _world.PlayerPed.Pos = position; _world.PlayerPed.Vel = new Vector3(); }
    }
}
