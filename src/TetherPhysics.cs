/*
 * Computes tether forces between bodies. TetherPhysics.Solve handles one link by itself: bad input
 * or overstretch marks it broken, a slack link gets no force, and otherwise stretch and separation
 * speed become an implicit-step impulse that is split by mass. TetherNetworkSolver runs that
 * per-link solve first. When two or more links are taut, it couples them through a matrix built
 * from the bodies they share and solves it with projected Gauss-Seidel sweeps. It then scales
 * impulses per connected group of bodies so that no body exceeds the frame limit, reusing scratch
 * arrays across calls.
 */
using GTA;
using System;
using System.Collections.Generic;

namespace LibertyHand
{
    /// <summary>
    /// Solves an axial tether through a stable implicit (backward-Euler)
    /// constraint impulse. Positive force pulls body A toward body B.
    /// </summary>
    internal static class TetherPhysics
    {
        /// <summary>
        /// Forces are per-frame impulse values along the link axis, and ForceOnA points toward B
        /// when the link pulls. Broken with zero forces signals either invalid input or
        /// overstretch.
        /// </summary>
        internal struct Result
        {
            public Vector3 ForceOnA;
            public Vector3 ForceOnB;
            public float Distance;
            public float Stretch;
            public bool Broken;
            public bool UnderTension;
        }

        internal static Result Solve(
            Vector3 positionA,
            Vector3 velocityA,
            Vector3 positionB,
            Vector3 velocityB,
            float restLength,
            float frameTime,
            float springStrength,
            float damping,
            float maximumForce,
            float maximumStretch)
        {
            // Equal unit masses give each end half of the impulse.
            return Solve(positionA, velocityA, positionB, velocityB, restLength,
                frameTime, springStrength, damping, maximumForce,
                maximumStretch, 1f, 1f);
        }

