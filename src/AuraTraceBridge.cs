/*
 * Runs an optional native diagnostic that observes draw commands for the currently selected mesh
 * and does no rendering itself. Each Update lazily loads and starts the DLL once, publishes the
 * caller's selection tagged with an epoch whenever it changes, and every 500 ms pulls a stats
 * block, checks its ABI and logs changes. Disabling, any exception, or a status other than 2 all
 * go through Stop, which clears the published selection before stopping the native side. Shutdown
 * frees the stats buffer and blocks further updates.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LibertyHand {
    internal sealed class AuraTraceBridge {
        /// <summary>
        /// The buffer is larger than the 112-byte record the code expects, and the snapshot call is
        /// given the full capacity.
        /// </summary>
        private const int StatsCapacity = 256;
        private const uint ExpectedStatsSize = 112u;
        private IntPtr _module;
        private IntPtr _stats;
        private StartDelegate _start;
        private PublishDelegate _publish;
        private SnapshotDelegate _snapshot;
        private StopDelegate _stop;
        private bool _attempted;
        private bool _running;
        private bool _closed;
        /// <summary>
        /// Set once the native start has been called, so Stop only calls into the DLL when a
        /// started session needs ending.
        /// </summary>
        private bool _nativeTouched;
        private bool _selectionPublished;
        private uint _lastStatus = uint.MaxValue;
        private uint _lastError = uint.MaxValue;
        private int _lastPoll;
        private int _lastDetail;
        private uint _owner;
        private uint _handle;
        private uint _kind;
        /// <summary>
        /// Selection counter sent with each publish. It is bumped on every selection change and on
        /// Stop.
        /// </summary>
        private ulong _epoch;

        internal bool IsRunning { get { return _running; } }

        internal void Update(bool enabled, string scriptsFolder, uint owner,
            uint handle, uint kind, Action<string> log) {
            if (_closed) return;
            // Disabling stops the bridge and clears _attempted, so re-enabling tries to load and
            // start again.
            if (!enabled) {
                Stop(log);
                _attempted = false;
                return;
            }
            try {
                if (!_attempted) {
                    _attempted = true;
                    string path = Path.GetFullPath(Path.Combine(
                        scriptsFolder, "LibertyHandAuraTrace.dll"));
                    if (!File.Exists(path)) {
                        log("Aura diagnostic unavailable: optional native DLL is missing. Box remains active.");
                        return;
                    }
                    if (_module == IntPtr.Zero) {
                        _module = LoadLibraryExW(path, IntPtr.Zero, 0x00000800 | 0x00000100);
                        if (_module == IntPtr.Zero) {
                            throw new InvalidOperationException("Native diagnostic load failed: " + Marshal.GetLastWin32Error());
                        }
                    }
                    // Exports are bound only once, so a later retry reuses the delegates and the
                    // stats buffer.
                    if (_start == null || _publish == null || _snapshot == null || _stop == null) {
                        _start = Bind<StartDelegate>("LH_AuraTrace_Start");
                        _publish = Bind<PublishDelegate>("LH_AuraTrace_Publish");
                        _snapshot = Bind<SnapshotDelegate>("LH_AuraTrace_SnapshotStats");
                        _stop = Bind<StopDelegate>("LH_AuraTrace_Stop");
                        if (_stats == IntPtr.Zero) {
                            _stats = Marshal.AllocHGlobal(StatsCapacity);
                        }
                    }
                    _nativeTouched = true;
                    string logPath = Path.Combine(scriptsFolder, "LibertyHandAuraTrace.log");
                    int code = _start(logPath);
                    if (code != 1) {
                        log("Aura diagnostic declined activation (code " + code + "). No Aura rendering is enabled.");
                        // _nativeTouched is already true here, so this Stop publishes an empty
                        // selection and calls the native stop even though start declined.
                        Stop(log);
                        return;
                    }
                    _running = true;
                    _owner = _handle = _kind = 0;
                    _selectionPublished = false;
                    _lastStatus = _lastError = uint.MaxValue;
                    // Backdating the poll time by 500 ms makes the first Update after start take a
                    // snapshot at once.
                    _lastPoll = Environment.TickCount - 500;
                    log("Aura diagnostic active: selected-mesh command observation only; Box and physics unchanged.");
                }
                if (!_running) return;
                // A selection with a zero owner or handle, or a kind outside 1 to 3, is normalized
                // to all zeros, meaning nothing is selected.
                if (owner == 0u || handle == 0u || kind < 1u || kind > 3u) {
                    owner = handle = kind = 0u;
                }
                bool selectionChanged = _owner != owner || _handle != handle || _kind != kind;
                if (selectionChanged) {
                    _owner = owner; _handle = handle; _kind = kind;
                    // Epoch 0 is skipped on wraparound: after ulong.MaxValue the next value is 1,
                    // not 0.
                    _epoch++; if (_epoch == 0) { _epoch = 1; }
                }
                // Publish immediately after a same-frame retarget instead of
                // waiting 500 ms; otherwise stale selected-mesh state can
                // persist longer than the UI indicates.
                if (!_selectionPublished || selectionChanged) {
                    _publish(owner, handle, kind, _epoch);
                    _selectionPublished = true;
                }
                int now = Environment.TickCount;
                // Selection publishing above happens on every call; only the stats poll is
                // throttled.
                if (now - _lastPoll < 500) return;
                _lastPoll = now;
                if (_snapshot(_stats, StatsCapacity) != 1) {
                    throw new InvalidOperationException("Native diagnostic snapshot failed.");
                }
                uint size = ReadUInt(0), abi = ReadUInt(4), status = ReadUInt(8), error = ReadUInt(12);
                // The record must report size 112, ABI 1 and zero at offset 16, which the error
                // message treats as capabilities. Anything else throws and stops observation.
                if (size != ExpectedStatsSize || abi != 1u || ReadUInt(16) != 0u) {
                    throw new InvalidOperationException("Unexpected diagnostic ABI/capabilities; observation stopped.");
                }
                // Uses the same throttle as the renderer bridge: log on a change, or after 5000
                // ms.
                if (status != _lastStatus || error != _lastError || now - _lastDetail >= 5000) {
                    log("Aura diagnostic status=" + status + ", error=" + error + ", hooks=" + ReadUInt(20) + ", selectedTagged=" + ReadUInt(28) + ", selectedExecuted=" + ReadUInt(36) + ", tagRejected=" + ReadUInt(44) + ", selectionRejected=" + ReadUInt(48) + ", queueReclaims=" + ReadUInt(52) + ", queueWraps=" + ReadUInt(56) + ", busyDropped=" + ReadUInt(64) + "; command provider itself has no rendering capability.");
                    _lastStatus = status; _lastError = error; _lastDetail = now;
                }
                // Native failures are explicit and do not affect physics or
                // the selectable Box highlight. Keep this passive provider
                // stopped until the user explicitly re-enables it.
                if (status != 2u) {
                    // Only status 2 counts as observing. The stop leaves _attempted set, which
                    // keeps later Update calls returning at the _running check.
                    log("Aura diagnostic is no longer observing; stopping the bridge until an explicit re-enable.");
                    Stop(log);
                }
            } catch (Exception ex) {
                log("Aura diagnostic disabled: " + ex.Message);
                Stop(log);
            }
        }

        private uint ReadUInt(int offset) { return unchecked((uint)Marshal.ReadInt32(_stats, offset)); }

        private T Bind<T>(string name) where T : class {
            IntPtr address = GetProcAddress(_module, name);
            if (address == IntPtr.Zero) throw new InvalidOperationException("Missing diagnostic export: " + name);
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        /// <summary>
        /// Clears the managed running state first, so Update bails even if the native calls below
        /// throw. Teardown then publishes an empty selection with a fresh epoch, takes a final
        /// snapshot and stops, in that order; _nativeTouched is cleared only after the native stop
        /// returns.
        /// </summary>
        private void Stop(Action<string> log) {
            _running = false; _selectionPublished = false;
            if (!_nativeTouched || _stop == null) return;
            try {
                if (_publish != null) {
                    _publish(0, 0, 0, ++_epoch);
                }
                if (_snapshot != null && _stats != IntPtr.Zero) {
                    _snapshot(_stats, StatsCapacity);
                }
                _stop(); _nativeTouched = false;
                log("Aura diagnostic stopped. Box highlighting remains unchanged.");
            } catch (Exception ex) { log("Aura diagnostic stop error: " + ex.Message); }
        }

        /// <summary>
        /// Freeing _stats comes after Stop, because the final snapshot taken in Stop writes into
        /// it.
        /// </summary>
        internal void Shutdown(Action<string> log) {
            _closed = true;
            Stop(log);
            if (_stats != IntPtr.Zero) { Marshal.FreeHGlobal(_stats); _stats = IntPtr.Zero; }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int StartDelegate([MarshalAs(UnmanagedType.LPWStr)] string logPath);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PublishDelegate(uint owner, uint handle, uint kind, ulong epoch);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SnapshotDelegate(IntPtr output, uint outputBytes);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void StopDelegate();
    }
}
