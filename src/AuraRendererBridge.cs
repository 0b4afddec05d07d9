/*
 * Drives an optional native aura renderer loaded from a DLL in the given folder, and falls back to
 * Box highlighting whenever that DLL is absent, declines to start or faults. Update is called
 * repeatedly. The first enabled call loads the module, binds its exports and starts it, and every
 * later call sends colour and size settings, reads a status block into unmanaged memory and logs
 * changes. Fields read from that block drive IsOperational and HasRecentCoverage, which tell
 * callers whether aura drawing actually happened. Shutdown ends everything, and Update does
 * nothing after it.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace LibertyHand {
    internal sealed class AuraRendererBridge {
        /// <summary>
        /// _stats is one unmanaged block of 192 bytes: the 128-byte snapshot at offset 0, followed
        /// by the 64-byte diagnostics record at offset 128.
        /// </summary>
        private IntPtr _module, _stats; private StartDelegate _start;
        private ConfigureDelegate _configure; private SnapshotDelegate _snapshot;
        private SnapshotDelegate _diagnostics; private StopDelegate _stop;
        private bool _attempted, _running, _closed; private uint _handle,_kind;
        /// <summary>
        /// Starting both at uint.MaxValue forces the first snapshot to be logged and keeps
        /// IsOperational false until a real status arrives.
        /// </summary>
        private uint _lastStatus=uint.MaxValue,_lastError=uint.MaxValue;
        private ulong _lastComposite;
        private int _lastDetail;

        /// <summary>
        /// Status values 1 through 3 count as working, and 3 is the only value HasRecentCoverage
        /// accepts.
        /// </summary>
        internal bool IsOperational { get {
            return _running && _lastStatus>=1u && _lastStatus<=3u;
        } }

        internal void Update(bool requested,bool providerReady,string folder,bool held,
                LibertyHandConfig settings,Action<string> log){
            if(_closed)return;
            // Turning the feature off, or losing the provider, stops the native side and clears
            // _attempted, so the next enabled call runs the whole load-and-start sequence again.
            if(!requested || !providerReady){ if(_running && _stop!=null)_stop(); _running=false; _lastComposite=0; _attempted=false; return; }
            try{
                // _attempted is set before any work, so a missing DLL, a declined start or an
                // exception is not retried on every call; only a disable then enable cycle retries
                // it.
                if(!_attempted){ _attempted=true; string p=Path.GetFullPath(Path.Combine(folder,"LibertyHandAura.dll"));
                    if(!File.Exists(p)){ log("Aura renderer missing; using Box highlighting."); return; }
                    // The flags 0x800 and 0x100 are LOAD_LIBRARY_SEARCH_SYSTEM32 and
                    // LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR, which limit dependency search to System32
                    // and the DLL's own folder. The module handle is kept across retries.
                    if(_module==IntPtr.Zero){_module=LoadLibraryExW(p,IntPtr.Zero,0x800|0x100); if(_module==IntPtr.Zero)throw new InvalidOperationException("Load error "+Marshal.GetLastWin32Error());}
                    // Diagnostics is the only optional export: if it is missing, _diagnostics
                    // stays null, while any other missing export throws from Bind and disables the
                    // renderer.
                    _start=Bind<StartDelegate>("LH_Aura_Start"); _configure=Bind<ConfigureDelegate>("LH_Aura_Configure"); _snapshot=Bind<SnapshotDelegate>("LH_Aura_Snapshot"); IntPtr diagnostics=GetProcAddress(_module,"LH_Aura_Diagnostics"); _diagnostics=diagnostics==IntPtr.Zero?null:Marshal.GetDelegateForFunctionPointer(diagnostics,typeof(SnapshotDelegate)) as SnapshotDelegate; _stop=Bind<StopDelegate>("LH_Aura_Stop");
                    // Start must return exactly 1; any other code leaves _running false, so later
                    // calls return early.
                    if(_stats==IntPtr.Zero)_stats=Marshal.AllocHGlobal(192); int code=_start(); if(code!=1){ log("Aura renderer declined activation ("+code+"); using Box."); return; }
                    _running=true; _lastStatus=_lastError=uint.MaxValue; log("Optional Aura renderer hooked. Awaiting a selected mesh frame; Box is used only if the renderer is unavailable.");
                }
                // Size 44 is eleven 4-byte fields under Pack=4. The held flag picks a different
                // RGB colour for the held state.
                if(!_running)return; NativeConfig c=new NativeConfig{Size=44,Version=1,Enabled=1,ThroughWalls=(uint)(settings.AuraThroughWalls?1:0),
                    Red=held?1f:0.50196078f,Green=held?0.78431374f:0.87843137f,Blue=held?0.36078431f:1f,
                    OutlineOpacity=settings.AuraOutlineOpacity,GlowOpacity=settings.AuraGlowOpacity,
                    OutlinePixels=settings.AuraOutlinePixels,GlowRadiusPixels=settings.AuraGlowRadiusPixels};
                if(_configure(ref c,c.Size)!=1 || _snapshot(_stats,128)!=1)throw new InvalidOperationException("Renderer bridge rejected config/snapshot.");
                // Offsets 0 and 4 of the snapshot must echo its size of 128 and ABI version 1
                // before any other field is trusted.
                if(Read(0)!=128||Read(4)!=1)throw new InvalidOperationException("Unexpected renderer ABI.");
                uint status=Read(8),error=Read(12); _handle=Read(40); _kind=Read(44);
                // The 64-bit value at offset 112 is the last composite time, which
                // HasRecentCoverage compares with GetTickCount64.
                _lastComposite=unchecked((ulong)Marshal.ReadInt64(_stats,112));
                int now=Environment.TickCount;
                // Logs only when status or error changes, or otherwise at most every 5000 ms, so
                // the log is not written on every call.
                if(status!=_lastStatus||error!=_lastError||now-_lastDetail>=5000){
                    log("Aura renderer status="+status+", error="+error+", endScenes="+Read(64)+", continuityDrops="+Read(88)+", selectedDraws="+Read(68)+", captured="+Read(72)+", rejected="+Read(76)+", freshFrames="+Read(80)+", skipped="+Read(92)+", rejectReason="+Read(48)+", captureHr="+Read(52).ToString("X8")+", compositeHr="+Read(56).ToString("X8")+".");
                    if(_diagnostics!=null){
                        IntPtr diag=IntPtr.Add(_stats,128);
                        // The diagnostics record is used only if the call returns 1 and the record
                        // carries size 64 and version 1. Offsets such as Read(136) are diag offset
                        // 8 within the shared block.
                        if(_diagnostics(diag,64)==1 && Marshal.ReadInt32(diag,0)==64 && Marshal.ReadInt32(diag,4)==1){
                            log("Aura frame misses: selectedFrames="+Read(136)+", fresh="+Read(140)+", noDraw="+Read(144)+", provider="+Read(148)+", selectionChanged="+Read(152)+", captureFault="+Read(156)+", destination="+Read(160)+", resolve="+Read(164)+", composite="+Read(168)+", drawQueryMisses="+Read(172)+", inactivePhase="+Read(176)+", inactiveCommand="+Read(180)+", lastFrameDraws="+Read(184)+", lastMissReason="+Read(188)+".");
                        }
                    }
                    _lastStatus=status;_lastError=error;_lastDetail=now;
                }
            }catch(Exception ex){log("Aura renderer disabled: "+ex.Message+"; using Box.");if(_stop!=null)_stop();_running=false;_lastComposite=0;}
        }
        /// <summary>
        /// Returns true only when status is 3 with no error, the renderer's handle and kind match
        /// the ones asked about, and the last composite is under 250 ms old. For example, composite
        /// 10,100 and now 10,300 give 200, so the result is true; now 10,400 gives 300, so it is
        /// false. A composite time later than now returns false instead of wrapping.
        /// </summary>
        internal bool HasRecentCoverage(uint handle,uint kind){
            if(!_running || _lastStatus!=3 || _lastError!=0 || _lastComposite==0 || handle!=_handle || kind!=_kind)return false;
            ulong now=GetTickCount64(); return now>=_lastComposite && (now-_lastComposite)<250;
        }
        private uint Read(int offset){return unchecked((uint)Marshal.ReadInt32(_stats,offset));}
        private T Bind<T>(string name)where T:class{IntPtr a=GetProcAddress(_module,name); if(a==IntPtr.Zero)throw new InvalidOperationException("Missing export "+name);return Marshal.GetDelegateForFunctionPointer(a,typeof(T))as T;}
        /// <summary>
        /// Sets _closed first so a later Update cannot restart anything, then stops native work
        /// before freeing the block that the native side writes into.
        /// </summary>
        internal void Shutdown(){_closed=true;if(_stop!=null)_stop();_running=false;if(_stats!=IntPtr.Zero){Marshal.FreeHGlobal(_stats);_stats=IntPtr.Zero;}}
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern IntPtr LoadLibraryExW(string p,IntPtr f,uint fl);
        [DllImport("kernel32.dll",CharSet=CharSet.Ansi,ExactSpelling=true)] private static extern IntPtr GetProcAddress(IntPtr m,string n);
        [DllImport("kernel32.dll")]private static extern ulong GetTickCount64();
        [StructLayout(LayoutKind.Sequential,Pack=4)] private struct NativeConfig{public uint Size,Version,Enabled,ThroughWalls;public float Red,Green,Blue,OutlineOpacity,GlowOpacity,OutlinePixels,GlowRadiusPixels;}
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int StartDelegate();[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ConfigureDelegate(ref NativeConfig config,uint bytes);[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SnapshotDelegate(IntPtr output,uint bytes);[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void StopDelegate();
    }
}