        internal static Result Solve(
            Vector3 positionA,
            Vector3 velocityA,
            Vector3 positionB,
            Vector3 velocityB,
            float restLength,
            float frameTime,
            float springStrength,
            float damping,
            float maximumForce,
            float maximumStretch,
            float massA,
            float massB)
        {
            Result result = new Result();
            // Any non-finite input, negative parameter or non-positive mass marks the link broken
            // with zero force, so no NaN force reaches the caller.
            if (!PhysicsMath.IsFinite(positionA) || !PhysicsMath.IsFinite(positionB) ||
                !PhysicsMath.IsFinite(velocityA) || !PhysicsMath.IsFinite(velocityB) ||
                !PhysicsMath.IsFinite(restLength) || !PhysicsMath.IsFinite(frameTime) ||
                !PhysicsMath.IsFinite(springStrength) || !PhysicsMath.IsFinite(damping) ||
                !PhysicsMath.IsFinite(maximumForce) || !PhysicsMath.IsFinite(maximumStretch) ||
                !PhysicsMath.IsFinite(massA) || !PhysicsMath.IsFinite(massB) ||
                restLength < 0f ||
                springStrength < 0f || damping < 0f || maximumForce < 0f ||
                maximumStretch < 0f || massA <= 0f || massB <= 0f)
            {
                result.Broken = true;
                return result;
            }

            Vector3 relativePosition = positionB - positionA;
            float distance = relativePosition.Length();
            if (!PhysicsMath.IsFinite(distance))
            {
                result.Broken = true;
                return result;
            }
            result.Distance = distance;
            // Only stretch beyond the rest length counts, so a compressed tether is slack and
            // never pushes.
            result.Stretch = Math.Max(0f, distance - restLength);
            // Going past maximumStretch breaks the link instead of clamping it. For example, rest
            // length 5 with maximum stretch 2 at a distance of 7.5 gives stretch 2.5 and Broken.
            if (result.Stretch > maximumStretch)
            {
                result.Broken = true;
                return result;
            }
            // Stretch under 1 cm, nearly coincident ends, or a frame time of zero or less return
            // zero force without breaking. The 0.001 check also guards the division by distance
            // that follows.
            if (result.Stretch < 0.01f || distance < 0.001f || frameTime <= 0f)
                return result;

            Vector3 axis = relativePosition / distance;
            // Positive when the ends move apart along the axis.
            float separationSpeed = PhysicsMath.Dot(
                velocityB - velocityA, axis);
            // Caps the step at 50 ms so that one long frame cannot produce a huge impulse.
            float limitedFrameTime = Math.Min(frameTime, 0.05f);
            // Convert the per-frame coefficients to continuous-time stiffness
            // and damping for the implicit step.
            float stiffness = springStrength * 120f;
            float dampingRate = damping * 120f;
            // Backward-Euler impulse j = h(k·s + c·v) / (1 + c·h + k·h²). For example,
            // springStrength 0.1, damping 0, h = 1/60 and stretch 1 give k = 12 and j = 0.2 /
            // 1.00333 ≈ 0.199.
            float impulseMagnitude = limitedFrameTime * (
                stiffness * result.Stretch + dampingRate * separationSpeed) /
                (1f + dampingRate * limitedFrameTime +
                 stiffness * limitedFrameTime * limitedFrameTime);
            // Normalizing by the heavier mass keeps both values in (0, 1].
            float maximumMass = Math.Max(massA, massB);
            float normalizedMassA = massA / maximumMass;
            float normalizedMassB = massB / maximumMass;
            // Each body takes the other body's mass fraction, so the lighter body gets the larger
            // share. Masses 1 and 3 give A a share of 0.75 and B a share of 0.25.
            float massShareA = normalizedMassB / (normalizedMassA + normalizedMassB);
            float massShareB = normalizedMassA / (normalizedMassA + normalizedMassB);
            float maximumShare = Math.Max(massShareA, massShareB);
            // Dividing by the larger share caps the bigger per-body force at FrameImpulseLimit. A
            // negative impulse, from ends closing faster than the stretch pulls, clamps to zero.
            impulseMagnitude = PhysicsMath.Clamp(
                impulseMagnitude, 0f,
                FrameImpulseLimit(maximumForce, frameTime) / maximumShare);
            // Tension needs more than 10 cm of stretch and an impulse above the frame limit for a
            // force of 0.05.
            result.UnderTension = result.Stretch > 0.1f &&
                impulseMagnitude > FrameImpulseLimit(0.05f, frameTime);
            result.ForceOnA = axis * (impulseMagnitude * massShareA);
            result.ForceOnB = axis * (-impulseMagnitude * massShareB);
            return result;
        }

        /// <summary>
        /// Converts a force cap into one frame's impulse, scaled so a 1/60 s frame gives exactly
        /// maximumForce. Because frame time is clamped to 0 to 50 ms, the result is at most 3 times
        /// maximumForce.
        /// </summary>
        internal static float FrameImpulseLimit(float maximumForce, float frameTime)
        {
            return maximumForce * PhysicsMath.Clamp(frameTime, 0f, 0.05f) * 60f;
        }

        /// <summary>
        /// Returns the distance from a point to a closed segment. A segment shorter than about 1 mm
        /// (squared length under 1e-6) falls back to the distance from start.
        /// </summary>
        internal static float PointSegmentDistance(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            float lengthSquared = PhysicsMath.Dot(segment, segment);
            if (lengthSquared < 1e-6f)
            {
                Vector3 delta = point - start;
                return delta.Length();
            }

            // t is the projection parameter clamped to [0, 1], so a point beyond either end is
            // measured to that end.
            float t = PhysicsMath.Clamp(
                PhysicsMath.Dot(point - start, segment) / lengthSquared, 0f, 1f);
            return (point - (start + segment * t)).Length();
        }
    }

