/*
 * Data-only types that bundle the arguments of an impulse applied through a named native call,
 * plus an enum of target categories.
 */
using GTA;

namespace LibertyHand
{
    internal enum NativeImpulseKind
    {
        Vehicle,
        LivingPed,
        Corpse,
        Object
    }

    internal struct NativeImpulseCommand
    {
        public string Native;
        public int Handle;
        public int ForceType;
        public Vector3 Force;
        public Vector3 Offset;
        public int Bone;
        public bool RelativeForce;
        public bool RelativeOffset;
        public bool ScaleByMass;
    }
}
