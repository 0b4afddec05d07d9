// Stand-in for GTA IV's script natives, as the stand-in ScriptHook calls them: each name the mod
// calls acts on or reads the host's world (WorldState). Not the real game; written from
// Liberty Hand's calls only. An unknown name throws, so nothing answers a value the world does not hold.
using System;
using System.Collections.Generic;
using GTA.Native;

namespace GTA
{
    /// <summary>
    /// Maps each native name the mod uses to a lambda over the world that WorldState.Require
    /// returns; Invoke looks the name up, throws MissingMethodException for an unknown one, and
    /// turns an out-of-range argument index into ArgumentException naming the argument count.
    /// </summary>
    internal static class Natives
    {
        delegate object Native(WorldState w, Parameter[] a);

        /// <summary>
        /// Several entries do less than the game: the IS_SCREEN_FADING family,
        /// IS_MISSION_COMPLETE_PLAYING, IS_CAR_ATTACHED, IS_CAR_STUCK and
        /// IS_CAR_WAITING_FOR_WORLD_COLLISION always give false; both sound natives only print to
        /// Output instead of playing audio; SET_CAM_PROPAGATE and UNLOCK_RAGDOLL only check that
        /// the handle exists; and the in-air and all-wheels tests look only at whether vertical
        /// speed exceeds 0.5, not at wheel contact.
        /// </summary>
        static readonly Dictionary<string, Native> Table = new Dictionary<string, Native>
        {
            // cameras
            { "ACTIVATE_SCRIPTED_CAMS", (w, a) => { w.ScriptedCamsOn = a[0].AsBool(); return null; } },
            { "DOES_CAM_EXIST", (w, a) => w.FindCamera(a[0].AsInt()) != null },
            { "IS_CAM_ACTIVE", (w, a) => Cam(w, a).Active },
            { "SET_CAM_ACTIVE", (w, a) => { Camera c = Cam(w, a); if (a[1].AsBool()) { c.Active = true; w.RenderCamera = c; } else c.Deactivate(); return null; } },
            { "SET_CAM_PROPAGATE", (w, a) => { Cam(w, a); return null; } },
            { "DESTROY_CAM", (w, a) => { w.DestroyCamera(Cam(w, a)); return null; } },
            { "GET_SCREEN_COORD_FROM_WORLD_COORD", (w, a) =>
                {
                    float x, y;
                    bool onScreen = w.Project(new Vector3(a[0].AsFloat(), a[1].AsFloat(), a[2].AsFloat()), out x, out y);
                    a[3].AsPointer().Set(x); a[4].AsPointer().Set(y);
                    return onScreen;
                } },
            // game state flags set by the host commands
            { "GET_MISSION_FLAG", (w, a) => w.Mission },
            { "IS_PAUSE_MENU_ACTIVE", (w, a) => w.Paused },
            { "IS_SCREEN_FADED_OUT", (w, a) => w.Faded },
            { "IS_SCREEN_FADING", (w, a) => false },
            { "IS_SCREEN_FADING_OUT", (w, a) => false },
            { "IS_SCREEN_FADING_IN", (w, a) => false },
            { "IS_MISSION_COMPLETE_PLAYING", (w, a) => false },
            { "GET_MOUSE_WHEEL", (w, a) => { a[0].AsPointer().Set(w.WheelThisFrame); return null; } },
            { "SET_PLAYER_CAN_DO_DRIVE_BY", (w, a) => { w.DriveByAllowed = a[1].AsBool(); return null; } },
            // sounds
            { "PLAY_SOUND_FRONTEND", (w, a) => { w.Print("sound: " + a[1].AsString()); return null; } },
            { "PLAY_AUDIO_EVENT", (w, a) => { w.Print("sound: " + a[0].AsString()); return null; } },
            // models
            { "IS_THIS_MODEL_A_CAR", (w, a) => { ModelInfo m = ModelInfo.ByHash(a[0].AsInt()); return m != null && m.IsCar; } },
            { "IS_THIS_MODEL_A_BOAT", (w, a) => { ModelInfo m = ModelInfo.ByHash(a[0].AsInt()); return m != null && m.IsBoat; } },
            // vehicles
            { "GET_CAR_SPEED_VECTOR", (w, a) => { a[1].AsPointer().Set(Car(w, a).Vel); return null; } },
            { "GET_CAR_MASS", (w, a) => { a[1].AsPointer().Set(Car(w, a).Mass); return null; } },
            { "GET_DRIVER_OF_CAR", (w, a) => { Ped d = Car(w, a).Seats[0]; a[1].AsPointer().Set(d == null ? 0 : d.Handle); return null; } },
            { "SET_CAR_ENGINE_ON", (w, a) => { Car(w, a).EngineOn = a[1].AsBool(); return null; } },
            { "OPEN_CAR_DOOR", (w, a) => { Vehicle v = Car(w, a); int d = Door(a); if (!v.DoorBroken[d]) v.DoorAngles[d] = 1.0f; return null; } },
            { "BREAK_CAR_DOOR", (w, a) => { w.BreakDoor(Car(w, a), Door(a), a[2].AsBool()); return null; } },
            { "IS_CAR_ATTACHED", (w, a) => { Car(w, a); return false; } },
            { "IS_CAR_STUCK", (w, a) => { Car(w, a); return false; } },
            { "IS_CAR_WAITING_FOR_WORLD_COLLISION", (w, a) => { Car(w, a); return false; } },
            { "IS_CAR_IN_AIR_PROPER", (w, a) => Math.Abs(Car(w, a).Vel.Z) > 0.5f },
            { "IS_VEHICLE_ON_ALL_WHEELS", (w, a) => Math.Abs(Car(w, a).Vel.Z) <= 0.5f },
            // peds
            { "IS_CHAR_DEAD", (w, a) => !Char(w, a).Alive },
            { "IS_CHAR_USING_ANY_SCENARIO", (w, a) => Char(w, a).UsingScenario },
            { "UNLOCK_RAGDOLL", (w, a) => { Char(w, a); return null; } },
            { "SWITCH_PED_TO_RAGDOLL", (w, a) => { Ped p = Char(w, a); p.RagdollUntil = w.GameTime + Math.Max(a[1].AsInt(), a[2].AsInt()); return true; } },
            { "APPLY_FORCE_TO_PED", (w, a) => { Ped p = Char(w, a); if (p.InVehicle == null) p.Push(Force(a)); return null; } },
            // objects
            { "APPLY_FORCE_TO_OBJECT", (w, a) => { GTA.Object o = Obj(w, a); if (!o.Static && !o.Attached) o.Push(Force(a)); return null; } },
            { "GET_OBJECT_MASS", (w, a) => { a[1].AsPointer().Set(Obj(w, a).Mass); return null; } },
            { "IS_OBJECT_STATIC", (w, a) => Obj(w, a).Static },
            { "IS_OBJECT_ATTACHED", (w, a) => Obj(w, a).Attached },
            { "DOES_OBJECT_HAVE_PHYSICS", (w, a) => Obj(w, a).HasPhysics },
            { "HAS_OBJECT_BEEN_UPROOTED", (w, a) => Obj(w, a).Uprooted },
            { "SET_OBJECT_DYNAMIC", (w, a) => { GTA.Object o = Obj(w, a); if (a[1].AsBool()) MakeDynamic(o); return null; } },
            { "ANCHOR_OBJECT", (w, a) => { GTA.Object o = Obj(w, a); if (a[1].AsBool()) o.Static = true; else MakeDynamic(o); return null; } },
            { "SET_ACTIVATE_OBJECT_PHYSICS_AS_SOON_AS_IT_IS_UNFROZEN", (w, a) => { GTA.Object o = Obj(w, a); if (a[1].AsBool()) MakeDynamic(o); return null; } },
        };

