/*
 * Finds the single new object that came off a broken component. Each candidate must have a nonzero
 * handle and the same model as the source, must not be in the set of objects that existed before
 * the break, and must have a finite distance and relative speed within the limits. A match is
 * reported only when exactly one distinct handle passes these checks.
 */
using System;
using System.Collections.Generic;

namespace LibertyHand
{
    internal struct DetachedPartCandidate
    {
        public int Handle;
        public int Model;
        public float DistanceFromComponent;
        public float RelativeSpeed;
    }

    internal static class DetachedPartAssociation
    {
        public static bool TryFindUnique(
            HashSet<int> objectsBeforeBreak,
            IList<DetachedPartCandidate> candidates,
            int sourceModel,
            float maximumDistance,
            float maximumRelativeSpeed,
            out int handle)
        {
            // Every false return leaves handle at 0.
            handle = 0;
            // A zero model, or a limit that is NaN, infinite or not positive, rejects the whole
            // query.
            if (objectsBeforeBreak == null || candidates == null || sourceModel == 0 ||
                !Finite(maximumDistance) || maximumDistance <= 0f ||
                !Finite(maximumRelativeSpeed) || maximumRelativeSpeed <= 0f) return false;

            // A set is used so a handle listed twice counts once. For example, candidates {7, 7}
            // give one match and succeed, while {7, 9} give two matches and fail.
            var matches = new HashSet<int>();
            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (candidate.Handle == 0 || candidate.Model != sourceModel ||
                    objectsBeforeBreak.Contains(candidate.Handle) ||
                    !Finite(candidate.DistanceFromComponent) ||
                    candidate.DistanceFromComponent < 0f ||
                    candidate.DistanceFromComponent > maximumDistance ||
                    !Finite(candidate.RelativeSpeed) || candidate.RelativeSpeed < 0f ||
                    candidate.RelativeSpeed > maximumRelativeSpeed) continue;
                matches.Add(candidate.Handle);
            }
            if (matches.Count != 1) return false;
            // The set holds exactly one element here, so this loop just reads it out.
            foreach (int match in matches) handle = match;
            return true;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
