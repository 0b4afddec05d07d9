/*
 * Decides when a tethered ped should react to being pulled, requiring the tether to stay strained
 * for a short delay before answering true. Each Update checks stretch and per-tick impulse against
 * thresholds, adds frame time to a strain timer while both are met, and resets it as soon as
 * either falls short or the masses rule a reaction out. Heavier-or-equal vehicles use lower
 * thresholds and a shorter delay.
 */
using System;
using GTA;

namespace LibertyHand
{
    internal sealed class PedTetherReactionGate
    {
        private float _strainedSeconds;
        private bool _vehicleResistance;

        public void Reset()
        {
            _strainedSeconds = 0f;
            _vehicleResistance = false;
        }

        public bool Update(float stretch, float endpointImpulse, float frameTime)
        {
            // Uses equal 75 masses and neither object nor vehicle, so the normal thresholds and
            // 0.45 s delay apply.
            return Update(stretch, endpointImpulse, frameTime, 75f, 75f, false, false);
        }

        public static bool AllowsReaction(float pedMass, float otherMass, bool otherIsObject)
        {
            // Both masses must be finite and positive, and an object lighter than the ped cannot
            // trigger a reaction.
            return PhysicsMath.IsFinite(pedMass) && PhysicsMath.IsFinite(otherMass) &&
                pedMass > 0f && otherMass > 0f && (!otherIsObject || !(otherMass < pedMass));
        }

        public bool Update(float stretch, float endpointImpulse, float frameTime, float pedMass, float otherMass, bool otherIsObject, bool otherIsVehicle)
        {
            if (!PhysicsMath.IsFinite(stretch) || !PhysicsMath.IsFinite(endpointImpulse) || !PhysicsMath.IsFinite(frameTime) ||
                frameTime <= 0f || !AllowsReaction(pedMass, otherMass, otherIsObject))
            {
                Reset();
                return false;
            }

            bool vehicleResistance = otherIsVehicle && otherMass >= pedMass;
            // Switching between vehicle and normal thresholds restarts the strain timer so time
            // built up under one set does not count toward the other.
            if (_vehicleResistance != vehicleResistance)
            {
                _strainedSeconds = 0f;
                _vehicleResistance = vehicleResistance;
            }

            float delta = Math.Min(frameTime, 0.05f);
            // Impulse is scaled to one 60 Hz tick so the threshold holds at any frame rate, e.g.
            // 0.7 over a 1/30 s frame is 0.35 per tick.
            float impulsePerTick = endpointImpulse / (delta * 60f);
            float stretchThreshold = vehicleResistance ? 0.25f : 1f;
            float impulseThreshold = vehicleResistance ? 0.1f : 0.35f;
            float delay = vehicleResistance ? 0.18f : 0.45f;
            if (stretch < stretchThreshold || impulsePerTick < impulseThreshold)
            {
                Reset();
                return false;
            }

            // The timer is capped at 1 s and must reach the delay, e.g. about 27 frames at 60 fps
            // for 0.45 s.
            _strainedSeconds = Math.Min(1f, _strainedSeconds + delta);
            return _strainedSeconds >= delay;
        }
    }
}