        internal static object Invoke(string name, Parameter[] arguments)
        {
            Native native;
            if (name == null || !Table.TryGetValue(name, out native))
                throw new MissingMethodException("stand-in native not known: " + name);
            try { return native(WorldState.Require(), arguments); }
            catch (IndexOutOfRangeException) { throw new ArgumentException(name + ": too few arguments (" + arguments.Length + ")"); }
        }

        static Vector3 Force(Parameter[] a) { return new Vector3(a[2].AsFloat(), a[3].AsFloat(), a[4].AsFloat()); }
        static int Door(Parameter[] a)
        {
            int door = a[1].AsInt();
            if (door < 0 || door > 5) throw new ArgumentOutOfRangeException("door", door, "door index 0..5");
            return door;
        }
        static void MakeDynamic(GTA.Object o) { if (o.Static) o.Uprooted = true; o.Static = false; }

        static T Entity<T>(WorldState w, Parameter[] a) where T : GTA.@base.HandleObject
        {
            int handle = a[0].AsInt();
            T entity = w.Find(handle) as T;
            if (entity == null) throw new NonExistingObjectException(typeof(T).Name + " " + handle);
            return entity;
        }
        static Vehicle Car(WorldState w, Parameter[] a) { return Entity<Vehicle>(w, a); }
        static Ped Char(WorldState w, Parameter[] a) { return Entity<Ped>(w, a); }
        static GTA.Object Obj(WorldState w, Parameter[] a) { return Entity<GTA.Object>(w, a); }
        static Camera Cam(WorldState w, Parameter[] a)
        {
            Camera camera = w.FindCamera(a[0].AsInt());
            if (camera == null) throw new NonExistingObjectException("camera " + a[0].AsInt());
            return camera;
        }
    }
}
