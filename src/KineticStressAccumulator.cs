/*
 * Turns a per-tick stream of grip strain and force into a one-shot trigger, and maps a normalized
 * contact point on a vehicle to a door slot. The trigger fires after a set number of separate hard
 * pulls whose force, summed over time, reaches a threshold. The caller feeds
 * KineticStressAccumulator.Update once per tick with that tick's duration. Each pull must hold
 * high strain long enough, and the grip must then relax before the next pull can count.
 * KineticDoorGeometry shares no state with the accumulator and depends only on its arguments.
 */
using System;
using GTA;
using GTA.Native;

namespace LibertyHand {
/// <summary>
/// A pull counts only while armed, and counting it disarms the accumulator until strain stays
/// relaxed for RearmSeconds, so one long pull counts once. Example with the defaults, full force
/// and 0.05 s ticks: two high-strain ticks count a pull worth 0.10 impulse. Three such pulls,
/// separated by relaxed spells, reach 3 pulls and 0.30 impulse and fire.
/// </summary>
internal sealed class KineticStressAccumulator {
    public const float HighStrainThreshold = 0.70f;
    public const float RelaxedStrainThreshold = 0.40f;
    public const float MinimumPullSeconds = 0.10f;
    public const float RearmSeconds = 0.15f;
    public const float InactivityResetSeconds = 8f;
    public const int DefaultRequiredPullCount = 3;
    public const float DefaultImpulseThreshold = 0.30f;
    /// <summary>
    /// Slack added before the duration and impulse comparisons, so sums that land a hair below a
    /// limit through float rounding still count.
    /// </summary>
    const double DurationEpsilon = 0.000001d;

    readonly float impulseThreshold;
    readonly int requiredPullCount;
    double highStrainSeconds;
    double relaxationSeconds;
    double inactivitySeconds;
    /// <summary>
    /// Impulse of the pull in progress. It joins normalizedForceImpulse only once the pull lasts
    /// MinimumPullSeconds, and it is dropped if strain falls first.
    /// </summary>
    double pendingPullImpulse;
    double normalizedForceImpulse;
    /// <summary>
    /// True when the next high-strain stretch may count as a new pull.
    /// </summary>
    bool armed;
    /// <summary>
    /// Latched once the goal is met; Update then returns false until an inactivity reset or Reset
    /// clears it.
    /// </summary>
    bool triggered;
    int pullCount;

    public KineticStressAccumulator()
        : this(DefaultRequiredPullCount, DefaultImpulseThreshold) {
    }

    public KineticStressAccumulator(float requiredNormalizedForceImpulse)
        : this(DefaultRequiredPullCount, requiredNormalizedForceImpulse) {
    }

    /// <summary>
    /// Accepts 1 to 100 pulls and a finite, positive impulse threshold. Reset then starts the
    /// accumulator armed, so the first pull can count at once.
    /// </summary>
    public KineticStressAccumulator(int requiredPulls, float requiredNormalizedForceImpulse) {
        if (requiredPulls < 1 || requiredPulls > 100) {
            throw new ArgumentOutOfRangeException("requiredPulls");
        }
        if (!IsFinite(requiredNormalizedForceImpulse) || requiredNormalizedForceImpulse <= 0f) {
            throw new ArgumentOutOfRangeException("requiredNormalizedForceImpulse");
        }
        requiredPullCount = requiredPulls;
        impulseThreshold = requiredNormalizedForceImpulse;
        Reset();
    }

    public int PullCount { get { return pullCount; } }
    public float NormalizedForceImpulse { get { return (float)normalizedForceImpulse; } }
    public float RequiredNormalizedForceImpulse { get { return impulseThreshold; } }
    public int RequiredPullCount { get { return requiredPullCount; } }
    public bool IsTriggered { get { return triggered; } }

