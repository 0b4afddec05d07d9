/*
 * Turns a wheel input, given while a modifier is held on an existing link, into a new tether rest
 * length. The input is marked consumed in that case even when the settings are invalid. The length
 * moves by a clamped step per notch in the chosen direction. Extending stops at maximumLength, and
 * shortening stops at a floor that keeps the current separation inside the break stretch with a
 * margin.
 */
using System;

namespace LibertyHand
{
    internal struct TetherWinchAdjustment
    {
        public bool Consumed;
        public bool Changed;
        public float Length;
    }

    internal static class TetherWinch
    {
        public static TetherWinchAdjustment Adjust(
            bool modifierHeld,
            bool hasLink,
            int wheelDirection,
            bool invert,
            float currentLength,
            float step,
            float minimumLength,
            float maximumLength,
            float separation,
            float maximumStretch)
        {
            TetherWinchAdjustment result = new TetherWinchAdjustment();
            // Every early return keeps the current length and leaves Changed false.
            result.Length = currentLength;
            if (!modifierHeld || !hasLink || wheelDirection == 0)
                return result;

            // From here on, invalid settings still swallow the wheel input but leave the length
            // unchanged.
            result.Consumed = true;
            if (!Finite(currentLength) || !Finite(step) || !Finite(minimumLength) ||
                !Finite(maximumLength) || !Finite(separation) ||
                !Finite(maximumStretch) || step <= 0f || minimumLength <= 0f ||
                maximumLength < minimumLength || currentLength <= 0f ||
                currentLength > maximumLength || separation < 0f ||
                maximumStretch < 0f)
                return result;

            // Wheel-up means "take in" by preserving the historical default
            // reverse wheel polarity. One message is capped at 32 notches.
            float direction = Math.Max(-32, Math.Min(32, wheelDirection)) * (invert ? 1f : -1f);
            // The step per notch is clamped to 0.05 to 5.
            float magnitude = Math.Max(0.05f, Math.Min(5f, step));
            float candidate = currentLength + direction * magnitude;
            // The margin is 10% of maximumStretch, capped at 0.1. For example, separation 10 with
            // stretch 2 gives a floor of max(minimum, 8.1).
            float safety = Math.Min(0.1f, maximumStretch * 0.1f);
            float retractionFloor = Math.Max(
                minimumLength,
                separation - maximumStretch + safety);
            if (direction < 0f)
            {
                // If the length is already at or below the floor, reeling in does nothing rather
                // than lengthening the tether.
                if (retractionFloor >= currentLength) return result;
                result.Length = Math.Max(retractionFloor, candidate);
            }
            else result.Length = Math.Min(maximumLength, candidate);
            result.Changed = Math.Abs(result.Length - currentLength) > 0.00001f;
            return result;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