    /// <summary>
    /// Couples tethers that share bodies. Its scratch arrays grow on demand and persist between
    /// calls.
    /// </summary>
    internal sealed class TetherNetworkSolver
    {
        internal struct Body
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public float Mass;
        }

        /// <summary>
        /// BodyA and BodyB are indices into the bodies list.
        /// </summary>
        internal struct Link
        {
            public int BodyA;
            public int BodyB;
            public float RestLength;
        }

        /// <summary>
        /// Per-link arrays are indexed by active slot rather than by link index, and _active maps
        /// each slot back to its link index.
        /// </summary>
        private double[,] _matrix = new double[0, 0];
        private double[] _impulse = new double[0];
        private double[] _right = new double[0];
        private double[] _upper = new double[0];
        private double[] _inverseMassA = new double[0];
        private double[] _inverseMassB = new double[0];
        private Vector3[] _axis = new Vector3[0];
        private int[] _active = new int[0];
        /// <summary>
        /// These per-body arrays support a union-find pass that groups bodies joined by links that
        /// actually pull.
        /// </summary>
        private int[] _parent = new int[0];
        private Vector3[] _bodyImpulse = new Vector3[0];
        private double[] _componentScale = new double[0];

        /// <summary>
        /// Solves all axial constraints together. Each active link's impulse
        /// is clamped to a unilateral range, and links sharing a body are
        /// coupled through a symmetric matrix. Element i of <paramref name="results"/>
        /// describes link i.
        /// </summary>
        internal void Solve(
            List<Body> bodies,
            List<Link> links,
            float frameTime,
            float springStrength,
            float damping,
            float maximumForce,
            float maximumStretch,
            List<TetherPhysics.Result> results)
        {
            // results is refilled with one entry per link, in link order, including broken and
            // inactive links.
            if (results == null) throw new ArgumentNullException("results");
            results.Clear();
            if (links == null) return;
            EnsureCapacity(bodies == null ? 0 : bodies.Count, links.Count);
            int activeCount = 0;
            for (int index = 0; index < links.Count; index++)
            {
                Link link = links[index];
                // Out-of-range or self-referencing indices produce a broken result and never touch
                // the scratch arrays.
                if (bodies == null || link.BodyA < 0 || link.BodyA >= bodies.Count ||
                    link.BodyB < 0 || link.BodyB >= bodies.Count || link.BodyA == link.BodyB)
                {
                    results.Add(new TetherPhysics.Result { Broken = true });
                    continue;
                }
                Body a = bodies[link.BodyA];
                Body b = bodies[link.BodyB];
                TetherPhysics.Result result = TetherPhysics.Solve(
                    a.Position, a.Velocity, b.Position, b.Velocity,
                    link.RestLength, frameTime, springStrength, damping,
                    maximumForce, maximumStretch, a.Mass, b.Mass);
                results.Add(result);
                // Links that are broken, slack or degenerate, or that have no time or force
                // budget, keep their single-link result and stay out of the coupled solve.
                if (result.Broken || result.Stretch < 0.01f || result.Distance < 0.001f ||
                    frameTime <= 0f || maximumForce <= 0f) continue;
                _active[activeCount] = index;
                // The same unit axis from A to B that TetherPhysics.Solve used.
                _axis[activeCount] = (b.Position - a.Position) / result.Distance;
                _inverseMassA[activeCount] = 1.0 / a.Mass;
                _inverseMassB[activeCount] = 1.0 / b.Mass;
                activeCount++;
            }
            // With at most one active link there is nothing to couple, so the standalone results
            // are final.
            if (activeCount <= 1) return;

            double limitedFrameTime = Math.Min(frameTime, 0.05f);
            double stiffness = springStrength * 120.0;
            double dampingRate = damping * 120.0;
            // coefficient is c·h + k·h². For a lone link, right / diagonal multiplied by each
            // inverse mass reproduces TetherPhysics.Solve's per-body forces.
            double coefficient = dampingRate * limitedFrameTime +
                stiffness * limitedFrameTime * limitedFrameTime;
            double frameLimit = TetherPhysics.FrameImpulseLimit(
                maximumForce, frameTime);
            for (int i = 0; i < activeCount; i++)
            {
                Link link = links[_active[i]];
                Body a = bodies[link.BodyA];
                Body b = bodies[link.BodyB];
                TetherPhysics.Result result = results[_active[i]];
                double separation = PhysicsMath.Dot(
                    b.Velocity - a.Velocity, _axis[i]);
                // The right-hand side is the unclamped two-body numerator h(k·s + c·v), using the
                // stretch from the standalone result.
                _right[i] = limitedFrameTime * (
                    stiffness * result.Stretch + dampingRate * separation);
                // This equals TetherPhysics.Solve's clamped two-body total when
                // the link is isolated.
                _upper[i] = frameLimit * Math.Min(a.Mass, b.Mass);
                // Warm start: A's standalone per-frame force is converted back into impulse units
                // by multiplying by A's mass.
                _impulse[i] = result.ForceOnA.Length() * a.Mass;
                // The diagonal is the implicit denominator times the link's combined inverse mass.
                // It is positive because the masses were validated and the coefficient is not
                // negative.
                _matrix[i, i] = (1.0 + coefficient) *
                    (_inverseMassA[i] + _inverseMassB[i]);
                // Only the lower triangle is computed and then mirrored, which keeps the matrix
                // symmetric.
                for (int j = 0; j < i; j++)
                {
                    Link other = links[_active[j]];
                    double projection = 0.0;
                    // Sums the inverse mass of each shared body, positive when it sits on the same
                    // end of both links and negative when on opposite ends. Links with no shared
                    // body get zero.
                    if (link.BodyA == other.BodyA) projection += _inverseMassA[i];
                    if (link.BodyA == other.BodyB) projection -= _inverseMassA[i];
                    if (link.BodyB == other.BodyA) projection -= _inverseMassB[i];
                    if (link.BodyB == other.BodyB) projection += _inverseMassB[i];
                    // Coupling uses only the coefficient part and is scaled by the cosine between
                    // the axes, so perpendicular links that share a body do not interact.
                    double coupling = coefficient * projection *
                        PhysicsMath.Dot(_axis[i], _axis[j]);
                    _matrix[i, j] = coupling;
                    _matrix[j, i] = coupling;
                }
            }

            // Runs up to 256 forward-and-backward sweeps. It stops once no impulse would change by
            // more than 1e-8 relative to 1 plus its upper bound.
            for (int sweep = 0; sweep < 256; sweep++)
            {
                Sweep(activeCount, false);
                Sweep(activeCount, true);
                double change = 0.0;
                for (int i = 0; i < activeCount; i++)
                    change = Math.Max(change,
                        Math.Abs(Candidate(i, activeCount) - _impulse[i]) /
                        (1.0 + _upper[i]));
                if (change <= 1e-8) break;
            }

            // Each body starts as its own group, with no impulse and a scale of 1.
            for (int i = 0; i < bodies.Count; i++)
            {
                _parent[i] = i;
                _bodyImpulse[i] = default(Vector3);
                _componentScale[i] = 1.0;
            }
            for (int i = 0; i < activeCount; i++)
            {
                Link link = links[_active[i]];
                // Zero impulses join no groups, so only bodies that are actually pulled together
                // share a scale.
                if (_impulse[i] <= 0.0) continue;
                Union(link.BodyA, link.BodyB);
                // Sums each link's impulse times that body's inverse mass along the link's axis,
                // in the same units as ForceOnA.
                _bodyImpulse[link.BodyA] += _axis[i] *
                    (float)(_impulse[i] * _inverseMassA[i]);
                _bodyImpulse[link.BodyB] += _axis[i] *
                    (float)(-_impulse[i] * _inverseMassB[i]);
            }
            // Any body whose summed force exceeds the frame limit shrinks its whole group by the
            // smallest ratio needed. For example, a limit of 3 and a body at 6 give a group scale
            // of 0.5, so every link in the group keeps its proportions.
            for (int i = 0; i < bodies.Count; i++)
            {
                double force = _bodyImpulse[i].Length();
                if (force <= frameLimit) continue;
                int root = Find(i);
                _componentScale[root] = Math.Min(
                    _componentScale[root], frameLimit / force);
            }
            for (int i = 0; i < activeCount; i++)
            {
                int linkIndex = _active[i];
                Link link = links[linkIndex];
                // Links with positive impulse were unioned, so A's root is the group root.
                // Zero-impulse links come out zero whatever the scale.
                double impulse = _impulse[i] * _componentScale[Find(link.BodyA)];
                TetherPhysics.Result result = results[linkIndex];
                result.ForceOnA = _axis[i] * (float)(impulse * _inverseMassA[i]);
                result.ForceOnB = _axis[i] * (float)(-impulse * _inverseMassB[i]);
                // Same tension rule as the two-body solve, with impulse times the summed inverse
                // mass standing in for the standalone impulse.
                result.UnderTension = result.Stretch > 0.1f &&
                    impulse * (_inverseMassA[i] + _inverseMassB[i]) >
                        TetherPhysics.FrameImpulseLimit(0.05f, frameTime);
                results[linkIndex] = result;
            }
        }