    public bool Update(bool isHeld, float normalizedStrain, float normalizedForce,
        float deltaSeconds) {
        // A zero, negative or non-finite step is ignored without touching any timer.
        if (!IsFinite(deltaSeconds) || deltaSeconds <= 0f) return false;

        bool validStrain = IsFinite(normalizedStrain);
        // Strain counts as high only while held, and non-finite strain never counts.
        bool highStrain = isHeld && validStrain && normalizedStrain >= HighStrainThreshold;
        if (highStrain) {
            inactivitySeconds = 0d;
        } else {
            inactivitySeconds += deltaSeconds;
        }
        // Eight seconds without high strain wipe all progress, including a latched trigger, so a
        // fresh sequence can fire again.
        if (inactivitySeconds >= InactivityResetSeconds) {
            Reset();
            return false;
        }

        if (triggered) return false;

        // Releasing the grip counts as relaxed whatever the strain. Strain between the two
        // thresholds while held is neither relaxed nor high.
        bool relaxed = !isHeld || (validStrain && normalizedStrain <= RelaxedStrainThreshold);
        if (relaxed) {
            highStrainSeconds = 0d;
            pendingPullImpulse = 0d;
            if (!armed) {
                relaxationSeconds += deltaSeconds;
                if (relaxationSeconds + DurationEpsilon >= RearmSeconds) {
                    armed = true;
                    relaxationSeconds = 0d;
                }
            }
            return false;
        }

        // Any held strain above the relaxed level restarts the rearm timer, so relaxation must be
        // unbroken for RearmSeconds.
        relaxationSeconds = 0d;
        // Middle-band or non-finite strain while held abandons the pull in progress.
        if (!highStrain) {
            highStrainSeconds = 0d;
            pendingPullImpulse = 0d;
            return false;
        }

        // Force is clamped to 0..1, and non-finite force adds nothing.
        double force = IsFinite(normalizedForce) ? Clamp01(normalizedForce) : 0d;
        if (!armed) {
            // While disarmed, that is still holding after a counted pull, force keeps adding to
            // the total directly. A long pull therefore adds all its force even though it counts
            // once.
            normalizedForceImpulse += force * deltaSeconds;
        } else {
            highStrainSeconds += deltaSeconds;
            pendingPullImpulse += force * deltaSeconds;
            if (highStrainSeconds + DurationEpsilon >= MinimumPullSeconds) {
                // Counting the pull commits its pending impulse and disarms until the grip relaxes
                // again.
                pullCount += 1;
                armed = false;
                highStrainSeconds = 0d;
                normalizedForceImpulse += pendingPullImpulse;
                pendingPullImpulse = 0d;
            }
        }

        // Both the pull count and the impulse total must be met; this returns true only on the
        // tick the goal is first reached.
        if (pullCount >= requiredPullCount && normalizedForceImpulse + DurationEpsilon >= impulseThreshold) {
            triggered = true;
            return true;
        }
        return false;
    }

    public void Reset() {
        highStrainSeconds = 0d;
        relaxationSeconds = 0d;
        inactivitySeconds = 0d;
        pendingPullImpulse = 0d;
        normalizedForceImpulse = 0d;
        armed = true;
        triggered = false;
        pullCount = 0;
    }

    static bool IsFinite(float value) {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    static float Clamp01(float value) {
        if (value < 0f) return 0f;
        if (value > 1f) return 1f;
        return value;
    }
}

/// <summary>
/// Select returns one of the slot constants below, or -1 when the point fits no slot.
/// </summary>
internal static class KineticDoorGeometry {
    const int LeftFrontDoor = 0;
    const int RightFrontDoor = 1;
    const int LeftRearDoor = 2;
    const int RightRearDoor = 3;
    const int Hood = 4;
    const int Trunk = 5;

    /// <summary>
    /// Example: signedSide -0.8, foreAft 0.5, height 0.5 with 3 seats passes every filter and
    /// yields LeftFrontDoor; with foreAft 0.3 it yields LeftRearDoor instead.
    /// </summary>
    public static int Select(float signedSide, float foreAft, float height,
        int passengerSeats) {
        // Non-finite values, fewer than one passenger seat, or a point outside the accepted box
        // give -1.
        if (!Finite(signedSide) || !Finite(foreAft) || !Finite(height) ||
            passengerSeats < 1 || height < 0.08f || height > 0.98f ||
            Math.Abs(signedSide) > 1.25f || foreAft < -0.10f || foreAft > 1.10f) return -1;

        // Hood and trunk are tested before the side check, so a high point near either end wins
        // over a door.
        if (height >= 0.22f && foreAft >= 0.72f) return Hood;
        if (height >= 0.22f && foreAft <= 0.20f) return Trunk;
        // A door needs a point well out to one side, between the hood and trunk bands, and no
        // higher than 0.88.
        if (Math.Abs(signedSide) < 0.62f ||
            foreAft <= 0.20f || foreAft >= 0.72f || height > 0.88f) return -1;

        bool left = signedSide < 0f;
        // With at most one passenger seat, every side hit maps to a front door.
        bool front = passengerSeats <= 1 || foreAft >= 0.46f;
        if (front) return left ? LeftFrontDoor : RightFrontDoor;
        return left ? LeftRearDoor : RightRearDoor;
    }

    /// <summary>
    /// Non-finite angles count as closed.
    /// </summary>
    public static float OpeningMagnitude(float angle) {
        return Finite(angle) ? Math.Abs(angle) : 0f;
    }

    static bool Finite(float value) {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
}
