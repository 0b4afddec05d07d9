using GTA;
using GTA.Native;
using System;
using System.Windows.Forms;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {
        /// <summary>
        /// Selects which of the Vehicle, Ped or Object members each TargetRef accessor below reads.
        /// </summary>
        private enum TargetKind
        {
            Vehicle,
            Ped,
            Object
        }

        private enum LiveTuningMode
        {
            HoldDistance,
            Pull,
            Push
        }

        private enum ForceStyle
        {
            Gentle,
            Normal,
            Heavy,
            Chaos
        }

        private enum ActionSoundCue
        {
            Push,
            ChargeReady,
            Throw
        }

        /// <summary>
        /// Integer point and rectangle with plain sequential fields.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Model extents stored in model-local space with a center and a radius.
        /// </summary>
        private struct ModelBounds
        {
            public Vector3 LocalMinimum;
            public Vector3 LocalMaximum;
            public Vector3 LocalCenter;
            public float Radius;
        }

        private sealed partial class TargetRef
        {
            public Vector3 Position
            {
                get
                {
                    if (Kind == TargetKind.Vehicle) return Vehicle.Position;
                    if (Kind == TargetKind.Ped) return Ped.Position;
                    return Object.Position;
                }
            }
            /// <summary>
            /// Vehicles throw on both get and set, so callers must check Kind before touching
            /// Velocity.
            /// </summary>
            public Vector3 Velocity
            {
                get
                {
                    if (Kind == TargetKind.Vehicle) throw new InvalidOperationException("Use real vehicle world velocity instead.");
                    if (Kind == TargetKind.Ped) return Ped.Velocity;
                    return Object.Velocity;
                }
                set
                {
                    if (Kind == TargetKind.Vehicle) throw new InvalidOperationException("Vehicle velocity setter is force-based.");
                    if (Kind == TargetKind.Ped) Ped.Velocity = value;
                    else Object.Velocity = value;
                }
            }
            public Model Model
            {
                get
                {
                    if (Kind == TargetKind.Vehicle) return Vehicle.Model;
                    if (Kind == TargetKind.Ped) return Ped.Model;
                    return Object.Model;
                }
            }
            /// <summary>
            /// Objects always report false; an exception while reading a vehicle or ped flag is
            /// treated as true, so a failed read counts as a mission entity.
            /// </summary>
            public bool IsMissionEntity
            {
                get
                {
                    try
                    {
                        if (Kind == TargetKind.Vehicle) return Vehicle.isRequiredForMission;
                        if (Kind == TargetKind.Ped) return Ped.isRequiredForMission;
                    }
                    catch { return true; }
                    return false;
                }
            }
            public void SetFrozen(bool frozen)
            {
                if (Kind == TargetKind.Vehicle) Vehicle.FreezePosition = frozen;
                else if (Kind == TargetKind.Ped) Ped.FreezePosition = frozen;
                else Object.FreezePosition = frozen;
            }
            /// <summary>
            /// Vehicles and objects with a local grab point track it through their current position
            /// and rotation; peds, and targets without a local point, use Position plus a fixed
            /// world-space offset that does not rotate.
            /// </summary>
            public Vector3 GetGrabPointWorld()
            {
                if (UsesLocalGrabPoint && Kind == TargetKind.Vehicle) return Vehicle.GetOffsetPosition(LocalGrabPoint);
                if (UsesLocalGrabPoint && Kind == TargetKind.Object) return Object.GetOffsetPosition(LocalGrabPoint);
                return Position + FixedWorldOffset;
            }
            public string DisplayName
            {
                get
                {
                    if (Kind == TargetKind.Vehicle) return "vehicle";
                    if (Kind == TargetKind.Ped) return IsPlayerPed ? "player" : "pedestrian";
                    return "object";
                }
            }
        }

        /// <summary>
        /// Pairs a target with the force to apply to it.
        /// </summary>
        private struct TetherForce
        {
            public TargetRef Target;
            public Vector3 Force;
        }
    }
}
