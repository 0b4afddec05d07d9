/*
 * Decides whether a door detach sequence should wait, reopen the door, break it off or cancel. It
 * works from the door's current angle, the time since the first open request, the time since the
 * latest open request, and the number of attempts so far.
 */
using System;

namespace LibertyHand
{
    internal enum DoorDetachAction { Wait, Reopen, Break, Cancel }

    internal static class DoorDetachTiming
    {
        public const int ReleaseDelayMilliseconds = 150;
        public const int OpenSettleMilliseconds = 350;
        public const int PollMilliseconds = 100;
        public const int MaximumOpenAttempts = 3;
        public const int TotalOpenDeadlineMilliseconds = 1800;
        public const float MinimumOpeningMagnitude = 0.02f;

        public static DoorDetachAction Evaluate(float angle, int elapsedSinceFirstOpen, int elapsedSinceLastOpen, int openAttempts)
        {
            // Cancels when the timers are inconsistent, when attempts fall outside 1 to 3, or once
            // 1800 ms have passed since the first open.
            if (elapsedSinceFirstOpen < 0 || elapsedSinceLastOpen < 0 || elapsedSinceLastOpen > elapsedSinceFirstOpen ||
                openAttempts < 1 || openAttempts > MaximumOpenAttempts ||
                elapsedSinceFirstOpen >= TotalOpenDeadlineMilliseconds)
                return DoorDetachAction.Cancel;
            if (elapsedSinceLastOpen < OpenSettleMilliseconds)
                return DoorDetachAction.Wait;
            // A NaN or infinite angle never counts as open, so it falls through to reopen or wait.
            if (!float.IsNaN(angle) && !float.IsInfinity(angle) &&
                Math.Abs(angle) > MinimumOpeningMagnitude)
                return DoorDetachAction.Break;
            // Reopens only if another 350 ms settle period fits before the deadline. For example,
            // with the first open 1500 ms ago, 1850 is not below 1800, so the result is wait until
            // cancel.
            if (openAttempts < MaximumOpenAttempts &&
                elapsedSinceFirstOpen + OpenSettleMilliseconds < TotalOpenDeadlineMilliseconds)
                return DoorDetachAction.Reopen;
            return DoorDetachAction.Wait;
        }
    }
}
