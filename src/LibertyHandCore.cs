/*
 * Holds the hand's input, hold-physics and impulse helpers. These cover a two-press confirm for
 * menu rows, a low-level mouse hook that buffers wheel notches from a background thread, and
 * key-binding validation. They also include a force controller for held objects and corpse ragdoll
 * preparation before forces are applied. MouseWheelInput's hook thread fills a WheelStepBuffer,
 * which the caller drains with Read. PedImpulseRuntime pushes live peds directly but routes
 * corpses through NativeImpulsePolicy and a throttled ragdoll switch tracked per handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using GTA;
using GTA.Native;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace LibertyHand {
    /// <summary>
    /// Needs two separate presses on the same tab and row to confirm. The first press arms the row
    /// and the second returns true, while a press anywhere else re-arms or cancels.
    /// </summary>
    internal sealed class HandMenuPointerInput {
        int _armedTab = -1;
        int _armedRow = -1;
        bool _leftDown;
        public int ArmedTab { get { return _armedTab; } }
        public int ArmedRow { get { return _armedRow; } }
        public bool PressedThisTick { get; private set; }

        /// <summary>
        /// Takes the current button state, so a button already held when the menu opens is not seen
        /// as a new press.
        /// </summary>
        public void Reset(bool leftDown) {
            _leftDown = leftDown;
            PressedThisTick = false;
            CancelConfirmation();
        }
    
        public void CancelConfirmation() {
            _armedTab = -1;
            _armedRow = -1;
        }

        public bool Press(bool leftDown, int tab, int hitRow) {
            // Only the up-to-down edge counts, so holding the button confirms nothing.
            bool pressed = leftDown && !_leftDown;
            PressedThisTick = pressed;
            _leftDown = leftDown;
            if (!pressed) return false;
            // A press that hits no row clears any armed row.
            if (tab < 0 || hitRow < 0) {
                CancelConfirmation();
                return false;
            }
            // The armed row stays set after confirming, so a further press on it confirms again.
            if (_armedTab == tab && _armedRow == hitRow) return true;
            _armedTab = tab;
            _armedRow = hitRow;
            return false;
        }
    }

    /// <summary>
    /// Turns raw wheel deltas into whole notches of 120. Add may run on another thread, so _pending
    /// is updated atomically; _remainder is touched only by Read and Reset.
    /// </summary>
    internal sealed class WheelStepBuffer {
        long _pending;
        int _remainder;
        public void Add(int delta) {
            Interlocked.Add(ref _pending, delta);
        }
        public void Reset() {
            Interlocked.Exchange(ref _pending, 0);
            _remainder = 0;
        }
        public int Read() {
            // Example: pending 250 gives 2 notches and keeps 10; pending -130 gives -1 and keeps
            // -10, since C# division truncates toward zero.
            long total = Interlocked.Exchange(ref _pending, 0) + _remainder;
            _remainder = (int)(total % 120);
            long raw = total / 120;
            // At most 1024 notches are returned per read, and the excess is pushed back into
            // _pending for later reads.
            int clamped = (int)Math.Max(-1024, Math.Min(1024, raw));
            if (raw != clamped) Interlocked.Add(ref _pending, (raw - clamped) * 120);
            return clamped;
        }
    }

    /// <summary>
    /// Installs a low-level mouse hook on its own background thread. Such hooks are called on the
    /// installing thread, which must keep pumping messages for them to run.
    /// </summary>
    internal sealed class MouseWheelInput : IDisposable {
        const int WH_MOUSE_LL = 14, WM_QUIT = 18, WM_MOUSEWHEEL = 522, PM_NOREMOVE = 0;
        delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
        /// <summary>
        /// Mirrors the Win32 MSG layout for GetMessage and PeekMessage.
        /// </summary>
        struct Message { public IntPtr Window; public uint Id; public IntPtr WParam, LParam; public uint Time; public int X, Y; public uint Private; }

        [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, HookProc callback, IntPtr module, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll")] static extern int GetMessage(out Message message, IntPtr window, uint min, uint max);
        [DllImport("user32.dll")] static extern bool PeekMessage(out Message message, IntPtr window, uint min, uint max, uint remove);
        [DllImport("user32.dll")] static extern bool TranslateMessage(ref Message message);
        [DllImport("user32.dll")] static extern IntPtr DispatchMessage(ref Message message);
        [DllImport("user32.dll")] static extern bool PostThreadMessage(uint thread, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)] static extern IntPtr GetModuleHandle(string name);

        /// <summary>
        /// Keeps the hook delegate referenced for the object's lifetime, so it is not collected
        /// while native code still holds a pointer to it.
        /// </summary>
        readonly HookProc _callback;
        readonly WheelStepBuffer _buffer = new WheelStepBuffer();
        readonly Thread _thread;
        readonly uint _processId;
        volatile bool _available;
        volatile bool _stopping;
        uint _threadId;
        IntPtr _hook = IntPtr.Zero;
        bool _started;

        public MouseWheelInput() {
            _processId = GetCurrentProcessId();
            _callback = Observe;
            _thread = new Thread(Pump) { IsBackground = true, Name = "Liberty Hand wheel input" };
            // Shutdown is registered before the thread starts. If Start throws, the object is
            // marked stopping and the handlers are removed again, leaving Available false.
            AppDomain.CurrentDomain.DomainUnload += Shutdown;
            AppDomain.CurrentDomain.ProcessExit += Shutdown;
            try {
                _thread.Start();
                _started = true;
            } catch (Exception) {
                _stopping = true;
                AppDomain.CurrentDomain.DomainUnload -= Shutdown;
                AppDomain.CurrentDomain.ProcessExit -= Shutdown;
            }
        }

        public bool Available { get { return _available; } }
        public int Read() { return _buffer.Read(); }
        public void Reset() { _buffer.Reset(); }

        IntPtr Observe(int code, IntPtr message, IntPtr data) {
            try {
                // Only wheel messages are counted, and only while a window of this process is in
                // the foreground.
                if (code >= 0 && message.ToInt64() == WM_MOUSEWHEEL && !_stopping) {
                    uint process; GetWindowThreadProcessId(GetForegroundWindow(), out process);
                    if (process == _processId) {
                        // Offset 8 is mouseData in the low-level mouse hook structure, after the
                        // 8-byte point. Its high word is the signed wheel delta, usually ±120 per
                        // notch.
                        int value = Marshal.ReadInt32(data, 8) >> 16;
                        _buffer.Add((short)value);
                    }
                }
            } catch (Exception) { }
            // The event is always passed on, so the wheel still reaches the game and other hooks.
            return CallNextHookEx(IntPtr.Zero, code, message, data);
        }

        void Pump() {
            try {
                _threadId = GetCurrentThreadId();
                Message message;
                // Peeking without removing creates this thread's message queue, so a WM_QUIT
                // posted by Dispose can reach it.
                PeekMessage(out message, IntPtr.Zero, 0, 0, PM_NOREMOVE);
                if (_stopping) return;
                _hook = SetWindowsHookEx(WH_MOUSE_LL, _callback, GetModuleHandle(null), 0);
                // Available becomes true only once the hook is installed, and it is cleared again
                // when the pump ends.
                _available = _hook != IntPtr.Zero;
                if (!_available) return;
                // GetMessage returns 0 on WM_QUIT and -1 on error; either ends the loop.
                while (!_stopping && GetMessage(out message, IntPtr.Zero, 0, 0) > 0) {
                    TranslateMessage(ref message);
                    DispatchMessage(ref message);
                }
            } catch (ThreadAbortException) { } catch (Exception) {
            } finally {
                // The hook is removed on every exit path of the pump thread.
                _available = false;
                if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
            }
        }

        void Shutdown(object sender, EventArgs args) { Dispose(); }

        public void Dispose() {
            _stopping = true;
            _available = false;
            if (_threadId != 0) PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            // Waits briefly for the pump to exit, but never joins from the pump thread itself,
            // which would wait on itself.
            if (_started && !object.ReferenceEquals(Thread.CurrentThread, _thread)) _thread.Join(250);
            AppDomain.CurrentDomain.DomainUnload -= Shutdown;
            AppDomain.CurrentDomain.ProcessExit -= Shutdown;
        }
    }

    internal static class MenuBindingPolicy {
        /// <summary>
        /// Rejects None, Escape, mouse buttons, and any value that is not a single named Keys
        /// member, such as a key combined with modifier flags.
        /// </summary>
        public static bool IsUsable(Keys key) {
            switch (key) {
                case Keys.None:
                case Keys.Escape:
                case Keys.LButton:
                case Keys.RButton:
                case Keys.MButton:
                case Keys.XButton1:
                case Keys.XButton2:
                    return false;
            }
            return Enum.IsDefined(typeof(Keys), key);
        }

        /// <summary>
        /// Global bindings clash with every scope; other scopes clash only with the same scope.
        /// </summary>
        public static bool Overlaps(MenuBindingScope a, MenuBindingScope b) { return a == MenuBindingScope.Global || b == MenuBindingScope.Global || a == b; }
        /// <summary>
        /// A generic Shift, Control or Menu key matches its left and right variants, but a left key
        /// does not match its right twin.
        /// </summary>
        static bool SameKey(Keys a, Keys b) {
            if (a == b) return true;
            if (a == Keys.ShiftKey) return b == Keys.LShiftKey || b == Keys.RShiftKey;
            if (b == Keys.ShiftKey) return a == Keys.LShiftKey || a == Keys.RShiftKey;
            if (a == Keys.ControlKey) return b == Keys.LControlKey || b == Keys.RControlKey;
            if (b == Keys.ControlKey) return a == Keys.LControlKey || a == Keys.RControlKey;
            if (a == Keys.Menu) return b == Keys.LMenu || b == Keys.RMenu;
            if (b == Keys.Menu) return a == Keys.LMenu || a == Keys.RMenu;
            return false;
        }
        /// <summary>
        /// Returns the first clash found, with other set to the clashing field name or a
        /// reserved-use label. scopes needs an entry for every name in keys, because the indexer
        /// lookup throws otherwise.
        /// </summary>
        public static bool Conflicts(Keys key, MenuBindingScope scope, string field, IDictionary<string, Keys> keys, IDictionary<string, MenuBindingScope> scopes, out string other) {
            other = string.Empty;
            // WASD is left free for every scope except Hand.
            if (scope != MenuBindingScope.Hand && (key == Keys.W || key == Keys.A || key == Keys.S || key == Keys.D)) { other = "freecam movement"; return true; }
            if (scope == MenuBindingScope.Global && (key == Keys.Tab || key == Keys.Return || key == Keys.Up || key == Keys.Down || key == Keys.Left || key == Keys.Right)) { other = "menu navigation"; return true; }
            // The field being edited is skipped, so a binding never clashes with itself.
            foreach (KeyValuePair<string, Keys> pair in keys) if (pair.Key != field && SameKey(pair.Value, key) && Overlaps(scope, scopes[pair.Key])) { other = pair.Key; return true; }
            return false;
        }
    }

    /// <summary>
    /// Combines a spring and damper with an accumulated support term for dynamic bodies. _support
    /// is the remembered steady force that carries a held object's weight once the error settles.
    /// </summary>
    internal sealed class ObjectHoldController {
        Vector3 _support;
        public Vector3 Support { get { return _support; } }

        public void Reset() { _support = new Vector3(); }

        public Vector3 ComputeForce(Vector3 error, Vector3 velocity, float deltaTime,
            float springPerTick, float dampingPerTick, float maximumPerTick,
            float integralStrength, bool dynamicBody) {
            // Invalid or negative gains, a non-positive limit or frame scale drop the support term
            // and return zero force.
            float frameScale = PullForceController.FrameScale(deltaTime);
            if (!PhysicsMath.IsFinite(error) || !PhysicsMath.IsFinite(velocity) ||
                !PhysicsMath.IsFinite(springPerTick) || !PhysicsMath.IsFinite(dampingPerTick) ||
                !PhysicsMath.IsFinite(maximumPerTick) || !PhysicsMath.IsFinite(integralStrength) ||
                springPerTick < 0f || dampingPerTick < 0f || maximumPerTick <= 0f ||
                integralStrength < 0f || frameScale <= 0f) {
                Reset();
                return new Vector3();
            }
            float immediateMaximum = maximumPerTick * frameScale;
            // The spring and damper term is computed unlimited here; the limit is applied to the
            // final sum.
            Vector3 proportional = PullForceController.ComputeSpringForce(error, velocity, deltaTime,
                springPerTick, dampingPerTick, float.MaxValue);
            // Static bodies, or a zero integral strength, get only the clamped spring force, and
            // the support term is cleared.
            if (!dynamicBody || integralStrength <= 0f) {
                Reset();
                return PhysicsMath.ClampMagnitude(proportional, immediateMaximum);
            }

            // Capping the step at 0.05 s keeps one long frame from pumping the support term.
            float boundedDelta = Math.Min(deltaTime, 0.05f);
            float clampedDamping = PhysicsMath.Clamp(dampingPerTick, 0f, 0.95f);
            // Sum of (1-d)^k over the ticks in the frame, (1-(1-d)^n)/d. For d 0.5 and a
            // frameScale of 2 this gives 1 + 0.5 = 1.5, and with no damping it is frameScale
            // itself.
            float damping = clampedDamping <= 1e-6f ? frameScale :
                (float)((1d - Math.Pow(1d - clampedDamping, frameScale)) / clampedDamping);
            Vector3 increase = error * (springPerTick * integralStrength * boundedDelta);
            // The support term is held within maximumPerTick before it joins the force.
            Vector3 candidate = PhysicsMath.ClampMagnitude(_support + increase, maximumPerTick);
            Vector3 direct = proportional + candidate * damping;
            // The support term is updated only if the result fits under the limit, or if the step
            // does not push further along the saturated force. While clamped it can shrink but not
            // grow.
            if (direct.Length() <= immediateMaximum || PhysicsMath.Dot(increase, direct) <= 0f) {
                _support = candidate;
            }
            Vector3 total = proportional + _support * damping;
            // A non-finite total yields zero force but keeps the stored support term.
            return !PhysicsMath.IsFinite(total) ? new Vector3() :
                PhysicsMath.ClampMagnitude(total, immediateMaximum);
        }
    }

    internal static class NativeImpulsePolicy {
        public static bool TryBuild(NativeImpulseKind kind, int handle, Vector3 force,
            Vector3 worldOffset, out NativeImpulseCommand command) {
            command = new NativeImpulseCommand();
            // Only corpse and object kinds qualify, and only with a nonzero handle, finite vectors
            // and a force longer than 1e-4.
            if ((kind != NativeImpulseKind.Corpse && kind != NativeImpulseKind.Object) ||
                handle == 0 || !PhysicsMath.IsFinite(force) ||
                !PhysicsMath.IsFinite(worldOffset) || PhysicsMath.Dot(force, force) <= 1e-8f) {
                return false;
            }
            command.Native = kind == NativeImpulseKind.Corpse ? "APPLY_FORCE_TO_PED" :
                "APPLY_FORCE_TO_OBJECT";
            command.Handle = handle;
            command.ForceType = 1;
            command.Force = force;
            // Corpses always get a zero offset; only objects use the given world offset.
            command.Offset = kind == NativeImpulseKind.Object ? worldOffset : new Vector3();
            command.Bone = 0;
            command.RelativeForce = false;
            command.RelativeOffset = false;
            // Force and offset are sent as non-relative, and the force is scaled by the body's
            // mass.
            command.ScaleByMass = true;
            return true;
        }
    }

    /// <summary>
    /// Pushes peds: living ones directly, and corpses through a native force call after switching
    /// them to ragdoll. Per-handle state throttles the ragdoll switch and schedules a few motion
    /// reports after each switch.
    /// </summary>
    internal sealed class PedImpulseRuntime {
        /// <summary>
        /// RetryMs is the minimum gap between ragdoll attempts, RefreshMs is how long a confirmed
        /// ragdoll goes without a refresh, and ExpireMs is how long an unused entry is kept.
        /// </summary>
        const int RetryMs = 1000;
        const int RefreshMs = 55000;
        const int ExpireMs = 120000;
        const int MaximumTrackedCorpses = 128;

        sealed class CorpseState {
            public Ped Ped;
            public int ModelHash;
            public int LastUse;
            public int LastAttempt;
            public bool Attempted;
            public bool Prepared;
            public int Attempts;
            public int ImpulseFailures;
            public Vector3 SampleOrigin;
            public int NextSample;
            public int SamplesRemaining;
        }

        readonly Action<string> _report;
        readonly Dictionary<int, CorpseState> _corpses = new Dictionary<int, CorpseState>();
        /// <summary>
        /// Reused scratch list, so Prune does not remove entries while enumerating the dictionary.
        /// </summary>
        readonly List<int> _expired = new List<int>();

        public PedImpulseRuntime(Action<string> report) { _report = report; }

        public void Clear() {
            _corpses.Clear();
            _expired.Clear();
        }

        public void Prepare(Ped ped, int now) {
            if (ped == null || !ped.Exists()) return;
            // A ped found alive drops any corpse entry, so a later death starts fresh.
            if (ped.isAlive) {
                _corpses.Remove(ped.Handle);
                return;
            }
            PrepareCorpse(ped, now);
        }

        public void Apply(Ped ped, Vector3 force, Vector3 legacyOffset, int now) {
            if (ped == null || !ped.Exists()) return;
            int handle = ped.Handle;
            if (ped.isAlive) {
                _corpses.Remove(handle);
                ped.ApplyForce(force, legacyOffset);
                return;
            }
            NativeImpulseCommand command;
            // The native call runs only if the command builds and the corpse is prepared, which
            // may mean a ragdoll switch happens first.
            if (!NativeImpulsePolicy.TryBuild(NativeImpulseKind.Corpse, handle, force,
                new Vector3(), out command) || !PrepareCorpse(ped, now)) return;
            try {
                Function.Call(command.Native,
                    new Parameter(command.Handle), new Parameter(command.ForceType),
                    new Parameter(command.Force.X), new Parameter(command.Force.Y), new Parameter(command.Force.Z),
                    new Parameter(command.Offset.X), new Parameter(command.Offset.Y), new Parameter(command.Offset.Z),
                    new Parameter(command.Bone), new Parameter(command.RelativeForce),
                    new Parameter(command.RelativeOffset), new Parameter(command.ScaleByMass));
            } catch (Exception exception) {
                CorpseState state;
                if (!_corpses.TryGetValue(handle, out state)) return;
                // Marking the corpse unprepared with a fresh attempt time pauses impulses for
                // RetryMs, after which PrepareCorpse switches it to ragdoll again. Only the first
                // three failures are reported.
                state.Prepared = false;
                state.LastAttempt = now;
                if (++state.ImpulseFailures <= 3) Report("Corpse impulse failed handle=" + handle + ": " + exception.GetType().Name + ".");
            }
        }

        bool PrepareCorpse(Ped ped, int now) {
            int handle = ped.Handle;
            if (handle == 0) return false;
            int model = ped.Model.Hash;
            CorpseState state;
            // A handle seen with a different model counts as a new corpse and gets fresh state.
            bool retargeted = !_corpses.TryGetValue(handle, out state) || state.ModelHash != model;
            if (retargeted) {
                Prune(now);
                // Expired entries are dropped first, and if the table is still full the least
                // recently used one is evicted.
                if (_corpses.Count >= MaximumTrackedCorpses) EvictOldest(now);
                state = new CorpseState { Ped = ped, ModelHash = model, LastUse = now };
                _corpses[handle] = state;
            }
            // True when an existing entry went unused for at least RetryMs.
            bool resumedAfterIdle = !retargeted && Elapsed(now, state.LastUse) >= RetryMs;
            state.Ped = ped;
            state.LastUse = now;
            bool observedRagdoll = ped.isRagdoll;
            // The cached result is reused while under RetryMs since the last attempt. It is also
            // reused if the corpse is prepared, seen ragdolled, still in use, and under RefreshMs
            // since the last attempt. Otherwise the ragdoll switch runs again.
            if (state.Attempted && (Elapsed(now, state.LastAttempt) < RetryMs ||
                (state.Prepared && observedRagdoll && !resumedAfterIdle &&
                Elapsed(now, state.LastAttempt) < RefreshMs))) {
                return state.Prepared;
            }

            state.Attempted = true;
            state.LastAttempt = now;
            ++state.Attempts;
            // Prepared stays false if the native call throws.
            state.Prepared = false;
            try {
                Function.Call("UNLOCK_RAGDOLL", new Parameter(handle), new Parameter(true));
                state.Prepared = Function.Call<bool>("SWITCH_PED_TO_RAGDOLL",
                    new Parameter(handle), new Parameter(10000), new Parameter(60000),
                    new Parameter(1), new Parameter(true), new Parameter(true), new Parameter(false));
                // Only the first three attempts, or one after an idle gap, are reported, which
                // keeps the log short.
                if (state.Attempts <= 3 || resumedAfterIdle) {
                    Report("Corpse physics prepare handle=" + handle + " model=" + model +
                        " wasRagdoll=" + observedRagdoll + " mode=1 accepted=" + state.Prepared + ".");
                }
                // A successful switch on a new or resumed corpse starts three motion samples, the
                // first 250 ms later.
                if (state.Prepared && (retargeted || resumedAfterIdle ||
                    state.SamplesRemaining == 0)) {
                    state.SampleOrigin = ped.Position;
                    state.NextSample = now + 250;
                    state.SamplesRemaining = 3;
                }
            } catch (Exception exception) {
                if (state.Attempts <= 3 || resumedAfterIdle) {
                    Report("Corpse physics preparation failed handle=" + handle + ": " + exception.GetType().Name + ".");
                }
            }
            return state.Prepared;
        }

        public void UpdateDiagnostics(int now) {
            foreach (KeyValuePair<int, CorpseState> pair in _corpses) {
                CorpseState state = pair.Value;
                // The subtraction test stays correct when the millisecond counter wraps.
                if (state.SamplesRemaining == 0 || now - state.NextSample < 0) continue;
                --state.SamplesRemaining;
                state.NextSample = now + 500;
                try {
                    // Sampling stops for a corpse that is gone, alive again, or reused by another
                    // model, or whose read throws.
                    if (!state.Ped.Exists() || state.Ped.isAlive || state.Ped.Model.Hash != state.ModelHash) {
                        state.SamplesRemaining = 0;
                        continue;
                    }
                    // Travel is measured from the position at the last ragdoll switch.
                    Report("Corpse physics motion handle=" + pair.Key + " ragdoll=" + state.Ped.isRagdoll +
                        " travel=" + (state.Ped.Position - state.SampleOrigin).Length().ToString("0.000", CultureInfo.InvariantCulture) +
                        " speed=" + state.Ped.Velocity.Length().ToString("0.000", CultureInfo.InvariantCulture) + ".");
                } catch {
                    state.SamplesRemaining = 0;
                }
            }
        }

        /// <summary>
        /// A negative difference is read as int.MaxValue, so that entry counts as long overdue. For
        /// example, now 100 and then 200 give int.MaxValue.
        /// </summary>
        static int Elapsed(int now, int then) {
            int value = now - then;
            return value >= 0 ? value : int.MaxValue;
        }

        void Prune(int now) {
            _expired.Clear();
            foreach (KeyValuePair<int, CorpseState> pair in _corpses)
                if (Elapsed(now, pair.Value.LastUse) >= ExpireMs) _expired.Add(pair.Key);
            for (int i = 0; i < _expired.Count; i++) _corpses.Remove(_expired[i]);
            _expired.Clear();
        }

        void EvictOldest(int now) {
            int oldest = 0;
            // Starting below zero lets any entry be chosen; on a tie the first one enumerated is
            // kept.
            int age = -1;
            foreach (KeyValuePair<int, CorpseState> pair in _corpses) {
                int current = Elapsed(now, pair.Value.LastUse);
                if (current > age) { oldest = pair.Key; age = current; }
            }
            _corpses.Remove(oldest);
        }

        /// <summary>
        /// A missing or throwing report callback never disturbs the physics path.
        /// </summary>
        void Report(string text) { if (_report != null) try { _report(text); } catch { } }
    }

    internal static class ObjectGripGeometry {
        /// <summary>
        /// worldX, worldY and worldZ are world positions one unit along each local axis from
        /// origin. Example: with an identity frame at the world origin, the point (1,2,3) maps to
        /// (1,2,3).
        /// </summary>
        public static bool TryGetLocalPoint(Vector3 worldPoint, Vector3 origin,
            Vector3 worldX, Vector3 worldY, Vector3 worldZ, out Vector3 localPoint) {
            localPoint = new Vector3();
            if (!PhysicsMath.IsFinite(worldPoint) || !PhysicsMath.IsFinite(origin) ||
                !PhysicsMath.IsFinite(worldX) || !PhysicsMath.IsFinite(worldY) || !PhysicsMath.IsFinite(worldZ)) return false;

            Vector3 axisX = worldX - origin;
            Vector3 axisY = worldY - origin;
            Vector3 axisZ = worldZ - origin;
            float squaredX = PhysicsMath.Dot(axisX, axisX);
            float squaredY = PhysicsMath.Dot(axisY, axisY);
            float squaredZ = PhysicsMath.Dot(axisZ, axisZ);
            // Each axis must have a length between 0.9 and 1.1, and each pair must be nearly
            // perpendicular, or no local point is produced.
            if (squaredX < 0.81f || squaredX > 1.21f || squaredY < 0.81f ||
                squaredY > 1.21f || squaredZ < 0.81f || squaredZ > 1.21f ||
                Math.Abs(PhysicsMath.Dot(axisX, axisY)) > 0.05f ||
                Math.Abs(PhysicsMath.Dot(axisX, axisZ)) > 0.05f ||
                Math.Abs(PhysicsMath.Dot(axisY, axisZ)) > 0.05f) return false;

            Vector3 relative = worldPoint - origin;
            // Dividing by the squared length turns each projection into a coordinate along a
            // slightly scaled axis.
            localPoint = new Vector3(PhysicsMath.Dot(relative, axisX) / squaredX,
                PhysicsMath.Dot(relative, axisY) / squaredY,
                PhysicsMath.Dot(relative, axisZ) / squaredZ);
            return PhysicsMath.IsFinite(localPoint);
        }

        /// <summary>
        /// Returns where to apply the force relative to the body, or zero, meaning the body's
        /// origin, when disabled or given invalid input.
        /// </summary>
        public static Vector3 ApplicationOffset(Vector3 lever, Vector3 force,
            bool enabled, float strength, float maximumMoment) {
            if (!enabled || !PhysicsMath.IsFinite(lever) || !PhysicsMath.IsFinite(force) ||
                !PhysicsMath.IsFinite(strength) || !PhysicsMath.IsFinite(maximumMoment) ||
                strength <= 0f || maximumMoment <= 0f) return new Vector3();
            // Strength above 1 is treated as 1, so the offset never exceeds the lever.
            Vector3 offset = lever * PhysicsMath.Clamp(strength, 0f, 1f);
            float moment = PhysicsMath.Cross(offset, force).Length();
            // Example: a 0.5 lever at right angles to a force of 10 gives moment 5. With a maximum
            // of 2 the offset is scaled by 0.4 to length 0.2.
            if (moment > maximumMoment) offset = offset * (maximumMoment / moment);
            return PhysicsMath.IsFinite(offset) ? offset : new Vector3();
        }
    }

    internal static class PedTargetPolicy {
        /// <summary>
        /// All five conditions must hold, so any mission running blocks the exception.
        /// </summary>
        public static bool AllowsAmbientScenarioException(bool enabled, bool missionActive,
            bool isPlayer, bool usesScenario, bool isMissionPed) {
            return enabled && !missionActive && !isPlayer && usesScenario && isMissionPed;
        }
    }
}