        /// <summary>
        /// Solves row i for its impulse with the other impulses held fixed, then projects the
        /// result into [0, _upper[i]] so a link never pushes and never exceeds its cap.
        /// </summary>
        private double Candidate(int i, int count)
        {
            double totalResistance = _right[i];
            for (int j = 0; j < count; j++)
                if (j != i) totalResistance -= _matrix[i, j] * _impulse[j];
            double unclamped = totalResistance / _matrix[i, i];
            return Math.Max(0.0, Math.Min(_upper[i], unclamped));
        }

        /// <summary>
        /// Updates in place so later rows see earlier results. Running the reverse order after the
        /// forward order makes each pass symmetric.
        /// </summary>
        private void Sweep(int count, bool reverse)
        {
            for (int step = 0; step < count; step++)
            {
                int index = reverse ? count - step - 1 : step;
                _impulse[index] = Candidate(index, count);
            }
        }

        /// <summary>
        /// Path halving: each step points the node at its grandparent, which shortens later
        /// lookups.
        /// </summary>
        private int Find(int body)
        {
            while (_parent[body] != body)
            {
                _parent[body] = _parent[_parent[body]];
                body = _parent[body];
            }
            return body;
        }

        /// <summary>
        /// The smaller index always becomes the root, so group roots do not depend on link order.
        /// </summary>
        private void Union(int a, int b)
        {
            a = Find(a);
            b = Find(b);
            if (a == b) return;
            if (a < b) _parent[b] = a;
            else _parent[a] = b;
        }

        /// <summary>
        /// Grows arrays to at least the requested size, doubling with a minimum of 4. Old contents
        /// are not kept, and Solve writes every slot it reads before reading it.
        /// </summary>
        private void EnsureCapacity(int bodies, int links)
        {
            if (_impulse.Length < links)
            {
                int count = Math.Max(links, Math.Max(4, _impulse.Length * 2));
                _matrix = new double[count, count];
                _impulse = new double[count];
                _right = new double[count];
                _upper = new double[count];
                _inverseMassA = new double[count];
                _inverseMassB = new double[count];
                _axis = new Vector3[count];
                _active = new int[count];
            }
            if (_parent.Length < bodies)
            {
                int count = Math.Max(bodies, Math.Max(4, _parent.Length * 2));
                _parent = new int[count];
                _bodyImpulse = new Vector3[count];
                _componentScale = new double[count];
            }
        }
    }
}
