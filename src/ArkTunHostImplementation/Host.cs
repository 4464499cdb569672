using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ArkTunHostImplementation
{
    internal sealed class Host
    {
        /// <summary>
        /// Full paths with any trailing backslash removed, so that PathFor joins and RuntimeRead's
        /// parent-directory comparison match exactly. workDir holds every marker, command and reply
        /// file, codeDir holds the native library, and stateDir, which lies under codeDir, holds
        /// the conflict journal, the core data and the cache.
        /// </summary>
        readonly string workDir;
        readonly string codeDir;
        readonly string stateDir;
        /// <summary>
        /// The limits are 16 MiB of JSON and nesting depth 100, the same as SafeConfiguration's own
        /// serializer. This instance reads and writes the conflict journal, the startup and warmup
        /// reports and the switch-node file.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 100 };
        /// <summary>
        /// Restarted whenever a command is taken. Run polls every 25 ms during the first second
        /// after a command and every 200 ms after that.
        /// </summary>
        readonly Stopwatch activity = Stopwatch.StartNew();
        /// <summary>
        /// Rate-limits the owner-process check in Run to once every 200 ms.
        /// </summary>
        readonly Stopwatch ownerProbe = Stopwatch.StartNew();
        /// <summary>
        /// Guards the startup report fields and the writing of host.status. The read-only timeout
        /// path in CommandDeadline.Expired also takes it, so a timeout reply never interleaves with
        /// a normal reply.
        /// </summary>
        readonly object statusLock = new object();
        /// <summary>
        /// Guards diagnosticQueue, diagnosticRecent and diagnosticDropped, which Diagnostic, the
        /// writer thread and DiagnosticSnapshot all share.
        /// </summary>
        readonly object diagnosticGate = new object();
        /// <summary>
        /// Serializes all core mutation, conflict rollback and stop. The sideband reply and the
        /// installation idle probe only try to enter it, so they report busy instead of waiting
        /// behind a long start.
        /// </summary>
        readonly object installationStateGate = new object();
        /// <summary>
        /// Guards the installationPipe reference shared by the listener thread and
        /// StopInstallationListener.
        /// </summary>
        readonly object installationPipeGate = new object();
        /// <summary>
        /// Unmanaged UTF-8 buffers handed to the native configuration and startup profile.
        /// StopCoreLocked frees them only after the native stop call.
        /// </summary>
        readonly List<IntPtr> configurationPointers = new List<IntPtr>();
        /// <summary>
        /// Id of the command now being handled. It is empty when the command came without a REQUEST
        /// envelope, and then replies are written without the REPLY|id| prefix.
        /// </summary>
        string request = "";
        /// <summary>
        /// Detail that StartCore reports when InitializeValidatedLibrary returns false. It is set
        /// to DLL_NOT_FOUND, DLL_LOAD_FAILED or INIT_FAILED along the way.
        /// </summary>
        string loadError = "LOAD_FAILED";
        /// <summary>
        /// The last core-state summary logged. DiagnosticCoreState skips a summary identical to it.
        /// </summary>
        string lastCoreStateDiagnostic = "";
        readonly int protocol;
        /// <summary>
        /// diagnosticQueue holds lines waiting for the writer thread and is capped at 128.
        /// diagnosticRecent keeps the last 16 lines whether or not they were queued, for the
        /// startup report.
        /// </summary>
        readonly Queue<string> diagnosticQueue = new Queue<string>();
        readonly Queue<string> diagnosticRecent = new Queue<string>();
        /// <summary>
        /// Optional callback, null when not supplied. EnsureSystemStackFirewall calls it at most
        /// once per start.
        /// </summary>
        readonly Action ensureSystemStackFirewall;
        readonly object kernelStderrGate = new object();
        /// <summary>
        /// Partial line of native stderr text, capped at 8192 characters. It is guarded by
        /// kernelStderrGate together with the truncated and dirty flags.
        /// </summary>
        readonly StringBuilder kernelStderrLine = new StringBuilder();
        /// <summary>
        /// Only one conflict lease can be open at a time. The completed* fields remember how the
        /// last lease ended, so a repeated COMMIT or ROLLBACK with the same token gets a consistent
        /// answer after the lease is gone.
        /// </summary>
        PendingConflictDisable pendingConflictDisable;
        Guid completedConflictToken;
        string completedConflictOutcome;
        ConflictRollbackReport completedConflictRollback;

        /// <summary>
        /// A lease older than 120000 ms, which is two minutes, is rolled back by Run's loop, by
        /// COMMIT_CONFLICT_TUN and by START_WITH_CONFLICT instead of being honoured.
        /// </summary>
        const int ConflictDisableLeaseMs = 120000;
        /// <summary>
        /// Protocol thresholds. From 41 up, Run starts the core-state sideband listener. From 47
        /// up, the sideband also accepts CORE_STATE_ADAPTER, and StartCore confirms the adapter
        /// even for commands with no request id.
        /// </summary>
        const int CoreStateSidebandProtocol = 41;
        const int ProtectionAdapterIdentityProtocol = 47;
        const string CoreStateCommandFile = "host.core-state.command";
        const string CoreStateStatusFile = "host.core-state.status";

        /// <summary>
        /// Adapters disabled under one token. StartAttempted is set by START_WITH_CONFLICT so that
        /// rollback knows it may first have to stop a core, and Age starts at construction and
        /// measures the lease.
        /// </summary>
        sealed class PendingConflictDisable
        {
            public readonly Guid Token;
            public readonly List<ArkTunNativeAdapters.DisabledAdapter> Adapters;
            public bool StartAttempted;
            public readonly Stopwatch Age = Stopwatch.StartNew();
            public PendingConflictDisable(Guid token, List<ArkTunNativeAdapters.DisabledAdapter> adapters) {
                Token = token; Adapters = adapters;
            }
        }

        /// <summary>
        /// Per-adapter rollback details, filled by ArkTunNativeAdapters.RestoreDisabled, plus the
        /// outcome and timing. Duration runs from construction until Complete.
        /// </summary>
        sealed class ConflictRollbackReport
        {
            public string Outcome;
            public long ObservedAtUnixMs;
            public readonly List<ArkTunNativeAdapters.RollbackAdapterState> Adapters =
                new List<ArkTunNativeAdapters.RollbackAdapterState>();
            public readonly Stopwatch Duration = Stopwatch.StartNew();
            public ConflictRollbackReport(List<ArkTunNativeAdapters.DisabledAdapter> adapters) {
                foreach (ArkTunNativeAdapters.DisabledAdapter adapter in adapters) {
                    Adapters.Add(new ArkTunNativeAdapters.RollbackAdapterState(adapter));
                }
            }
            public void Complete(string outcome) {
                Duration.Stop();
                Outcome = outcome;
                // Converts .NET ticks to Unix milliseconds by subtracting the tick count at
                // 1970-01-01 and dividing by 10000 ticks per millisecond. For example, a value of
                // 621355968000000000 plus 10000 ticks gives 1.
                ObservedAtUnixMs = (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000L;
            }
        }

        /// <summary>
        /// The journal sits in stateDir, beside the core data, not in the work directory with the
        /// command files.
        /// </summary>
        string ConflictJournalPath {
            get { return Path.Combine(stateDir, "conflict-recovery.json"); }
        }

        /// <summary>
        /// Marks a failure to write a reply file. Every handler rethrows it instead of trying to
        /// publish a second reply for the same request, and Run only logs it.
        /// </summary>
        sealed class StatusPublicationException : Exception
        {
            public StatusPublicationException(Exception cause) : base("TUN_STATUS_PUBLICATION_FAILED", cause) { }
        }

        /// <summary>
        /// Mirrors the native security-attributes layout passed to CreateNamedPipe. Length must be
        /// the marshalled size of the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PipeSecurityAttributes
        {
            public int Length;
            public IntPtr Descriptor;
            [MarshalAs(UnmanagedType.Bool)] public bool Inherit;
        }
        /// <summary>
        /// Used by CaptureKernelStderr to replace the process standard error handle with a pipe.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetStdHandle(int kind, IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode,
            uint maxInstances, uint outputSize, uint inputSize, uint timeout, ref PipeSecurityAttributes attributes);
        /// <summary>
        /// Aborts pending overlapped reads, writes or connection waits on the installation pipe
        /// before it is disposed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CancelIoEx(SafePipeHandle handle, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share,
            IntPtr security, uint creation, uint flags, IntPtr template);
        /// <summary>
        /// GetFileInformationByHandle and GetFinalPathNameByHandle let ValidateReadHandle check
        /// what an open handle really refers to.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder name, uint length, uint flags);
        /// <summary>
        /// Mirrors the native by-handle file information record. Only Attributes and Links are
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FileInformation
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        /// <summary>
        /// Watchdog for a single command. A one-shot timer fires after CommandTimeoutMs, or
        /// WarmupTimeoutMs once ArmIdleWarm is called. Settle and Expired share gate and the active
        /// flag, so exactly one of the two, the success publication or the timeout handling, wins.
        /// </summary>
        sealed class CommandDeadline : IDisposable
        {
            readonly Host host;
            readonly string request;
            readonly string verb;
            readonly Timer timer;
            bool idleWarm;
            public readonly bool ReadOnly;
            public volatile bool TimedOut;
            readonly Stopwatch watch = Stopwatch.StartNew();
            readonly object gate = new object();
            bool active = true;
            /// <summary>
            /// readOnly is true for commands that do not mutate the core and for BYPASS. verb is
            /// used only for tracing and for IsStartup, and an empty verb turns tracing off.
            /// </summary>
            public CommandDeadline(Host owner, string id, bool readOnly = false, string commandVerb = "")
            {
                host = owner; request = id; ReadOnly = readOnly; verb = commandVerb;
                timer = new Timer(Expired, null, CommandTimeoutMs, Timeout.Infinite);
            }
            /// <summary>
            /// DiagnosticCommand ignores an empty verb, so deadlines created without one produce no
            /// trace lines.
            /// </summary>
            public void Trace(string stage, string outcome = "")
            { host.DiagnosticCommand(verb, request, stage, watch, outcome); }
            public bool Matches(string id)
            { return string.Equals(request, id, StringComparison.Ordinal); }
            public bool IsStartup { get { return verb == "START" || verb == "START_WITH_CONFLICT"; } }
            /// <summary>
            /// Runs the delegate only while the deadline is still active, and marks it inactive
            /// afterwards, all under gate. If the timer has already fired, the delegate is skipped.
            /// If the delegate throws, active stays true and the timer can still fire.
            /// </summary>
            public void Settle(Action publishAndCommit)
            {
                lock (gate) {
                    if (!active) return;
                    publishAndCommit();
                    active = false;
                }
            }
            /// <summary>
            /// Moves the expiry to 10 s from now for DLL warmup, so that on expiry Expired takes
            /// the exit path. It throws TUN_COMMAND_TIMEOUT if the command has already settled or
            /// expired.
            /// </summary>
            public void ArmIdleWarm()
            {
                lock (gate) {
                    if (!active) throw new IOException("TUN_COMMAND_TIMEOUT");
                    idleWarm = true;
                    timer.Change(WarmupTimeoutMs, Timeout.Infinite);
                }
            }
            /// <summary>
            /// Runs on a timer thread and has three outcomes. An idle warmup or a start publishes
            /// the timeout, clears the running markers only for a start, deletes host.lock and
            /// exits with code 2. A read-only command only publishes the timeout and the process
            /// keeps running. Any other command publishes, clears the markers, deletes the lock and
            /// exits.
            /// </summary>
            void Expired(object unused)
            {
                lock (gate) {
                    if (!active) return;
                    active = false;
                    TimedOut = true;
                    Trace("deadline", "timeout");
                    if (idleWarm || IsStartup) {
                        try { host.WriteStatusFor("ERROR|COMMAND_TIMEOUT", request, IsStartup); } catch { }
                        if (IsStartup) {
                            try { host.ClearRunningMarkers(); } catch { }
                        }
                        try { host.Delete("host.lock"); } catch { }
                        Environment.Exit(2);
                        return;
                    }
                }
                // This path runs outside gate. statusLock plus the ReferenceEquals check make sure
                // the timeout reply is written only while this deadline is still the active
                // command.
                if (ReadOnly) {
                    // Do not attribute a read-only timeout to later core work or clear core markers.
                    lock (host.statusLock) {
                        if (ReferenceEquals(host.activeCommand, this)) {
                            try { host.WriteStatusFor("ERROR|COMMAND_TIMEOUT", request, false); } catch { }
                        }
                    }
                    return;
                }
                // A mutating command that overran may have left the core half-changed, so the host
                // clears its running markers and lock file and ends the process with exit code 2.
                try { host.WriteStatusFor("ERROR|COMMAND_TIMEOUT", request, true); } catch { }
                try { host.ClearRunningMarkers(); } catch { }
                try { host.Delete("host.lock"); } catch { }
                Environment.Exit(2);
            }
            /// <summary>
            /// Clearing active first turns a late timer callback into a no-op before the timer
            /// itself is disposed.
            /// </summary>
            public void Dispose()
            {
                lock (gate) active = false;
                timer.Dispose();
            }
        }

        /// <summary>
        /// Adapter GUID plus positive IPv4 interface index, as confirmed after a core start.
        /// </summary>
        sealed class TunAdapterIdentity
        {
            public readonly Guid Id;
            public readonly int Index;
            public TunAdapterIdentity(Guid id, int index) { Id = id; Index = index; }
        }

        /// <summary>
        /// Finds the adapter the core creates. Begin records which adapters already carry the
        /// alias, plus those disabled under a conflict lease, as excluded. After the native start,
        /// Confirm looks for exactly one new adapter that carries the owned address.
        /// </summary>
        sealed class TunAdapterCapture
        {
            const string AddressWithPrefix = "172.19.112.1/30";
            static readonly System.Net.IPAddress Address = System.Net.IPAddress.Parse("172.19.112.1");
            static readonly System.Net.IPAddress Mask = System.Net.IPAddress.Parse("255.255.255.252");
            readonly string alias;
            readonly HashSet<Guid> excludedIds;
            /// <summary>
            /// Set only when the alias is speed-tun, compared case-insensitively, and an adapter
            /// with that name is already up. StartCore then refuses to start.
            /// </summary>
            public bool SharedAliasAlreadyActive { get; private set; }

            TunAdapterCapture(string alias, HashSet<Guid> excludedIds)
            {
                this.alias = alias;
                this.excludedIds = excludedIds;
            }

            static bool ConfiguresOwnedAddress(Dictionary<string, object> inbound)
            {
                object value;
                if (!inbound.TryGetValue("address", out value) &&
                    !inbound.TryGetValue("inet4_address", out value))
                    return false;
                if (value is string)
                    return string.Equals((string)value, AddressWithPrefix, StringComparison.Ordinal);
                var values = value as System.Collections.IEnumerable;
                if (values == null) return false;
                foreach (object item in values)
                    if (string.Equals(item as string, AddressWithPrefix, StringComparison.Ordinal))
                        return true;
                return false;
            }

            /// <summary>
            /// Returns null, which means no confirmation is attempted, when there is no inbound
            /// list, when a tun inbound lacks the owned address or a non-blank interface_name, or
            /// when a second tun inbound appears.
            /// </summary>
            public static TunAdapterCapture Begin(Dictionary<string, object> config, PendingConflictDisable pending)
            {
                object value;
                if (!config.TryGetValue("inbounds", out value)) return null;
                var inbounds = value as System.Collections.IEnumerable;
                if (inbounds == null || inbounds is string) return null;
                string alias = null;
                foreach (object item in inbounds) {
                    var inbound = item as Dictionary<string, object>;
                    if (inbound == null || Text(inbound, "type") != "tun") continue;
                    // Every selected shared alias must carry the entire owned
                    // IPv4 identity, not merely a shared name.
                    if (alias != null || !ConfiguresOwnedAddress(inbound))
                        return null;
                    object name;
                    if (!inbound.TryGetValue("interface_name", out name))
                        return null;
                    alias = name as string;
                    if (String.IsNullOrWhiteSpace(alias)) return null;
                }
                if (alias == null) return null;

                // Adapters disabled under a conflict lease are excluded, so a restored one is
                // never mistaken for the core's adapter.
                var excluded = new HashSet<Guid>();
                if (pending != null)
                    foreach (ArkTunNativeAdapters.DisabledAdapter disabled in pending.Adapters)
                        excluded.Add(disabled.Id);
                var capture = new TunAdapterCapture(alias, excluded);
                // Every adapter already up under the alias before the start is excluded, so the
                // confirmed adapter must be new.
                foreach (System.Net.NetworkInformation.NetworkInterface adapter in
                         System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                    if (capture.IsActiveAlias(adapter)) {
                        if (String.Equals(alias, "speed-tun", StringComparison.OrdinalIgnoreCase))
                            capture.SharedAliasAlreadyActive = true;
                        Guid id;
                        if (Guid.TryParse(adapter.Id, out id)) excluded.Add(id);
                    }
                }
                return capture;
            }

            /// <summary>
            /// Requires the operational status Up and a case-insensitive name match.
            /// </summary>
            bool IsActiveAlias(System.Net.NetworkInformation.NetworkInterface adapter)
            {
                return adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    String.Equals(adapter.Name, alias, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Scans immediately, then every 50 ms, until maximumWaitMs has elapsed. With 250 ms
            /// that is about six scans before it gives up with null. installedIndex, when given,
            /// must equal the adapter's IPv4 index.
            /// </summary>
            public TunAdapterIdentity Confirm(int? installedIndex, int maximumWaitMs = 250)
            {
                Stopwatch timer = Stopwatch.StartNew();
                for (int attempt = 0; ; attempt++) {
                    if (attempt != 0) {
                        if (timer.ElapsedMilliseconds >= maximumWaitMs) return null;
                        Thread.Sleep(50);
                    }
                    TunAdapterIdentity found = null;
                    foreach (System.Net.NetworkInformation.NetworkInterface adapter in
                             System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                        Guid id;
                        if (!IsActiveAlias(adapter) || !Guid.TryParse(adapter.Id, out id) || id == Guid.Empty)
                            continue;
                        System.Net.NetworkInformation.IPInterfaceProperties properties =
                            adapter.GetIPProperties();
                        bool exactlyOwnedAddress = false;
                        foreach (System.Net.NetworkInformation.UnicastIPAddressInformation address in
                                 properties.UnicastAddresses) {
                            if (Address.Equals(address.Address) && Mask.Equals(address.IPv4Mask)) {
                                exactlyOwnedAddress = true;
                                break;
                            }
                        }
                        // An adapter with the alias but without the exact owned address and mask
                        // is skipped rather than treated as ambiguous.
                        if (!exactlyOwnedAddress) continue;
                        System.Net.NetworkInformation.IPv4InterfaceProperties ipv4 =
                            properties.GetIPv4Properties();
                        // Returns null at once instead of retrying when the candidate is an
                        // excluded adapter, when a second candidate appears in the same scan, or
                        // when the IPv4 index is missing, zero or different from installedIndex.
                        // An ambiguous identity is never reported.
                        if (excludedIds.Contains(id) || found != null || ipv4 == null ||
                            ipv4.Index <= 0 || (installedIndex.HasValue && ipv4.Index != installedIndex.Value))
                            return null;
                        found = new TunAdapterIdentity(id, ipv4.Index);
                    }
                    if (found != null) return found;
                }
            }
        }

        /// <summary>
        /// loaded is never reset once the library is in the process. ready means the client is
        /// initialized and the log subscribed. clientCreated is set before NewConfig so that a
        /// failing init still gets a native stop. coreStarted is set only inside the start's Settle
        /// delegate.
        /// </summary>
        bool loaded;
        bool ready;
        bool clientCreated;
        bool coreStarted;
        /// <summary>
        /// Both flags are only ever set, never cleared, in this class, so they last for the life of
        /// the host. StopCoreLocked sets installationCoreUncertain for any failed stop, and also
        /// coreStateUncertain unless the failure is the expected already-closed case.
        /// </summary>
        bool coreStateUncertain;
        bool installationCoreUncertain;
        /// <summary>
        /// Set while a deployment-locked command acquires its lock and runs. The sideband and the
        /// idle probe then report busy.
        /// </summary>
        private volatile bool coreMutationPending;
        private volatile bool installationListenerStopping;
        /// <summary>
        /// Read by the sideband thread so that it answers busy while the main loop is executing any
        /// command.
        /// </summary>
        private volatile bool primaryCommandInProgress;
        private volatile bool coreStateListenerStopping;
        private Thread installationListener;
        private Thread coreStateListener;
        private NamedPipeServerStream installationPipe;
        /// <summary>
        /// The process id and start time go into every core-state reply and idle answer, so a
        /// caller can tell this host apart from a restarted one with a reused pid.
        /// </summary>
        private readonly long processStartedUtcTicks;
        private readonly int processId;
        /// <summary>
        /// Handles on each directory from the root down to codeDir and on libspeed.dll, opened by
        /// VerifyLibrary. They are kept for the life of the process once the library is loaded and
        /// released otherwise.
        /// </summary>
        private List<SafeFileHandle> libraryPins;


        /// <summary>
        /// Volatile because the timer thread, the sideband thread and the idle probe read it while
        /// the main loop sets it.
        /// </summary>
        private volatile CommandDeadline activeCommand;
        /// <summary>
        /// "pid|start-file-time", written to host.instance. START_FOR and CANCEL_START must quote
        /// it exactly, otherwise they refer to another host.
        /// </summary>
        private string hostInstance;
        /// <summary>
        /// Request id of the last START that passed validation. CANCEL_START acts only on this id,
        /// and a successful stop or a resetting command clears it.
        /// </summary>
        private string lastStartRequest;
        /// <summary>
        /// Bypass text known to be applied to a started, certain core. It lets BYPASS skip an
        /// identical native call, and PROTECT, MODE, NODE and stop clear it.
        /// </summary>
        string appliedBypass;
        /// <summary>
        /// Non-null from route installation until release. While the core is not recorded as
        /// started, this makes CoexistenceCleanupPending true.
        /// </summary>
        private ArkTunStartupImplementation.CoexistenceRoutes coexistenceRoutes;
        /// <summary>
        /// startup maps stage names to result records for host.startup.json, and cleanup holds the
        /// last StopCoreLocked outcome for that report.
        /// </summary>
        Dictionary<string, object> startup;
        TunAdapterIdentity activeTunAdapter;
        Dictionary<string, object> cleanup;
        bool kernelStderrTruncated;
        bool kernelStderrDirty;
        private volatile bool diagnosticsEnabled;
        /// <summary>
        /// A running total of diagnostic lines rejected by the full queue. The writer thread
        /// compares it with its own count to report only new drops.
        /// </summary>
        long diagnosticDropped;
        Thread diagnosticWriter;
        AnonymousPipeServerStream kernelStderrPipe;
        Thread kernelStderrReader;
        /// <summary>
        /// Startup report state, guarded by statusLock. startupStage names the Measure stage in
        /// progress, so a reply published mid-stage marks it failed.
        /// </summary>
        Stopwatch startupTimer;
        Stopwatch startupStageTimer;
        string startupRequest;
        string startupStage;
        /// <summary>
        /// 90 s for any command, and 10 s after ArmIdleWarm or as the cap on a PROBE timeout. 1 s
        /// is the total budget for one installation pipe request or reply.
        /// </summary>
        internal const int CommandTimeoutMs = 90000;
        internal const int WarmupTimeoutMs = 10000;
        const int InstallationIoTimeoutMs = 1000;

        /// <summary>
        /// True when coexistence routes are still held but the core is not recorded as started, for
        /// example between route installation and Settle. CoreState and the idle probe treat this
        /// as uncertain.
        /// </summary>
        private bool CoexistenceCleanupPending
        { get { return coexistenceRoutes != null && !coreStarted; } }

        /// <summary>
        /// Records the process id and start time once, so that the identity reported later stays
        /// stable.
        /// </summary>
        public Host(string work, string code, int version, Action ensureSystemStackFirewall)
        {
            workDir = Path.GetFullPath(work).TrimEnd('\\');
            codeDir = Path.GetFullPath(code).TrimEnd('\\');
            stateDir = Path.Combine(codeDir, "state");
            protocol = version;
            this.ensureSystemStackFirewall = ensureSystemStackFirewall;
            using (Process self = Process.GetCurrentProcess()) {
                processId = self.Id;
                processStartedUtcTicks = self.StartTime.ToUniversalTime().Ticks;
            }
        }
        private string PathFor(string name) { return Path.Combine(workDir, name); }
        /// <summary>
        /// Returns false when the file is absent. When it exists, the path is passed to
        /// ArkTunNativeSecurity.AssertNoReparse before true is returned.
        /// </summary>
        private bool Exists(string name) { string path = PathFor(name); if (!File.Exists(path)) return false; ArkTunNativeSecurity.AssertNoReparse(path); return true; }
        private string Read(string name, int limit) { return RuntimeRead(PathFor(name), limit); }
        /// <summary>
        /// Reads a small marker, up to 128 bytes, trimmed, and returns "" when the file or its
        /// directory is missing. Other read failures propagate.
        /// </summary>
        private string ReadOptional(string name)
        {
            try { return Read(name, 128).Trim(); }
            catch (FileNotFoundException) { return ""; }
            catch (DirectoryNotFoundException) { return ""; }
        }
        /// <summary>
        /// Re-evaluated on each access, so diagnostics follow the capture setting while the host
        /// runs.
        /// </summary>
        private bool Logging { get { return ArkTunRuntimeIO.CaptureEnabled(workDir); } }
        private void Write(string name, string value) { ArkTunRuntimeIO.Write(workDir, PathFor(name), value, false); }
        private void Delete(string name) { ArkTunRuntimeIO.Delete(workDir, PathFor(name)); }
        private void ClearRunningMarkers()
        {
            Delete("Melvania.running");
            Delete("arknet.running");
        }

        /// <summary>
        /// Does nothing while diagnostics are off. Messages are cut to 8192 characters and
        /// timestamped, and the recent ring always gets the line. For example, 130 messages between
        /// writer passes leave 128 queued and add 2 to diagnosticDropped.
        /// </summary>
        private void Diagnostic(string message)
        {
            if (!diagnosticsEnabled) return;
            string line = message ?? "";
            if (line.Length > 8192) line = line.Substring(0, 8192) + "...[truncated]";
            string value = DateTime.UtcNow.ToString("o") + " " + line;
            lock (diagnosticGate) {
                while (diagnosticRecent.Count >= 16) diagnosticRecent.Dequeue();
                diagnosticRecent.Enqueue(value);
                if (diagnosticQueue.Count >= 128) { diagnosticDropped++; return; }
                diagnosticQueue.Enqueue(value);
            }
        }

        /// <summary>
        /// Logs a summary of the core flags and markers only when it differs from the previous
        /// summary. Exceptions, for example from the marker checks, are swallowed so that
        /// diagnostics never affect a command.
        /// </summary>
        private void DiagnosticCoreState(string stage, string command)
        {
            if (!diagnosticsEnabled) return;
            try {
                string state = "stage=" + stage + " command=" + command + " ready=" + ready +
                    " loaded=" + loaded + " clientCreated=" + clientCreated +
                    " coreStarted=" + coreStarted + " runningMarker=" + Exists("Melvania.running") +
                    " protectMarker=" + Exists("host.protect");
                if (state == lastCoreStateDiagnostic) return;
                lastCoreStateDiagnostic = state;
                Diagnostic("native-core-state " + state + " hostPid=" +
                           Process.GetCurrentProcess().Id + " processStartedUtcTicks=" +
                           processStartedUtcTicks + " protocol=" + protocol +
                           " requestId=" + request);
            } catch { }
        }

        void DiagnosticCommand(string verb, string id, string stage, Stopwatch watch, string outcome)
        {
            if (!diagnosticsEnabled || verb.Length == 0) return;
            Diagnostic("native-host-command verb=" + verb + " requestId=" + id + " stage=" + stage +
                       " elapsedMs=" + watch.ElapsedMilliseconds +
                       (outcome.Length == 0 ? "" : " outcome=" + outcome) + " hostPid=" + processId +
                       " processStartedUtcTicks=" + processStartedUtcTicks);
        }

        /// <summary>
        /// The rollback recorded by RestoreConflictJournal happened before diagnostics were
        /// enabled, so it is logged here, after the first refresh. The writer thread then wakes
        /// every 200 ms for the life of the process.
        /// </summary>
        private void StartDiagnosticWriter()
        {
            RefreshDiagnosticSetting();
            RecordConflictRollback(completedConflictRollback, false);
            diagnosticWriter = new Thread(delegate() {
                StringBuilder batch = new StringBuilder();
                bool captureStarted = false, dirty = false;
                long written = 0;
                while (true) {
                    Thread.Sleep(200);
                    RefreshDiagnosticSetting();
                    // Turning capture off discards everything buffered, so nothing gathered while
                    // disabled reaches the log later.
                    if (!diagnosticsEnabled) {
                        lock (diagnosticGate) { diagnosticQueue.Clear(); diagnosticRecent.Clear(); }
                        batch.Length = 0; captureStarted = false; dirty = false;
                        continue;
                    }
                    // Every write replaces host.launch.log whole, so on the first enabled pass the
                    // batch is seeded with the file's current content to keep earlier lines.
                    if (!captureStarted) {
                        try { batch.Append(Read("host.launch.log", 262144)); } catch { }
                        captureStarted = true;
                    }
                    List<string> lines = new List<string>();
                    long dropped;
                    lock (diagnosticGate) { while (diagnosticQueue.Count > 0) lines.Add(diagnosticQueue.Dequeue()); dropped = diagnosticDropped; }
                    foreach (string line in lines) { batch.AppendLine(NativeLogSanitizer.Clean(line)); dirty = true; }
                    // Reports only drops that are new since the last note. For example, dropped 5
                    // with written 2 logs "dropped 3".
                    if (dropped != written) {
                        batch.AppendLine(DateTime.UtcNow.ToString("o") + " diagnostic queue full: dropped " + (dropped - written));
                        written = dropped; dirty = true;
                    }
                    // Keeps the newest 65536 characters and starts at the first complete line
                    // within them, so the file never begins mid-line.
                    if (batch.Length > 65536) {
                        string tail = batch.ToString(batch.Length - 65536, 65536);
                        int cut = tail.IndexOf('\n'); batch.Length = 0;
                        if (cut >= 0) batch.Append(tail.Substring(cut + 1));
                        dirty = true;
                    }
                    // dirty stays true when the write fails, so the same batch is retried on the
                    // next pass.
                    if (dirty) { try { WriteDiagnosticBatch(batch.ToString()); dirty = false; } catch { } }
                }
            });
            diagnosticWriter.IsBackground = true;
            diagnosticWriter.Start();
        }

        private void WriteDiagnosticBatch(string value)
        { if (Logging) ArkTunRuntimeIO.Write(workDir, PathFor("host.launch.log"), value, false); }

        /// <summary>
        /// Applies the current capture setting. When capture is off, the partial stderr line and
        /// all queued and recent diagnostics are also discarded.
        /// </summary>
        private void RefreshDiagnosticSetting()
        {
            diagnosticsEnabled = Logging;
            if (diagnosticsEnabled) return;
            lock (kernelStderrGate) {
                kernelStderrLine.Length = 0;
                kernelStderrDirty = false; kernelStderrTruncated = false;
            }
            lock (diagnosticGate) { diagnosticQueue.Clear(); diagnosticRecent.Clear(); }
        }

        /// <summary>
        /// Logs an unfinished stderr line once, marked partial or truncated. The text is kept so
        /// that the line can still complete, but it is not logged again until more text arrives.
        /// </summary>
        private void SnapshotPendingKernelStderr()
        {
            lock (kernelStderrGate) {
                if (!kernelStderrDirty || kernelStderrLine.Length == 0)
                    return;
                Diagnostic("kernel-stderr: " + kernelStderrLine +
                           (kernelStderrTruncated ? "...[truncated]" : "...[partial]"));
                kernelStderrDirty = false;
            }
        }

        /// <summary>
        /// Used by the startup report. It returns an empty line list and zero drops while
        /// diagnostics are off, and otherwise includes any pending stderr fragment.
        /// </summary>
        private Dictionary<string, object> DiagnosticSnapshot()
        {
            RefreshDiagnosticSetting();
            if (!diagnosticsEnabled)
                return new Dictionary<string, object> {
                { "lines", new List<string>() }, { "dropped", 0 }
            };
            SnapshotPendingKernelStderr();
            List<string> lines = new List<string>();
            long dropped;
            lock (diagnosticGate) { lines.AddRange(diagnosticRecent); dropped = diagnosticDropped; }
            return new Dictionary<string, object> {
                { "lines", lines }, { "dropped", dropped }
            };
        }

        /// <summary>
        /// Replaces the process standard error handle (-12) with the client end of an anonymous
        /// pipe, so text the native core writes to stderr becomes kernel-stderr diagnostic lines.
        /// Any setup failure is only logged.
        /// </summary>
        private void CaptureKernelStderr()
        {
            try {
                kernelStderrPipe = new AnonymousPipeServerStream(
                    PipeDirection.In, HandleInheritability.None);
                if (!SetStdHandle(-12, kernelStderrPipe.ClientSafePipeHandle.DangerousGetHandle()))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                kernelStderrReader = new Thread(delegate() {
                    try {
                        using (StreamReader reader = new StreamReader(
                            kernelStderrPipe, new UTF8Encoding(false, false), true, 4096)) {
                            char[] chunk = new char[4096];
                            int read;
                            // Reads until the pipe closes and Read returns 0. Text arriving while
                            // diagnostics are off is discarded chunk by chunk.
                            while ((read = reader.Read(chunk, 0, chunk.Length)) > 0) {
                                lock (kernelStderrGate) {
                                    if (!diagnosticsEnabled) {
                                        kernelStderrLine.Length = 0;
                                        kernelStderrDirty = false; kernelStderrTruncated = false;
                                        continue;
                                    }
                                    for (int index = 0; index < read; index++) {
                                        char value = chunk[index];
                                        if (value == '\n') {
                                            Diagnostic("kernel-stderr: " +
                                                       kernelStderrLine.ToString().TrimEnd('\r') +
                                                       (kernelStderrTruncated ? "...[truncated]" : ""));
                                            kernelStderrLine.Length = 0;
                                            kernelStderrTruncated = false;
                                            kernelStderrDirty = false;
                                        } else if (kernelStderrLine.Length < 8192) {
                                            kernelStderrLine.Append(value);
                                            kernelStderrDirty = true;
                                        } else {
                                            if (!kernelStderrTruncated) kernelStderrDirty = true;
                                            kernelStderrTruncated = true;
                                        }
                                    }
                                }
                            }
                            // After the pipe closes, any unfinished last line is logged as
                            // partial.
                            SnapshotPendingKernelStderr();
                        }
                    } catch (Exception problem) {
                        Diagnostic("kernel-stderr-capture-failed:" + problem.Message);
                    }
                });
                kernelStderrReader.IsBackground = true;
                kernelStderrReader.Start();
            } catch (Exception problem) {
                Diagnostic("kernel-stderr-capture-failed:" + problem.Message);
            }
        }

        /// <summary>
        /// The order matters: reparse checks, then rollback of any leftover conflict journal, then
        /// the identity and lock files, READY, the diagnostic writer, the listeners and stderr
        /// capture, and only then the command loop. The loop runs while host.lock exists. Returns 0
        /// after EXIT, an owner exit or lock removal, and 1 after an unexpected exception.
        /// </summary>
        public int Run()
        {
            try {
                ArkTunNativeSecurity.AssertNoReparse(workDir);
                ArkTunNativeSecurity.AssertNoReparse(codeDir);
                ArkTunNativeSecurity.AssertNoReparse(stateDir);
                // Rolls back adapters left disabled by a previous host before any command is
                // accepted. A corrupt journal throws and ends Run with exit code 1.
                RestoreConflictJournal();
                using (Process self = Process.GetCurrentProcess()) {
                    hostInstance = self.Id +
                        "|" + self.StartTime.ToUniversalTime().ToFileTimeUtc();
                    Write("host.instance", hostInstance);
                    Write("host.lock", self.Id.ToString());
                }
                Write("host.protocol", protocol.ToString());
                // A failure to publish READY is only logged, so the host still starts.
                try { WriteStatus("READY"); }
                catch (StatusPublicationException problem) {
                    Diagnostic("status-publication-failed:" + problem.InnerException.Message);
                }
                StartDiagnosticWriter();
                StartInstallationListener();
                if (protocol >= CoreStateSidebandProtocol) {
                    coreStateListener = new Thread(CoreStateListenLoop);
                    coreStateListener.IsBackground = true;
                    coreStateListener.Start();
                }
                CaptureKernelStderr();
                Diagnostic("native-host-started");
                DiagnosticCoreState("host-started", "NONE");
                while (Exists("host.lock")) {
                    // Checked on every pass, so an uncommitted lease is rolled back within one
                    // poll interval after it reaches two minutes.
                    if (pendingConflictDisable != null &&
                        pendingConflictDisable.Age.ElapsedMilliseconds >= ConflictDisableLeaseMs)
                        RollbackPendingConflictDisable();
                    string command;
                    // A sharing conflict makes TryReadCommand return false, and the file is simply
                    // tried again on the next pass.
                    if (Exists("host.command") && TryReadCommand("host.command", 1048576, out command)) {
                        primaryCommandInProgress = true;
                        try {
                            // Trailing whitespace and a leading byte-order mark are removed before
                            // parsing.
                            string value = command.Trim().TrimStart('\uFEFF');
                            // Deleting the file before executing means each command runs at most
                            // once, even if it ends the process.
                            Delete("host.command");
                            activity.Restart();
                            request = "";
                            // Splits at most three ways so a body may contain '|'. For example,
                            // "REQUEST|17-3|STOP|x" gives request "17-3" and value "STOP|x".
                            if (value.StartsWith("REQUEST|", StringComparison.Ordinal)) {
                                string[] parts = value.Split(new[] { '|' }, 3);
                                // Never write to an ID outside the native protocol's
                                // path-safe charset. An invalid parent is unauthenticated
                                // and has no trusted endpoint; never reuse the old REPLY.
                                if (parts.Length != 3 || !IsRequestId(parts[1])) continue;
                                request = parts[1]; value = parts[2];
                            }
                            // START_FOR|pid|filetime|START... binds a start to one host instance.
                            // For example, with hostInstance "4120|1330", the command
                            // "START_FOR|4120|1330|START|lib|cfg" runs "START|lib|cfg", while any
                            // other pid or time gets START_HOST_CHANGED.
                            if (value.StartsWith("START_FOR|", StringComparison.Ordinal)) {
                                string[] parts = value.Split(new[] { '|' }, 4);
                                if (request.Length == 0 || parts.Length != 4 ||
                                    !IsStart(parts[3]) ||
                                    parts[1] + "|" + parts[2] != hostInstance) {
                                    // If this host restarted after the acknowledgement,
                                    // the parent must learn of the change instead of
                                    // sleeping until the reply deadline.
                                    try { WriteStatus("ERROR|START_HOST_CHANGED"); }
                                    catch (StatusPublicationException) { }
                                    continue;
                                }
                                value = parts[3];
                            }
                            // EXIT rolls back any lease and stops the core under a deadline, so a
                            // hung stop still ends through the timeout path.
                            if (value == "EXIT") {
                                using (new CommandDeadline(this, request)) {
                                    RollbackPendingConflictDisable();
                                    ResetAfterFailure();
                                    Delete("host.lock");
                                }
                                break;
                            }
                            // The trace verb is BYPASS, CORE_STATE, START or START_WITH_CONFLICT,
                            // and empty for everything else, which turns command tracing off for
                            // those commands.
                            bool bypassMutation = value.StartsWith("BYPASS|", StringComparison.Ordinal);
                            string operationId = bypassMutation ? "BYPASS" :
                                value == "CORE_STATE" ? "CORE_STATE" : "";
                            if (IsStart(value))
                                operationId = value.Substring(0, value.IndexOf('|'));
                            // BYPASS counts as read-only here even though it mutates the core, so
                            // a BYPASS timeout writes a timeout reply instead of ending the
                            // process.
                            using (CommandDeadline timer = new CommandDeadline(
                                       this, request,
                                       !MutatesCore(value) || bypassMutation, operationId))
                            {
                                // activeCommand is cleared before the deadline is disposed.
                                // WriteStatus and Settle rely on it while Execute runs.
                                activeCommand = timer;
                                try {
                                    Execute(value);
                                } catch (StatusPublicationException problem) {
                                    // Never turn an already-published reply into
                                    // an unauthenticated follow-up to a stale request.
                                    Diagnostic("status-publication-failed:" + problem.InnerException.Message);
                                } finally { activeCommand = null; }
                            }
                        } finally { primaryCommandInProgress = false; }
                    }
                    // When the recorded owner process is gone and no protection marker exists, the
                    // host rolls back, stops the core and leaves the loop. With host.protect
                    // present, only the owner file is removed and the core keeps running.
                    if (ownerProbe.ElapsedMilliseconds >= 200) {
                        ownerProbe.Restart();
                        int owner;
                        if (int.TryParse(
                                ReadOptional("host.owner.pid"), out owner) && owner > 0 &&
                            !IsAlive(owner)) {
                            Diagnostic("owner-exited:" + owner);
                            if (!Exists("host.protect")) {
                                using (new CommandDeadline(this, "")) {
                                    RollbackPendingConflictDisable();
                                    ResetAfterFailure();
                                    Delete("host.owner.pid");
                                    Delete("host.lock");
                                    break;
                                }
                            }
                            Delete("host.owner.pid");
                        }
                    }
                    // Poll fast for a second after a command, which helps short bursts of
                    // commands, then fall back to 200 ms.
                    Thread.Sleep(activity.ElapsedMilliseconds < 1000 ? 25 : 200);
                }
                return 0;
            } catch (Exception ex) {
                Diagnostic("native-host-failed:" + ex.Message);
                try { WriteStatus("ERROR|" + ex.Message); } catch { }
                return 1;
            } finally {
                coreStateListenerStopping = true;
                if (coreStateListener != null) coreStateListener.Join(250);
                StopInstallationListener();
                RollbackPendingConflictDisable();
                using (new CommandDeadline(this, "")) ResetAfterFailure();
                ReleaseLibraryPins();
                try { Delete("host.lock"); } catch { }
            }
        }

        /// <summary>
        /// Allows 1 to 64 digits or hyphens, because the id is echoed into REPLY|id| lines. "12-9"
        /// passes; "12|9" and "abc" do not.
        /// </summary>
        private static bool IsRequestId(string value)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9-]{1,64}$");
        }
        /// <summary>
        /// Polls the sideband command file every 50 ms. It accepts only "REQUEST|id|CORE_STATE", or
        /// "REQUEST|id|CORE_STATE_ADAPTER" from protocol 47 up. Other content is deleted without a
        /// reply, and a failure after a request is accepted is only traced.
        /// </summary>
        private void CoreStateListenLoop()
        {
            while (!coreStateListenerStopping) {
                string command;
                string responseId = "";
                string verb = "";
                Stopwatch timer = null;
                try {
                    if (Exists(CoreStateCommandFile) &&
                        TryReadCommand(CoreStateCommandFile, 128, out command)) {
                        Delete(CoreStateCommandFile);
                        string[] parts = command.Trim().TrimStart('\uFEFF').Split(new[] { '|' }, 3);
                        if (parts.Length == 3 && parts[0] == "REQUEST" &&
                            IsRequestId(parts[1]) &&
                            (parts[2] == "CORE_STATE" || (protocol >=
                                 ProtectionAdapterIdentityProtocol &&
                                 parts[2] == "CORE_STATE_ADAPTER"))) {
                            timer = Stopwatch.StartNew();
                            responseId = parts[1];
                            verb = parts[2];
                            DiagnosticCommand(verb, responseId, "received-sideband", timer, "");
                            string outcome = ReplyCoreStateSideband(responseId, verb);
                            DiagnosticCommand(verb, responseId, "reply-published", timer, outcome);
                        }
                    }
                } catch (Exception problem) {
                    if (responseId.Length > 0)
                        DiagnosticCommand(verb, responseId, "reply-failed", timer,
                                          problem.GetType().Name);
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Writes a reply for every accepted request, ERROR|CORE_STATE_BUSY by default. CORE_STATE
        /// answers "OK|CORE_STATE|pid|ticks|protocol|state". The adapter form answers
        /// "OK|CORE_STATE_ADAPTER|pid|ticks|protocol|running|guid|index" only for a running core
        /// with a confirmed adapter, NOT_STARTED when empty, and ADAPTER_UNCONFIRMED otherwise.
        /// </summary>
        private string ReplyCoreStateSideband(string id, string verb)
        {
            // This must not wait for startup, shutdown, owner cleanup, or the
            // installation pipe. If an action owns the state gate, report busy
            // without reading or writing any lifecycle marker.
            string value = "ERROR|CORE_STATE_BUSY", outcome = "busy";
            if (Monitor.TryEnter(installationStateGate)) {
                try {
                    // Any command, mutation, lease, pending command file or missing lock makes the
                    // state transient, and the default busy reply is sent instead.
                    if (!coreStateListenerStopping && !primaryCommandInProgress &&
                        !coreMutationPending && pendingConflictDisable == null &&
                        Exists("host.lock") && !Exists("host.command")) {
                        string state = CoreState(); outcome = state;
                        if (verb == "CORE_STATE") value = CoreStateIdentity(verb) + state;
                        else if (state == "empty") value = "ERROR|NOT_STARTED";
                        else if (state != "running" || activeTunAdapter == null) {
                            value = "ERROR|ADAPTER_UNCONFIRMED"; outcome = "unconfirmed";
                        } else {
                            value = CoreStateIdentity(verb) + state + "|" +
                                    activeTunAdapter.Id.ToString("D") + "|" +
                                    activeTunAdapter.Index.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                } finally { Monitor.Exit(installationStateGate); }
            }
            WriteReply(CoreStateStatusFile, id, value);
            return outcome;
        }

        /// <summary>
        /// Reports "running" only when all three flags are set, and "empty" when none are. For
        /// example, ready and clientCreated without coreStarted, as between client init and Settle,
        /// gives "unknown".
        /// </summary>
        private string CoreState()
        {
            // Exact identity of the single client currently owned by this
            // host. "empty" is the only state that permits a new install.
            if (coreStateUncertain || CoexistenceCleanupPending)
                return "unknown";
            if (coreStarted && ready && clientCreated) return "running";
            if (coreStarted || ready || clientCreated) return "unknown";
            return "empty";
        }

        private string CoreStateIdentity(string verb)
        {
            return "OK|" + verb + "|" + Process.GetCurrentProcess().Id + "|" +
                processStartedUtcTicks + "|" + protocol + "|";
        }

        private string CoreStateStatus()
        {
            return CoreStateIdentity("CORE_STATE") + CoreState();
        }

        /// <summary>
        /// A missing process makes GetProcessById throw ArgumentException, which counts as exited.
        /// </summary>
        private static bool IsAlive(int pid)
        {
            try { using (Process process = Process.GetProcessById(pid)) { return !process.HasExited; } }
            catch (ArgumentException) { return false; }
            // AccessDenied can hide a live process; fail toward protecting it.
            catch (System.ComponentModel.Win32Exception) { return true; }
        }

        /// <summary>
        /// Decides whether a command's timeout ends the process. CORE_STATE, WARM_DLL, PROBE,
        /// TRAFFIC, URLTEST, LOGS and the conflict commands are not listed, so their deadlines
        /// behave as read-only.
        /// </summary>
        private static bool MutatesCore(string command)
        {
            return command == "STOP" || command.StartsWith("STOP|", StringComparison.Ordinal) ||
                   command.StartsWith("CANCEL_START|", StringComparison.Ordinal) ||
                   command == "PROTECT" || command == "EXIT" || IsStart(command) ||
                   command.StartsWith("NODE|", StringComparison.Ordinal) ||
                   command.StartsWith("MODE|", StringComparison.Ordinal) ||
                   command.StartsWith("BYPASS|", StringComparison.Ordinal) ||
                   command.StartsWith("REPAIR_TUN|", StringComparison.Ordinal);
        }

        static bool IsStart(string command)
        {
            return command.StartsWith("START|", StringComparison.Ordinal) ||
                   command.StartsWith("START_WITH_CONFLICT|", StringComparison.Ordinal);
        }

        /// <summary>
        /// These commands need the deployment lock and are refused while a conflict lease is
        /// pending. STOP, CANCEL_START, EXIT, COMMIT_CONFLICT_TUN and the queries run without the
        /// lock.
        /// </summary>
        static bool RequiresDeploymentLock(string command)
        {
            return command == "PROTECT" || IsStart(command) ||
                   command.StartsWith("NODE|", StringComparison.Ordinal) ||
                   command.StartsWith("MODE|", StringComparison.Ordinal) ||
                   command.StartsWith("BYPASS|", StringComparison.Ordinal) ||
                   command.StartsWith("REPAIR_TUN|", StringComparison.Ordinal) ||
                   command.StartsWith("DISABLE_CONFLICT_TUN|", StringComparison.Ordinal) ||
                   command.StartsWith("BEGIN_CONFLICT_TUN|", StringComparison.Ordinal) ||
                   command.StartsWith("ROLLBACK_CONFLICT_TUN|", StringComparison.Ordinal);
        }

        /// <summary>
        /// Writes to a uniquely named temporary file, flushes it to disk, then replaces or moves it
        /// onto the journal, so the journal holds either the old content or the complete new
        /// content. The finally removes the temporary file if the swap did not consume it.
        /// </summary>
        void SaveConflictJournal(Guid token, List<ArkTunNativeAdapters.DisabledAdapter> adapters)
        {
            ArkTunNativeSecurity.AssertNoReparse(stateDir);
            string journal = ConflictJournalPath;
            string temporary = Path.Combine(
                stateDir, "conflict-recovery." + Guid.NewGuid().ToString("N") + ".tmp");
            var entries = new List<object>();
            foreach (ArkTunNativeAdapters.DisabledAdapter adapter in adapters)
                entries.Add(adapter.ToJournal());
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(json.Serialize(
                new Dictionary<string, object> {
                    { "token", token.ToString("N") }, { "adapters", entries }
                }));
            try {
                using (FileStream stream = new FileStream(
                           temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(journal)) {
                    ArkTunNativeSecurity.AssertNoReparse(journal);
                    File.Replace(temporary, journal, null);
                } else {
                    File.Move(temporary, journal);
                }
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        void ClearConflictJournal()
        {
            string path = ConflictJournalPath;
            if (!File.Exists(path)) return;
            ArkTunNativeSecurity.AssertNoReparse(path);
            File.Delete(path);
        }

        /// <summary>
        /// Rejects a journal over 256 KiB, a token that is not a non-empty 32-hex-digit GUID, or a
        /// list of other than 1 to 16 adapters. An invalid journal throws. A valid one is loaded as
        /// the pending lease and rolled back at once.
        /// </summary>
        void RestoreConflictJournal()
        {
            string path = ConflictJournalPath;
            if (!File.Exists(path)) return;
            ArkTunNativeSecurity.AssertNoReparse(path);
            Dictionary<string, object> root;
            using (FileStream stream = new FileStream(
                       path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length > 262144)
                    throw new IOException("CONFLICT_JOURNAL_INVALID");
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true)))
                    root = Object(json.DeserializeObject(reader.ReadToEnd()));
            }
            Guid token;
            object[] rows = root["adapters"] as object[];
            if (!Guid.TryParseExact(Text(root, "token"), "N", out token) ||
                token == Guid.Empty || rows == null || rows.Length == 0 || rows.Length > 16)
                throw new IOException("CONFLICT_JOURNAL_INVALID");
            var adapters = new List<ArkTunNativeAdapters.DisabledAdapter>();
            foreach (object row in rows)
                adapters.Add(ArkTunNativeAdapters.DisabledAdapter.FromJournal(Object(row)));
            // Any journal present at host startup cannot own a live start
            // attempt because the previous process is gone.
            pendingConflictDisable = new PendingConflictDisable(token, adapters);
            RollbackPendingConflictDisable();
        }

        /// <summary>
        /// With publish, host.rollback.json is written, but only for a command with a request id
        /// while logging is on. Without publish, the summary goes to diagnostics only when they are
        /// enabled. Adapters are numbered 1, 2, and so on in lease order.
        /// </summary>
        void RecordConflictRollback(ConflictRollbackReport report, bool publish)
        {
            if (report == null || (publish ? request.Length == 0 : !diagnosticsEnabled)) return;
            try {
                if (publish && !Logging) return;
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                foreach (ArkTunNativeAdapters.RollbackAdapterState state in report.Adapters) {
                    rows.Add(new Dictionary<string, object> {
                        { "slot", rows.Count + 1 }, { "result", state.Result },
                        { "interfaceIndex", state.InterfaceIndex },
                        { "adminStatus", state.AdminStatus },
                        { "operStatus", state.OperStatus },
                        { "mediaConnectState", state.MediaConnectState },
                        { "mediaDisconnected", state.MediaDisconnected },
                        { "expectedRouteCount", state.Target.ExpectedRouteCount },
                        { "matchedRouteCount", state.MatchedRouteCount }
                    });
                }
                Dictionary<string, object> summary = new Dictionary<string, object> {
                    { "schemaVersion", 1 },
                    { "hostPid", Process.GetCurrentProcess().Id },
                    { "result", report.Outcome },
                    { "observedAtUnixMs", report.ObservedAtUnixMs },
                    { "durationMs", report.Duration.ElapsedMilliseconds },
                    { "adapters", rows }
                };
                if (publish) {
                    summary.Add("requestId", request);
                    Write("host.rollback.json", json.Serialize(summary));
                } else Diagnostic("conflict-tun:automatic-rollback-state " + json.Serialize(summary));
            } catch { }
        }

        /// <summary>
        /// Returns "OK", stateChanged when no lease exists, or rollbackFailed. When a start was
        /// attempted and any core residue remains, the core is stopped first. If that stop cannot
        /// be confirmed, the lease and journal are kept for the next attempt or the next host
        /// start.
        /// </summary>
        string RollbackPendingConflictDisable(bool publish = false)
        {
            lock (installationStateGate) {
                if (pendingConflictDisable == null) return "ERROR|CONFLICT_TUN|stateChanged||";
                PendingConflictDisable pending = pendingConflictDisable;
                // The detailed report is built only while logging is on. Otherwise RestoreDisabled
                // receives no state list.
                ConflictRollbackReport report = Logging ?
                    new ConflictRollbackReport(pending.Adapters) : null;
                if (pending.StartAttempted && (clientCreated || coreStarted ||
                    installationCoreUncertain || coreStateUncertain || CoexistenceCleanupPending)) {
                    try {
                        StopCoreLocked();
                        if (clientCreated || coreStarted || installationCoreUncertain ||
                            coreStateUncertain || CoexistenceCleanupPending)
                            throw new IOException("CONFLICT_CORE_STOP_UNCONFIRMED");
                    }
                    catch (Exception problem) {
                        // The still-present journal remains the source of
                        // truth for the next host start.
                        Diagnostic("conflict-tun:core-stop-unconfirmed:" + problem.GetType().Name);
                        if (report != null) report.Complete("core-stop-unconfirmed");
                        RecordConflictRollback(report, publish);
                        return "ERROR|CONFLICT_TUN|rollbackFailed||";
                    }
                }
                // From here on the lease counts as completed even if restoring fails. The token
                // and outcome are kept so a later COMMIT or ROLLBACK for it gets a definite
                // answer.
                pendingConflictDisable = null;
                completedConflictToken = pending.Token;
                completedConflictOutcome = ArkTunNativeAdapters.RestoreDisabled(
                    pending.Adapters, Diagnostic, report == null ? null : report.Adapters) ?
                    "rolledBack" : "rollbackFailed";
                if (report != null) report.Complete(completedConflictOutcome);
                completedConflictRollback = report;
                // The journal is removed even after a failed restore, and the report is recorded
                // even if removing the journal throws.
                try { ClearConflictJournal(); } finally { RecordConflictRollback(report, publish); }
                Diagnostic("conflict-tun:" + completedConflictOutcome);
                return completedConflictOutcome == "rolledBack" ? "OK" :
                       "ERROR|CONFLICT_TUN|rollbackFailed||";
            }
        }

        /// <summary>
        /// Handles COMMIT_CONFLICT_TUN|token and ROLLBACK_CONFLICT_TUN|token. A completed token is
        /// answered from its recorded outcome. A mismatched token gives stateChanged, and rollback
        /// is done at once. A commit after the lease expired is rolled back and reported as
        /// timeout. A commit after an unconfirmed start gives stateChanged and keeps the lease.
        /// </summary>
        void FinishConflictDisable(string command, bool commit)
        {
            Guid token;
            if (!Guid.TryParseExact(command.Substring(command.IndexOf('|') + 1), "N", out token) ||
                token == Guid.Empty) {
                WriteStatus("ERROR|CONFLICT_TUN|invalidTarget||"); return;
            }
            string requestedOutcome = commit ? "committed" : "rolledBack";
            // For example, a COMMIT that arrives after the lease already expired finds the
            // recorded outcome "rolledBack", which is not "committed", and gets stateChanged.
            if (token == completedConflictToken) {
                // A repeated rollback re-publishes the stored rollback report for the new request.
                if (!commit) RecordConflictRollback(completedConflictRollback, true);
                WriteStatus(completedConflictOutcome == requestedOutcome ? "OK" :
                            completedConflictOutcome == "rollbackFailed" ?
                            "ERROR|CONFLICT_TUN|rollbackFailed||" :
                            "ERROR|CONFLICT_TUN|stateChanged||");
                return;
            }
            if (pendingConflictDisable == null || token != pendingConflictDisable.Token) {
                WriteStatus("ERROR|CONFLICT_TUN|stateChanged||"); return;
            }
            if (!commit) { WriteStatus(RollbackPendingConflictDisable(true)); return; }
            if (pendingConflictDisable.Age.ElapsedMilliseconds >= ConflictDisableLeaseMs) {
                string result = RollbackPendingConflictDisable();
                WriteStatus(result == "OK" ?
                    "ERROR|CONFLICT_TUN|timeout||" : result);
                return;
            }
            if (pendingConflictDisable.StartAttempted &&
                (!coreStarted || installationCoreUncertain || coreStateUncertain)) {
                WriteStatus("ERROR|CONFLICT_TUN|stateChanged||"); return;
            }
            // Committing inside Settle means a command whose deadline has already fired never
            // commits the lease or reports OK.
            activeCommand.Settle(delegate() {
                ClearConflictJournal();
                pendingConflictDisable = null;
                completedConflictToken = token;
                completedConflictOutcome = requestedOutcome; completedConflictRollback = null;
                Diagnostic("conflict-tun:committed");
                WriteStatus("OK");
            });
        }

        /// <summary>
        /// Builds a DACL with inheritance blocked that grants full control only to the built-in
        /// Administrators group and LocalSystem. The pipe name carries this process id, allows one
        /// instance, rejects remote clients and opens overlapped. The descriptor copy is freed once
        /// the pipe has been created.
        /// </summary>
        NamedPipeServerStream CreateInstallationPipe()
        {
            PipeSecurity security = new PipeSecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (string sid in new[] { "S-1-5-32-544", "S-1-5-18" })
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid),
                    PipeAccessRights.FullControl, AccessControlType.Allow));
            byte[] descriptor = security.GetSecurityDescriptorBinaryForm();
            IntPtr nativeDescriptor = Marshal.AllocHGlobal(descriptor.Length);
            try {
                Marshal.Copy(descriptor, 0, nativeDescriptor, descriptor.Length);
                PipeSecurityAttributes attributes = new PipeSecurityAttributes {
                    Length = Marshal.SizeOf(typeof(PipeSecurityAttributes)),
                    Descriptor = nativeDescriptor, Inherit = false
                };
                string path = @"\\.\pipe\MelvaniaTunInstallIdle-v1-" +
                              Process.GetCurrentProcess().Id;
                SafePipeHandle handle = CreateNamedPipe(path,
                    0x40080003u /*DUPLEX|FIRST_PIPE_INSTANCE|OVERLAPPED*/,
                    0x00000008u /*BYTE|REJECT_REMOTE_CLIENTS*/,
                    1, 1024, 1024, 1000, ref attributes);
                if (handle.IsInvalid) {
                    int error = Marshal.GetLastWin32Error();
                    handle.Dispose();
                    throw new Win32Exception(error);
                }
                try {
                    // The first flag marks the handle asynchronous, which the overlapped Begin/End
                    // calls below require.
                    return new NamedPipeServerStream(PipeDirection.InOut, true, false, handle);
                } catch {
                    handle.Dispose();
                    throw;
                }
            } finally { Marshal.FreeHGlobal(nativeDescriptor); }
        }

        void StartInstallationListener()
        {
            installationListener = new Thread(InstallationListenLoop);
            installationListener.IsBackground = true;
            installationListener.Start();
        }

        /// <summary>
        /// Cancels any pending I/O, then disposes the pipe, ignoring errors. It serves both to
        /// abort a stalled exchange and for normal cleanup.
        /// </summary>
        static void CancelInstallationPipe(NamedPipeServerStream pipe)
        {
            if (pipe == null) return;
            try { CancelIoEx(pipe.SafePipeHandle, IntPtr.Zero); } catch { }
            try { pipe.Dispose(); } catch { }
        }

        /// <summary>
        /// Sets the flag before cancelling under the gate. The listener either sees the flag before
        /// it publishes a new pipe, or has its published pipe cancelled here. The join is capped at
        /// 250 ms.
        /// </summary>
        void StopInstallationListener()
        {
            installationListenerStopping = true;
            lock (installationPipeGate) CancelInstallationPipe(installationPipe);
            try { if (installationListener != null) installationListener.Join(250); }
            catch { }
        }

        /// <summary>
        /// Returns true only when the operation finishes within the timeout and the listener is not
        /// stopping. Otherwise it cancels and disposes the pipe, so the caller's End call then
        /// fails or returns early.
        /// </summary>
        bool WaitInstallationIo(NamedPipeServerStream pipe, IAsyncResult operation, int timeout)
        {
            if (operation.AsyncWaitHandle.WaitOne(Math.Max(0, timeout)) &&
                !installationListenerStopping) return true;
            CancelInstallationPipe(pipe);
            return false;
        }

        /// <summary>
        /// Serves one client per pipe instance and creates a fresh pipe after each exchange. The
        /// connection wait checks the stop flag every 100 ms. Errors are swallowed and the loop
        /// pauses 25 ms before creating the next pipe.
        /// </summary>
        void InstallationListenLoop()
        {
            while (!installationListenerStopping) {
                NamedPipeServerStream pipe = null;
                try {
                    pipe = CreateInstallationPipe();
                    lock (installationPipeGate) {
                        if (installationListenerStopping) { pipe.Dispose(); break; }
                        installationPipe = pipe;
                    }
                    IAsyncResult connecting = pipe.BeginWaitForConnection(null, null);
                    using (System.Threading.WaitHandle waiter = connecting.AsyncWaitHandle) {
                        while (!waiter.WaitOne(100)) {
                            if (installationListenerStopping) {
                                CancelInstallationPipe(pipe);
                                return;
                            }
                        }
                        pipe.EndWaitForConnection(connecting);
                    }
                    if (!installationListenerStopping) AnswerInstallationIdle(pipe);
                } catch (Exception) {
                } finally {
                    lock (installationPipeGate) { if (installationPipe == pipe) installationPipe = null; }
                    CancelInstallationPipe(pipe);
                }
                if (!installationListenerStopping) Thread.Sleep(25);
            }
        }

        /// <summary>
        /// The client must send exactly 64 hexadecimal characters and a newline within a total of
        /// 1000 ms. Anything else closes the pipe without an answer. The reply is one JSON line of
        /// at most 1024 bytes that echoes the nonce with the host identity, idle flag and reason.
        /// </summary>
        void AnswerInstallationIdle(NamedPipeServerStream pipe)
        {
            byte[] request = new byte[65];
            int received = 0; Stopwatch timer = Stopwatch.StartNew();
            while (received < request.Length) {
                IAsyncResult read = pipe.BeginRead(request, received,
                    request.Length - received, null, null);
                using (System.Threading.WaitHandle waiter = read.AsyncWaitHandle) {
                    // Each read gets only the time left from the shared 1000 ms budget. For
                    // example, after 400 ms the next wait is 600 ms, and a negative remainder
                    // becomes 0.
                    if (!WaitInstallationIo(pipe, read, InstallationIoTimeoutMs - (int)timer.ElapsedMilliseconds)) {
                        try { pipe.EndRead(read); } catch { }
                        return;
                    }
                    int count = pipe.EndRead(read);
                    // A zero-byte read means the client closed the pipe before sending the full
                    // request.
                    if (count == 0) return;
                    received += count;
                }
            }
            if (request[64] != (byte)'\n') return;
            for (int index = 0; index < 64; index++) {
                if (!((request[index] >= '0' && request[index] <= '9') ||
                      (request[index] >= 'A' && request[index] <= 'F') ||
                      (request[index] >= 'a' && request[index] <= 'f'))) return;
            }
            string nonce = Encoding.ASCII.GetString(request, 0, 64);
            string reason = InstallationIdleReason();
            string answer = new JavaScriptSerializer { MaxJsonLength = 1024, RecursionLimit = 8 }.Serialize(
                new Dictionary<string, object>
                {
                    { "schema", 1 }, { "nonce", nonce },
                    { "hostPid", Process.GetCurrentProcess().Id },
                    { "processStartedUtcTicks", processStartedUtcTicks },
                    { "protocol", protocol },
                    { "capability", "deployment-lock-v1" },
                    { "installIdleProof", 1 },
                    { "allMutationsDeploymentLocked", true },
                    { "idle", reason == "idle" }, { "reason", reason }
                }) + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            if (bytes.Length > 1024) return;
            IAsyncResult write = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
            using (System.Threading.WaitHandle waiter = write.AsyncWaitHandle) {
                if (!WaitInstallationIo(pipe, write, InstallationIoTimeoutMs)) {
                    try { pipe.EndWrite(write); } catch { }
                    return;
                }
                pipe.EndWrite(write);
            }
        }

        /// <summary>
        /// Opens every directory from the root down to workDir, root first because the stack
        /// reverses the parent walk. Each handle is checked by ValidateReadHandle as a real
        /// directory at the expected path. All handles are disposed if any step fails.
        /// </summary>
        List<SafeFileHandle> PinInstallationRuntime()
        {
            List<SafeFileHandle> pins = new List<SafeFileHandle>();
            try {
                Stack<string> chain = new Stack<string>();
                for (DirectoryInfo directory = new DirectoryInfo(workDir);
                     directory != null; directory = directory.Parent) chain.Push(directory.FullName);
                foreach (string path in chain) {
                    SafeFileHandle handle = CreateFile(path, 0x80,
                        1 | 2, IntPtr.Zero, 3, 0x00200000 | 0x02000000, IntPtr.Zero);
                    pins.Add(handle); ValidateReadHandle(handle, path, true);
                }
                return pins;
            } catch {
                for (int index = pins.Count - 1; index >= 0; index--) pins[index].Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns a reason in priority order: pendingCommand if the gate is held, probeFailed for
        /// a stopping listener or an uncertain core, activeCore, pendingCommand for work in flight,
        /// then the first marker found in list order, and otherwise idle. For example, with only
        /// host.owner.pid present it returns ownerPresent.
        /// </summary>
        string InstallationIdleReason()
        {
            if (!Monitor.TryEnter(installationStateGate)) return "pendingCommand";
            try {
                if (installationListenerStopping)
                    return "probeFailed";
                if (installationCoreUncertain || coreStateUncertain || CoexistenceCleanupPending)
                    return "probeFailed";
                if (ready || clientCreated)
                    return "activeCore";
                if (activeCommand != null || coreMutationPending || pendingConflictDisable != null)
                    return "pendingCommand";
                // Hold the same ownership paths installation will replace
                // while checking exact markers. No timestamp or idle timeout.
                List<SafeFileHandle> pins = PinInstallationRuntime();
                try {
                    string[] names = new[] { "host.protect", "Melvania.running",
                        "arknet.running", "host.owner.pid", "host.command" };
                    string[] reasons = new[] { "protectMarker", "runningMarker",
                        "runningMarker", "ownerPresent", "pendingCommand" };
                    for (int index = 0; index < names.Length; index++) {
                        try {
                            // Only a missing file or directory counts as absent. Any other error,
                            // such as denied access, reaches the outer catch and returns
                            // probeFailed.
                            File.GetAttributes(PathFor(names[index]));
                            return reasons[index];
                        } catch (FileNotFoundException) {
                        } catch (DirectoryNotFoundException) { }
                    }
                } finally {
                    for (int index = pins.Count - 1; index >= 0; index--) pins[index].Dispose();
                }
                return "idle";
            } catch { return "probeFailed"; }
            finally { Monitor.Exit(installationStateGate); }
        }

        /// <summary>
        /// Startup replies go through Settle, so a start that has already timed out publishes
        /// nothing more. A read-only command that timed out drops its late reply, since the timeout
        /// path already answered if it was still active.
        /// </summary>
        private void WriteStatus(string value)
        {
            CommandDeadline timer = activeCommand;
            if (timer != null && timer.IsStartup) {
                timer.Settle(delegate() { WriteStatusFor(value, request, true); });
                return;
            }
            if (timer != null && timer.ReadOnly && timer.TimedOut) return;
            WriteStatusFor(value, request, true);
        }

        /// <summary>
        /// For the first reply to an open start, with metrics requested, host.startup.json is
        /// written and the report is then closed, so later replies for that id do not write it
        /// again. The host.status reply comes after, and the trace is written only once it is
        /// published.
        /// </summary>
        private void WriteStatusFor(string value, string id, bool includeMetrics)
        {
            lock (statusLock) {
                if (includeMetrics && startup != null &&
                    string.Equals(startupRequest, id, StringComparison.Ordinal))
                {
                    // A stage still recorded as in progress means the reply came mid-stage, for
                    // example a timeout during coreStart, so that stage is marked failed.
                    if (startupStage != null) {
                        startup[startupStage] = new Dictionary<string, object> {
                            { "status", "failed" },
                            { "durationMs", startupStageTimer.ElapsedMilliseconds },
                            { "success", false }
                        };
                    }
                    try {
                        Dictionary<string, object> diagnostics = DiagnosticSnapshot();
                        string detail = NativeLogSanitizer.Clean(value);
                        if (detail.Length > 2048)
                            detail = detail.Substring(0, 2048) + "...[truncated]";
                        Dictionary<string, object> report = new Dictionary<string, object> {
                            { "schemaVersion", 2 }, { "requestId", id },
                            { "hostPid", Process.GetCurrentProcess().Id },
                            { "success", value == "OK" },
                            { "durationMs", startupTimer.ElapsedMilliseconds },
                            { "stages", startup }, { "result", detail },
                            { "cleanup", cleanup }, { "diagnostics", diagnostics }
                        };
                        // The adapter identity is added only to a successful start that had a
                        // request id and a confirmed adapter.
                        if (value == "OK" && !string.IsNullOrEmpty(id) && activeTunAdapter != null)
                            report["tunAdapter"] = new Dictionary<string, object> {
                                { "id", activeTunAdapter.Id.ToString("D") },
                                { "interfaceIndex", activeTunAdapter.Index }
                            };
                        string encoded = json.Serialize(report);
                        List<string> lines = (List<string>)diagnostics["lines"];
                        // Drops the oldest diagnostic lines one at a time until the report fits in
                        // 60000 UTF-8 bytes or no lines remain.
                        while (Encoding.UTF8.GetByteCount(encoded) > 60000 && lines.Count > 0) {
                            lines.RemoveAt(0); encoded = json.Serialize(report);
                        }
                        Write("host.startup.json", encoded);
                    } catch { }
                    // The report is closed even if building or writing it failed.
                    startup = null; startupTimer = null; startupStageTimer = null;
                    startupRequest = null; startupStage = null;
                }
                // Only a deadline with the same request id is traced. A reply for another id, such
                // as a stale one, leaves the current command's trace untouched.
                CommandDeadline timer = activeCommand;
                if (timer != null && !timer.Matches(id)) timer = null;
                try {
                    WriteReply("host.status", id, value);
                    // Trace only after the parent can observe this outcome.
                    if (timer != null)
                        timer.Trace("reply-published",
                                    value.StartsWith("OK", StringComparison.Ordinal) ? "ok" : "error");
                } catch (StatusPublicationException problem) {
                    if (timer != null) timer.Trace("reply-failed", problem.InnerException.GetType().Name);
                    throw;
                }
            }
        }

        /// <summary>
        /// Prefixes REPLY|id| when an id exists and writes the file atomically. A sharing conflict
        /// is retried up to 100 more times at 5 ms intervals, about half a second. Any final
        /// failure is wrapped in StatusPublicationException.
        /// </summary>
        private void WriteReply(string file, string id, string value)
        {
            value = NativeLogSanitizer.Clean(value);
            string line = string.IsNullOrEmpty(id) ? value : "REPLY|" + id + "|" + value;
            try {
                for (int attempt = 0; ; attempt++) {
                    try {
                        ArkTunRuntimeIO.WriteAtomic(workDir, PathFor(file), line);
                        return;
                    } catch (Win32Exception problem) {
                        if (!SharingConflict(problem.NativeErrorCode) || attempt >= 100) throw;
                        Thread.Sleep(5);
                    }
                }
            } catch (Exception problem) { throw new StatusPublicationException(problem); }
        }

        /// <summary>
        /// Times one startup stage and traces its name. A bool result counts as success when true,
        /// an int when 0, and any other type always succeeds. An exception marks the stage failed.
        /// For example, clientInit returning 3 is recorded as failed but 3 is still returned.
        /// </summary>
        private T Measure<T>(string name, Func<T> action)
        {
            Stopwatch watch = Stopwatch.StartNew();
            bool success = false;
            CommandDeadline timer = activeCommand;
            if (timer != null) timer.Trace(name);
            lock (statusLock) {
                if (startup != null) {
                    startupStage = name;
                    startupStageTimer = watch;
                }
            }
            try {
                T value = action();
                success = value is bool ? (bool)(object)value : value is int ? (int)(object)value == 0 : true;
                return value;
            } finally {
                lock (statusLock) {
                    if (startup != null) {
                        startup[name] = new Dictionary<string, object> {
                            { "status", success ? "success" : "failed" },
                            { "durationMs", watch.ElapsedMilliseconds },
                            { "success", success }
                        };
                        startupStage = null;
                        startupStageTimer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Monitor locks are re-entrant, so ExecuteCore, which already holds the gate, can call
        /// this safely.
        /// </summary>
        private void StopCore(bool allowAlreadyClosedStartFailureStop = false)
        {
            lock (installationStateGate)
                StopCoreLocked(allowAlreadyClosedStartFailureStop);
        }

        /// <summary>
        /// Clears the bypass and adapter identity, releases coexistence routes (a failure here is
        /// only logged and retried later), unsubscribes logging and stops the native client, then
        /// frees the configuration buffers. The cleanup record feeds the startup report. The
        /// finally always clears ready and the running markers.
        /// </summary>
        private void StopCoreLocked(bool allowAlreadyClosedStartFailureStop = false)
        {
            appliedBypass = null;
            activeTunAdapter = null;
            Stopwatch watch = Stopwatch.StartNew();
            int? nativeCode = null;
            string nativeError = "";
            bool hadCoexistenceRoutes = coexistenceRoutes != null;
            try {
                if (coexistenceRoutes != null) {
                    try { ReleaseCoexistenceRoutes(); }
                    catch (Exception problem) { Diagnostic("coexistence-routes-release:" + problem.Message); }
                }
                if (clientCreated) {
                    try {
                        try { ArkNetNative.UnsubscribeLog(); }
                        catch (Exception problem) {
                            Diagnostic("kernel-log-unsubscribe-failed:" + problem.Message);
                        }
                        bool wasStarted = coreStarted;
                        int code = ArkNetNative.StopCore();
                        nativeCode = code;
                        if (code != 0)
                            nativeError = ArkNetNative.LastError();
                        // The client flags are cleared whatever the code. A nonzero code is
                        // recorded in the uncertainty flags instead.
                        clientCreated = false;
                        coreStarted = false;
                        if (code != 0) {
                            installationCoreUncertain = true;
                            if (!IsExpectedAlreadyClosedStartFailureStop(
                                    allowAlreadyClosedStartFailureStop, wasStarted,
                                    hadCoexistenceRoutes, code, nativeError))
                                coreStateUncertain = true;
                        }
                        // The buffers are freed only after the native stop, since the native side
                        // was given these pointers.
                        foreach (IntPtr pointer in configurationPointers) {
                            if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
                        }
                        configurationPointers.Clear();
                        if (code != 0)
                            Diagnostic("stop code=" + code + ": " + nativeError);
                    } catch {
                        installationCoreUncertain = true; coreStateUncertain = true;
                        throw;
                    }
                }
                // Second release attempt. If the first one threw, the routes are still set, and
                // this time a failure propagates to the catch below.
                if (coexistenceRoutes != null)
                    ReleaseCoexistenceRoutes();
                cleanup = new Dictionary<string, object> { { "resourcesReleased", true },
                    { "nativeCode", nativeCode }, { "durationMs", watch.ElapsedMilliseconds },
                    { "error", NativeLogSanitizer.StatusDetail(nativeError) } };
                if (!clientCreated) coreStarted = false;
                Diagnostic("core-cleanup:resourcesReleased=true nativeCode=" + nativeCode);
            } catch (Exception problem) {
                // Counts as released only when both the client and the routes are gone.
                bool released = !clientCreated && coexistenceRoutes == null;
                cleanup = new Dictionary<string, object> { { "resourcesReleased", released },
                    { "nativeCode", nativeCode }, { "durationMs", watch.ElapsedMilliseconds },
                    { "error", NativeLogSanitizer.StatusDetail(problem.Message) } };
                Diagnostic("core-cleanup:resourcesReleased=" + released + " error=" +
                           problem.Message);
                throw;
            } finally {
                ready = false;
                try { ClearRunningMarkers(); }
                catch { installationCoreUncertain = true; coreStateUncertain = true; throw; }
            }
        }

        /// <summary>
        /// True only for a failed start that had not started and had no routes, where stop returned
        /// -1 with the error "file already closed", compared trimmed and case-insensitively. That
        /// case sets only installationCoreUncertain.
        /// </summary>
        private static bool IsExpectedAlreadyClosedStartFailureStop(
            bool allowAlreadyClosedStartFailureStop, bool wasStarted,
            bool hadCoexistenceRoutes, int code, string stopError)
        {
            return allowAlreadyClosedStartFailureStop && !wasStarted &&
                !hadCoexistenceRoutes && code == -1 &&
                string.Equals((stopError ?? "").Trim(), "file already closed",
                              StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// If Release throws, the field stays set and CoexistenceCleanupPending remains true.
        /// </summary>
        private void ReleaseCoexistenceRoutes()
        {
            coexistenceRoutes.Release();
            coexistenceRoutes = null;
            Diagnostic("coexistence-routes-released");
        }

        /// <summary>
        /// Failures are only logged, so callers can go on to publish their own reply.
        /// </summary>
        private void ResetAfterFailure(bool allowAlreadyClosedStartFailureStop = false)
        {
            try {
                StopCore(allowAlreadyClosedStartFailureStop);
            } catch (Exception problem) {
                Diagnostic("cleanup exception:" + problem.Message);
            }
        }

        /// <summary>
        /// Detaches the list before disposing in reverse order, so a second call finds nothing to
        /// release.
        /// </summary>
        private void ReleaseLibraryPins()
        {
            List<SafeFileHandle> pins = libraryPins;
            libraryPins = null;
            if (pins != null)
                for (int index = pins.Count - 1; index >= 0; index--) pins[index].Dispose();
        }

        /// <summary>
        /// Pins each directory from the root down to codeDir, then the library itself, which must
        /// be a regular file with exactly one hard link at the expected final path. Any failure
        /// disposes whatever was opened.
        /// </summary>
        private List<SafeFileHandle> PinLibrary(string dll)
        {
            List<SafeFileHandle> pins = new List<SafeFileHandle>();
            try {
                Stack<string> chain = new Stack<string>();
                for (DirectoryInfo directory = new DirectoryInfo(codeDir); directory != null; directory = directory.Parent)
                    chain.Push(directory.FullName);
                foreach (string path in chain) {
                    SafeFileHandle handle = CreateFile(path, 0x80,
                        1 | 2, IntPtr.Zero, 3, 0x00200000 | 0x02000000, IntPtr.Zero);
                    pins.Add(handle);
                    ValidateReadHandle(handle, path, true);
                }
                SafeFileHandle library = OpenReadLeaf(dll);
                pins.Add(library);
                ValidateReadHandle(library, dll, false);
                return pins;
            } catch {
                for (int index = pins.Count - 1; index >= 0; index--) pins[index].Dispose();
                throw;
            }
        }

        /// <summary>
        /// The requested path must resolve, case-insensitively, to codeDir\libspeed.dll. The pins
        /// are taken once and reused. The path returned by ResolveTrustedLibrary is the one that
        /// gets loaded, and pins are dropped on failure unless the library is already loaded.
        /// </summary>
        private string VerifyLibrary(string requested)
        {
            string expected = Path.Combine(codeDir, "libspeed.dll");
            if (!string.Equals(Path.GetFullPath(requested), expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("TUN_UNTRUSTED_LIBRARY_PATH");
            if (libraryPins == null) libraryPins = PinLibrary(expected);
            try {
                return ArkTunNativeSecurity.ResolveTrustedLibrary(requested, codeDir);
            } catch { if (!loaded) ReleaseLibraryPins(); throw; }
        }

        /// <summary>
        /// Loads once per process and requires the pins taken by VerifyLibrary. On a load failure,
        /// the Win32 code and message go into loadError and false is returned, without throwing.
        /// </summary>
        private bool LoadValidatedLibrary(string dll)
        {
            if (loaded) return true;
            if (libraryPins == null) throw new IOException("TUN_UNTRUSTED_LIBRARY_IDENTITY");
            // Searching only System32 and the already-pinned, validated codeDir
            // avoids inheriting an unrelated directory or mutable SetDllDirectory state.
            if (!ArkNetNative.SetDefaultDllDirectories(0x00000400 | 0x00000800))
                throw new IOException("TUN_UNTRUSTED_DLL_SEARCH");
            if (ArkNetNative.AddDllDirectory(codeDir) == IntPtr.Zero)
                throw new IOException("TUN_UNTRUSTED_DLL_DIRECTORY");
            if (ArkNetNative.LoadLibraryEx(dll, IntPtr.Zero, 0x00000800 | 0x00000400 | 0x00000100) == IntPtr.Zero) {
                int code = Marshal.GetLastWin32Error();
                loadError = "DLL_LOAD_FAILED:" + code + "|" + new Win32Exception(code).Message;
                return false;
            }
            loaded = true;
            return true;
        }

        /// <summary>
        /// True while a client exists or any protection or running marker is present, because
        /// warming must not race a live or starting core.
        /// </summary>
        private bool WarmBlocked()
        {
            if (ready || clientCreated) return true;
            foreach (string name in new[] { "host.protect", "Melvania.running", "arknet.running" }) {
                string path = PathFor(name);
                try { File.GetAttributes(path); ArkTunNativeSecurity.AssertNoReparse(path); return true; }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
            }
            return false;
        }

        /// <summary>
        /// Like Measure, but it writes into a separate stage map. Any non-bool result, such as the
        /// verified path string, counts as success.
        /// </summary>
        private T MeasureWarm<T>(Dictionary<string, object> stages, string name,
                                 Func<T> action)
        {
            Stopwatch watch = Stopwatch.StartNew();
            bool success = false;
            try {
                T value = action();
                success = !(value is bool) || (bool)(object)value;
                return value;
            } finally {
                stages[name] = new Dictionary<string, object> {
                    { "durationMs", watch.ElapsedMilliseconds },
                    { "success", success }
                };
            }
        }

        /// <summary>
        /// Checks for blocking state before taking the deployment lock, again after, and again
        /// after verification, returning OK|DEFERRED whenever a core has appeared. A null lock
        /// means another holder, since the wait is zero. ArmIdleWarm switches the deadline to the
        /// 10 s exiting kind.
        /// </summary>
        private string WarmDllResult(Dictionary<string, object> stages)
        {
            if (WarmBlocked()) return "OK|DEFERRED";
            using (IDisposable exclusion = ArkTunNativeDeployment.AcquireDeploymentLock(0, false)) {
                if (exclusion == null || WarmBlocked()) return "OK|DEFERRED";
                if (activeCommand == null) throw new IOException("TUN_COMMAND_CONTEXT_REQUIRED");
                activeCommand.ArmIdleWarm();
                string dll = MeasureWarm(stages, "fullVerification", delegate() {
                    return VerifyLibrary(Path.Combine(codeDir, "libspeed.dll"));
                });
                if (WarmBlocked()) return "OK|DEFERRED";
                if (!MeasureWarm(stages, "dllLoad", delegate() {
                    return LoadValidatedLibrary(dll);
                })) throw new IOException("TUN_DLL_LOAD_FAILED");
                return "OK|WARMED";
            }
        }

        /// <summary>
        /// Always writes host.warmup.json and then a status, warmed, deferred or
        /// ERROR|TUN_DLL_WARMUP_FAILED. The pins are released unless the library actually loaded.
        /// </summary>
        private void WarmDll()
        {
            Stopwatch watch = Stopwatch.StartNew();
            var stages = new Dictionary<string, object>();
            string value = "ERROR|TUN_DLL_WARMUP_FAILED";
            try { value = WarmDllResult(stages); }
            catch (Exception problem) { Diagnostic("dll-warmup-failed:" + problem.Message); }
            finally { if (!loaded) ReleaseLibraryPins(); }
            string result = value == "OK|WARMED" ? "warmed" :
                value == "OK|DEFERRED" ? "deferred" : "failed";
            try {
                Write("host.warmup.json", json.Serialize(new Dictionary<string, object> {
                    { "requestId", request }, { "hostPid", Process.GetCurrentProcess().Id },
                    { "result", result }, { "success", result == "warmed" },
                    { "durationMs", watch.ElapsedMilliseconds }, { "stages", stages }
                }));
            } catch { }
            WriteStatus(value);
        }

        /// <summary>
        /// Returns true at once for an already initialized client. The configuration strings are
        /// tracked for freeing after stop. clientCreated is set before NewConfig, so a failing or
        /// throwing init still goes through a native stop in ResetAfterFailure. A failed log
        /// subscription is only logged.
        /// </summary>
        private bool InitializeValidatedLibrary(string dll)
        {
            if (ready) return true;
            loadError = "DLL_NOT_FOUND";
            if (!File.Exists(dll)) return false;
            if (!Measure("dllLoad", delegate() { return LoadValidatedLibrary(dll); })) return false;
            SingConfig cfg = new SingConfig();
            cfg.data_path = ArkNetNative.AllocUtf8(stateDir);
            cfg.log_level = ArkNetNative.AllocUtf8("info");
            configurationPointers.Add(cfg.data_path);
            configurationPointers.Add(cfg.log_level);
            cfg.log_max_size = 2; cfg.log_max_backups = 3; cfg.log_enabled = 0;
            // TLS verification is relaxed only when host.tls_insecure contains exactly "1".
            cfg.tls_insecure = ReadOptional("host.tls_insecure") == "1" ? 1 : 0;
            try {
                clientCreated = true;
                int code = Measure("clientInit", delegate() { return ArkNetNative.NewConfig(ref cfg); });
                if (code != 0) {
                    loadError = "INIT_FAILED:" + code + "|" + ArkNetNative.LastError();
                    ResetAfterFailure();
                    return false;
                }
            } catch (Exception problem) {
                loadError = "INIT_FAILED:|" + problem.Message;
                ResetAfterFailure();
                return false;
            }
            try {
                ArkNetNative.SubscribeLog(Path.Combine(stateDir, "Melvania-callback.log"), PathFor("host.log_enabled"));
            } catch (Exception problem) { Diagnostic("kernel log subscription failed:" + problem.Message); }
            ready = true;
            return true;
        }

        /// <summary>
        /// Zero publishes OK and, for a resetting non-start command, clears lastStartRequest so a
        /// later CANCEL_START for the earlier start becomes a no-op. Otherwise the reply is
        /// ERROR|SING:code|detail, where the detail falls back to the code. For example, -3 with no
        /// error text gives "ERROR|SING:-3|-3".
        /// </summary>
        private void NativeResult(int result, bool reset, bool allowAlreadyClosedStartFailureStop = false)
        {
            if (result == 0) {
                if (reset && activeCommand != null && !activeCommand.IsStartup)
                    lastStartRequest = null;
                WriteStatus("OK"); return;
            }
            string detail = ArkNetNative.LastError();
            if (string.IsNullOrWhiteSpace(detail)) detail = result.ToString();
            Diagnostic("native-command-failed:SING:" + result + "|" + detail);
            if (reset) ResetAfterFailure(allowAlreadyClosedStartFailureStop);
            WriteStatus("ERROR|SING:" + result + "|" + detail);
        }

        /// <summary>
        /// The startup report is opened before any lock, so even a BUSY reply for a start writes
        /// host.startup.json. The deployment lock is tried with no wait, and a throw or a null lock
        /// answers TUN_DEPLOYMENT_BUSY. coreMutationPending covers both the acquisition and the
        /// execution.
        /// </summary>
        private void Execute(string command)
        {
            RefreshDiagnosticSetting();
            if (activeCommand != null) activeCommand.Trace("received");
            if (IsStart(command)) BeginStartup();
            if (RequiresDeploymentLock(command)) {
                coreMutationPending = true;
                try {
                    IDisposable deploymentLock;
                    try { deploymentLock = ArkTunNativeDeployment.AcquireDeploymentLock(0, false); }
                    catch (Exception) {
                        WriteStatus("ERROR|TUN_DEPLOYMENT_BUSY");
                        return;
                    }
                    using (deploymentLock) {
                        if (deploymentLock == null) {
                            WriteStatus("ERROR|TUN_DEPLOYMENT_BUSY");
                            return;
                        }
                        lock (installationStateGate) { ExecuteCore(command); }
                    }
                } finally { coreMutationPending = false; }
            } else {
                lock (installationStateGate) { ExecuteCore(command); }
            }
        }

        /// <summary>
        /// The order of checks matters. CANCEL_START, commit, rollback and START_WITH_CONFLICT are
        /// handled before the pending-lease guard, so they still work while a lease is open. Other
        /// deployment-locked commands and WARM_DLL are refused with commandBusy during a lease.
        /// </summary>
        void ExecuteCore(string command)
        {
            // CANCEL_START|id|pid|filetime. A cancel aimed at another host instance, or at
            // anything but the last start, answers OK without acting. For example, a cancel for
            // request "5" after start "6" changes nothing.
            if (command.StartsWith("CANCEL_START|", StringComparison.Ordinal)) {
                string[] parts = command.Split('|');
                if (parts.Length != 4 || !IsRequestId(parts[1])) {
                    WriteStatus("ERROR|BAD_COMMAND"); return;
                }
                if (parts[2] + "|" + parts[3] != hostInstance || parts[1] != lastStartRequest) {
                    WriteStatus("OK"); return;
                }
                try {
                    // With a lease open, rollback also stops a core started under it. A failed
                    // rollback is reported and lastStartRequest stays set.
                    if (pendingConflictDisable != null) {
                        string rollback = RollbackPendingConflictDisable(true);
                        if (rollback != "OK") {
                            WriteStatus(rollback); return;
                        }
                    } else {
                        StopCore();
                    }
                    lastStartRequest = null; WriteStatus("OK");
                } catch (StatusPublicationException) {
                    throw;
                } catch (Exception problem) { WriteStatus("ERROR|STOP_FAILED:" + problem.Message); }
                return;
            }
            if (command.StartsWith("COMMIT_CONFLICT_TUN|", StringComparison.Ordinal)) {
                FinishConflictDisable(command, true);
                return;
            }
            if (command.StartsWith("ROLLBACK_CONFLICT_TUN|", StringComparison.Ordinal)) {
                FinishConflictDisable(command, false);
                return;
            }
            // START_WITH_CONFLICT|token|rest runs as START|rest once the lease matches, is fresh
            // and the core is clean. For example, "START_WITH_CONFLICT|<32 hex>|lib|cfg" becomes
            // Start("START|lib|cfg").
            if (command.StartsWith("START_WITH_CONFLICT|", StringComparison.Ordinal)) {
                string[] parts = command.Split(new[] { '|' }, 3);
                Guid token;
                PendingConflictDisable pending = pendingConflictDisable;
                // No caller owns a retained conflict lease for the live core.
                if (parts.Length != 3 || !Guid.TryParseExact(parts[1], "N", out token) ||
                    pending == null || token != pending.Token ||
                    coreStarted || installationCoreUncertain || coreStateUncertain ||
                    CoexistenceCleanupPending) {
                    WriteStatus("ERROR|CONFLICT_TUN|stateChanged||");
                    return;
                }
                if (pending.Age.ElapsedMilliseconds >= ConflictDisableLeaseMs) {
                    string result = RollbackPendingConflictDisable();
                    WriteStatus(result == "OK" ?
                        "ERROR|CONFLICT_TUN|timeout||" : result);
                    return;
                }
                pending.StartAttempted = true;
                Start("START|" + parts[2]);
                return;
            }
            if (pendingConflictDisable != null &&
                (RequiresDeploymentLock(command) || command == "WARM_DLL")) {
                WriteStatus("ERROR|CONFLICT_TUN|commandBusy||");
                return;
            }
            // The queued form of the core-state query. Unlike the sideband, it waits its turn and
            // always returns a state.
            if (command == "CORE_STATE") {
                WriteStatus(CoreStateStatus());
                return;
            }
            if (command == "WARM_DLL") { WarmDll(); return; }
            if (command == "STOP" || command.StartsWith("STOP|", StringComparison.Ordinal)) {
                try { StopCore(); lastStartRequest = null; WriteStatus("OK"); }
                catch (StatusPublicationException) { throw; }
                catch (Exception problem) { WriteStatus("ERROR|STOP_FAILED:" + problem.Message); }
                return;
            }
            // Takes REPAIR_TUN|seq|targets, or REPAIR_TUN|seq|targets|SAFE for the confirmed form,
            // which is refused while a core or protection is active. The numeric sequence is
            // echoed in every reply. For example, "REPAIR_TUN|7|a,b" gives "OK|7" or
            // "ERROR|TUN_RESIDUE_ACTIVE_ROUTE|7".
            if (command.StartsWith("REPAIR_TUN|", StringComparison.Ordinal)) {
                string[] tokens = command.Split('|'); string sequence = tokens.Length > 1 ? tokens[1] : "";
                bool confirmed = tokens.Length == 4 && tokens[3] == "SAFE";
                try {
                    if ((tokens.Length != 3 && !confirmed) || !Regex.IsMatch(sequence, "^[0-9]+$")) throw new IOException("BAD_COMMAND");
                    if (confirmed && (coreStarted || installationCoreUncertain || coreStateUncertain ||
                        CoexistenceCleanupPending || Exists("host.protect"))) {
                        throw new IOException("TUN_RESIDUE_BUSY");
                    }
                    bool complete = ArkTunNativeAdapters.Repair(tokens[2].Split(','), confirmed);
                    WriteStatus((complete ? "OK|" : "ERROR|TUN_RESIDUE_ACTIVE_ROUTE|") + sequence);
                } catch (StatusPublicationException) { throw; }
                catch { WriteStatus("ERROR|REPAIR_FAILED|" + sequence); }
                return;
            }
            // Takes BEGIN_CONFLICT_TUN|cancel|token|targets or
            // DISABLE_CONFLICT_TUN|cancel|targets. Only BEGIN journals the adapters through the
            // callback and can open a lease. The token must be new, which means it cannot be the
            // last completed one.
            bool beginConflict = command.StartsWith("BEGIN_CONFLICT_TUN|", StringComparison.Ordinal);
            if (beginConflict || command.StartsWith("DISABLE_CONFLICT_TUN|", StringComparison.Ordinal)) {
                if (coreStarted || installationCoreUncertain || coreStateUncertain ||
                    CoexistenceCleanupPending || Exists("host.protect")) {
                    WriteStatus("ERROR|CONFLICT_TUN|stateChanged||"); return;
                }
                string[] parts = command.Split(new[] { '|' }, beginConflict ? 4 : 3);
                Guid token = Guid.Empty;
                long monotonicCancel;
                // The targets are always the last field, as a comma-separated list.
                if (parts.Length != (beginConflict ? 4 : 3) || !long.TryParse(parts[1], out monotonicCancel) ||
                    (beginConflict && (!Guid.TryParseExact(parts[2], "N", out token) || token == Guid.Empty ||
                                       token == completedConflictToken))) {
                    WriteStatus("ERROR|CONFLICT_TUN|invalidTarget||"); return;
                }
                List<ArkTunNativeAdapters.DisabledAdapter> disabled;
                Action<List<ArkTunNativeAdapters.DisabledAdapter>> saveTarget = beginConflict ?
                    delegate(List<ArkTunNativeAdapters.DisabledAdapter> adapters) {
                        SaveConflictJournal(token, adapters);
                    } : (Action<List<ArkTunNativeAdapters.DisabledAdapter>>)null;
                string result = ArkTunNativeAdapters.DisableConflicts(
                    parts[parts.Length - 1].Split(','), monotonicCancel, beginConflict,
                    out disabled, saveTarget);
                // An OK result with no adapters disabled opens no lease. BEGIN then records the
                // token as already rolled back, and the reply stays the unmodified result.
                if (beginConflict && result == "OK" && disabled.Count > 0) {
                    pendingConflictDisable = new PendingConflictDisable(token, disabled);
                    Diagnostic("conflict-tun:pending count=" + disabled.Count);
                    result = "OK|PENDING";
                } else if (beginConflict) {
                    completedConflictToken = token;
                    completedConflictRollback = null;
                    completedConflictOutcome = result.StartsWith(
                        "ERROR|CONFLICT_TUN|rollbackFailed|", StringComparison.Ordinal) ?
                        "rollbackFailed" : "rolledBack";
                    if (completedConflictOutcome == "rolledBack")
                        ClearConflictJournal();
                }
                WriteStatus(result);
                return;
            }
            // Only acknowledges; Execute has already refreshed the diagnostic setting.
            if (command == "LOGS") { WriteStatus("OK"); return; }
            if (command.StartsWith("START|", StringComparison.Ordinal)) { Start(command); return; }
            // BYPASS|base64. Bad encoding answers BAD_COMMAND, and no client answers NOT_STARTED.
            // Text identical to what a certain, started core already has skips the native call.
            // appliedBypass is cleared before the call and set again only after success on a
            // started, certain core.
            if (command.StartsWith("BYPASS|", StringComparison.Ordinal)) {
                string bypass;
                try {
                    bypass = DecodeBypass(command.Substring(7));
                } catch { WriteStatus("ERROR|BAD_COMMAND"); return; }
                if (!ready) { DiagnosticCoreState("not-started", "BYPASS"); WriteStatus("ERROR|NOT_STARTED"); return; }
                if (coreStarted &&
                    !coreStateUncertain &&
                    string.Equals(appliedBypass, bypass, StringComparison.Ordinal))
                {
                    activeCommand.Trace("native-skipped", "already-applied");
                    WriteStatus("OK"); return;
                }
                if (coexistenceRoutes != null) { WriteStatus("ERROR|TUN_COEXISTENCE_ACTIVE"); return; }
                appliedBypass = null;
                try {
                    activeCommand.Trace("native-enter");
                    int bypassResult;
                    try { bypassResult = ArkNetNative.UpdateBypass(bypass); }
                    catch { activeCommand.Trace("native-return", "exception"); throw; }
                    activeCommand.Trace("native-return",
                                        bypassResult == 0 ? "ok" : "error");
                    if (bypassResult == 0 && coreStarted && !coreStateUncertain)
                        appliedBypass = bypass;
                    NativeResult(bypassResult, false);
                } catch (EntryPointNotFoundException) {
                    WriteStatus("ERROR|BYPASS_UNSUPPORTED");
                } catch (StatusPublicationException) {
                    throw;
                } catch (Exception problem) {
                    WriteStatus("ERROR|BYPASS_FAILED:" +
                                NativeLogSanitizer.StatusDetail(problem.Message));
                }
                return;
            }
            // PROBE|timeoutMs|url. The timeout must be 1 to 10000 ms and the URL absolute http or
            // https with a host and no separators. A result of 0 gives OK|PROBE_204, -1 gives
            // PROBE_FAILED and anything else PROBE_UNAVAILABLE. For example, 5 gives
            // "ERROR|PROBE_UNAVAILABLE|SING:5|detail".
            if (command.StartsWith("PROBE|", StringComparison.Ordinal)) {
                string[] parts = command.Split(new[] { '|' }, 3);
                int timeout;
                Uri target;
                if (parts.Length != 3 || !int.TryParse(parts[1], out timeout) ||
                    timeout <= 0 || timeout > WarmupTimeoutMs ||
                    !Uri.TryCreate(parts[2], UriKind.Absolute, out target) ||
                    (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) ||
                    string.IsNullOrEmpty(target.Host) || parts[2].IndexOfAny(new[] { '|', '\r', '\n' }) >= 0) {
                    WriteStatus("ERROR|BAD_COMMAND"); return;
                }
                if (!ready) { WriteStatus("ERROR|NOT_STARTED"); return; }
                try {
                    int probeResult = ArkNetNative.Probe(parts[2], timeout);
                    string error = probeResult == 0 ? "" :
                        NativeLogSanitizer.StatusDetail(ArkNetNative.LastError());
                    WriteStatus(probeResult == 0 ? "OK|PROBE_204" :
                        (probeResult == -1 ? "ERROR|PROBE_FAILED" : "ERROR|PROBE_UNAVAILABLE") +
                        "|SING:" + probeResult + "|" + error);
                } catch (EntryPointNotFoundException) {
                    WriteStatus("ERROR|PROBE_UNSUPPORTED");
                } catch (StatusPublicationException) {
                    throw;
                } catch (Exception problem) {
                    string detail = NativeLogSanitizer.StatusDetail(problem.Message);
                    Diagnostic("probe-unavailable:" + detail);
                    WriteStatus("ERROR|PROBE_UNAVAILABLE|EXCEPTION|" + detail);
                }
                return;
            }
            // PROTECT, MODE and NODE invalidate the applied bypass and reset the core after a
            // failure. TRAFFIC and URLTEST only read, and they leave the core running when they
            // fail.
            if (command == "PROTECT" || command.StartsWith("MODE|", StringComparison.Ordinal) ||
                command.StartsWith("NODE|", StringComparison.Ordinal) || command == "TRAFFIC" ||
                command == "URLTEST" || command.StartsWith("URLTEST|", StringComparison.Ordinal)) {
                if (!ready) {
                    if (command == "PROTECT")
                        DiagnosticCoreState("not-started", "PROTECT");
                    WriteStatus("ERROR|NOT_STARTED");
                    return;
                }
                bool invalidatesBypass = command == "PROTECT" ||
                    command.StartsWith("MODE|", StringComparison.Ordinal) ||
                    command.StartsWith("NODE|", StringComparison.Ordinal);
                if (invalidatesBypass && coexistenceRoutes != null) {
                    WriteStatus("ERROR|TUN_COEXISTENCE_ACTIVE"); return;
                }
                if (invalidatesBypass)
                    appliedBypass = null;
                try {
                    if (command == "PROTECT") {
                        NativeResult(ArkNetNative.SwitchProtect(), true);
                    } else if (command.StartsWith("MODE|", StringComparison.Ordinal)) {
                        NativeResult(ArkNetNative.SwitchMode(command.Substring(5).Trim()), true);
                    } else if (command.StartsWith("NODE|", StringComparison.Ordinal)) {
                        // The path must be exactly switch-node.json in the work directory.
                        // server_port must parse as 1 to 65535, otherwise BAD_COMMAND.
                        string path = ConfigurationPath(command.Substring(5).Trim(), "switch-node.json");
                        if (!File.Exists(path)) { WriteStatus("ERROR|CONFIG_NOT_FOUND"); return; }
                        Dictionary<string, object> node;
                        try { node = Object(json.DeserializeObject(RuntimeRead(path, 1048576))); }
                        catch { throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); }
                        int port; if (!int.TryParse(Text(node, "server_port"), out port) || port < 1 || port > 65535) throw new IOException("BAD_COMMAND");
                        NativeResult(ArkNetNative.SwitchNode(
                            Text(node, "proxy_type"), Text(node, "server_host"), Text(node, "server_domain"), port,
                            Text(node, "security"), Text(node, "password"), Text(node, "reality_server_name"),
                            Text(node, "reality_public_key"), Text(node, "reality_short_id"), Text(node, "mode"),
                            Text(node, "tls_server_name"), Text(node, "node_list")), true);
                    } else if (command == "TRAFFIC") {
                        long up, down;
                        int traffic = ArkNetNative.ReadTraffic(out up, out down);
                        if (traffic != 0) NativeResult(traffic, false);
                        else WriteStatus("OK|" + up + "|" + down);
                    } else {
                        long delay;
                        // Plain "URLTEST" passes an empty argument, and "URLTEST|name" passes the
                        // text after the separator, trimmed.
                        int urlTestResult = ArkNetNative.UrlTest(command.Length > 7 ? command.Substring(8).Trim() : "", out delay);
                        if (urlTestResult != 0) NativeResult(urlTestResult, false);
                        else WriteStatus("OK|" + delay);
                    }
                } catch (StatusPublicationException) { throw; }
                catch (Exception problem) {
                    Diagnostic("native-command-failed:" + problem.Message);
                    if (invalidatesBypass) ResetAfterFailure();
                    WriteStatus("ERROR|START_FAILED:" + problem.Message);
                }
                return;
            }
            // An empty command gets no reply, and an unknown one gets BAD_COMMAND.
            if (command.Length > 0) WriteStatus("ERROR|BAD_COMMAND");
        }

        /// <summary>
        /// Pre-fills all nine stages as notExecuted, so the report shows how far a failed start
        /// got.
        /// </summary>
        private void BeginStartup()
        {
            lock (statusLock) {
                startupTimer = Stopwatch.StartNew();
                startupRequest = request;
                startupStage = null;
                startupStageTimer = null;
                startup = new Dictionary<string, object>();
                cleanup = null;
                foreach (string name in new[] { "commandValidation", "fullVerification",
                    "configurationPath", "priorCoreStop", "dllLoad", "clientInit", "configurationRead",
                    "coreStart", "runningPublication" })
                    startup[name] = new Dictionary<string, object> { { "status", "notExecuted" } };
            }
        }

        /// <summary>
        /// The pins are released unless the library was loaded, even when the start fails.
        /// </summary>
        private void Start(string command)
        {
            try { StartCore(command); }
            finally { if (!loaded) ReleaseLibraryPins(); }
        }

        /// <summary>
        /// Calls the firewall callback at most once, for the first tun inbound whose stack is
        /// system, mixed or unset. A failure is logged with its HRESULT and does not stop the
        /// start.
        /// </summary>
        private void EnsureSystemStackFirewall(Dictionary<string, object> configuration)
        {
            if (ensureSystemStackFirewall == null) return;
            object value;
            if (!configuration.TryGetValue("inbounds", out value)) return;
            var inbounds = value as System.Collections.IEnumerable;
            if (inbounds == null || inbounds is string) return;
            foreach (object item in inbounds) {
                var inbound = item as Dictionary<string, object>;
                if (inbound == null || Text(inbound, "type") != "tun") continue;
                string stack = Text(inbound, "stack");
                if (stack != "system" && stack != "mixed" && stack != "") continue;
                try { ensureSystemStackFirewall(); }
                catch (Exception problem) {
                    Diagnostic("system-stack-firewall-failed:0x" +
                               problem.HResult.ToString("X8"));
                }
                return;
            }
        }

        /// <summary>
        /// Format: START|library|config[|bypassBase64[|requireBypass]]. The steps run in order,
        /// each measured: validation, library verification, config path, prior-core stop, client
        /// init, config sanitizing, optional bypass, profile preparation and native start with
        /// adapter capture, then publication. lastStartRequest is set only once the inputs are
        /// valid.
        /// </summary>
        private void StartCore(string command)
        {
            string[] parts; string library, config;
            CommandDeadline trace = activeCommand;
            try {
                parts = Measure("commandValidation", delegate() {
                    string[] value = command.Split('|');
                    // Needs 3 to 5 fields. For example, "START|lib|cfg|QUJD|1" has five, and the
                    // last field must be "0" or "1".
                    if (value.Length < 3 || value.Length > 5) throw new IOException("BAD_COMMAND");
                    // Decoded here only so that a malformed bypass fails validation before any
                    // core is touched.
                    if (value.Length >= 4) DecodeBypass(value[3]);
                    if (value.Length == 5 && value[4] != "0" && value[4] != "1") throw new IOException("BAD_COMMAND");
                    return value;
                });
            } catch (Exception problem) { WriteStatus("ERROR|" + problem.Message); return; }
            try {
                library = Measure("fullVerification", delegate() { return VerifyLibrary(parts[1]); });
                config = Measure("configurationPath", delegate() {
                    string path = ConfigurationPath(parts[2], "config.json");
                    if (!File.Exists(path)) throw new IOException("CONFIG_NOT_FOUND");
                    return path;
                });
            } catch (Exception problem) { WriteStatus("ERROR|" + problem.Message); return; }
            lastStartRequest = request;
            try { Measure("priorCoreStop", delegate() { StopCore(); return 0; }); }
            catch (Exception problem) { WriteStatus("ERROR|STOP_FAILED:" + problem.Message); return; }
            try {
                if (!InitializeValidatedLibrary(library)) {
                    Diagnostic("native-init-failed:" + loadError);
                    WriteStatus("ERROR|" + loadError);
                    return;
                }
                string safe = Measure("configurationRead", delegate() {
                    return SafeConfiguration(RuntimeRead(config, 16777216), stateDir);
                });
                string startupBypass = null;
                if (parts.Length >= 4) {
                    try {
                        string bypass = DecodeBypass(parts[3]);
                        int bypassResult = ArkNetNative.UpdateBypass(bypass);
                        if (bypassResult != 0) {
                            NativeResult(bypassResult, true);
                            return;
                        }
                        startupBypass = bypass;
                    } catch (EntryPointNotFoundException) {
                        // A library without the bypass export is tolerated unless the caller
                        // required bypass with "1" or the sanitized config references the
                        // bypass-list rule set.
                        if ((parts.Length == 5 && parts[4] == "1") ||
                            safe.IndexOf("\"bypass-list\"", StringComparison.Ordinal) >= 0) {
                            ResetAfterFailure(); WriteStatus("ERROR|BYPASS_UNSUPPORTED"); return;
                        }
                    }
                }
                // Prepare returns the native JSON and optional coexistence routes, which are
                // refused during a conflict lease. The capture snapshot must be taken before
                // StartJson so that adapters that already exist are excluded. Failures while
                // parsing or preparing are swallowed and leave capture null.
                int start = Measure("coreStart", delegate() {
                    ArkTunStartupImplementation.CoexistenceRoutes routes;
                    string native = ArkTunStartupImplementation.ArkTunStartupProfile.Prepare(
                        safe, stateDir, configurationPointers, out routes);
                    if (routes != null) {
                        if (pendingConflictDisable != null)
                            throw new IOException("TUN_COEXISTENCE_CONFLICT_LEASE");
                        routes.ValidateBeforeStart();
                    }
                    TunAdapterCapture capture = null;
                    // Adapter confirmation runs for any command with a request id, or for every
                    // start from protocol 47 up.
                    bool confirmAdapter = !string.IsNullOrEmpty(request) ||
                                          protocol >= ProtectionAdapterIdentityProtocol;
                    if (confirmAdapter || ensureSystemStackFirewall != null) {
                        if (trace != null) trace.Trace("adapter-preparation-enter");
                        try {
                            var prepared = Object(json.DeserializeObject(native));
                            EnsureSystemStackFirewall(prepared);
                            if (confirmAdapter)
                                capture = TunAdapterCapture.Begin(prepared, pendingConflictDisable);
                        } catch { }
                    }
                    // Refuses to start while another adapter already holds the shared speed-tun
                    // alias.
                    if (capture != null && capture.SharedAliasAlreadyActive)
                        throw new IOException("TUN_SHARED_ALIAS_ACTIVE");
                    if (trace != null) trace.Trace("native-start-enter");
                    int nativeStart = ArkNetNative.StartJson(native);
                    if (trace != null)
                        trace.Trace("native-start-return", nativeStart == 0 ? "ok" : "error");
                    // Routes need the exact adapter within 2 s. They are stored before Install so
                    // that ResetAfterFailure releases them if Install or anything later throws.
                    if (nativeStart == 0 && routes != null) {
                        if (capture == null)
                            throw new IOException("TUN_COEXISTENCE_ARK_ADAPTER_MISSING");
                        TunAdapterIdentity exactAdapter = capture.Confirm(null, 2000);
                        if (exactAdapter == null)
                            throw new IOException("TUN_COEXISTENCE_ARK_ADAPTER_NOT_READY");
                        coexistenceRoutes = routes;
                        int interfaceIndex = coexistenceRoutes.Install(exactAdapter.Id, exactAdapter.Index);
                        activeTunAdapter = exactAdapter;
                        appliedBypass = startupBypass;
                        Diagnostic("coexistence-routes-installed:interfaceIndex=" +
                                   interfaceIndex + " count=" + coexistenceRoutes.Count);
                    }
                    // Without routes, confirmation is best effort, limited to 250 ms, and a null
                    // or exception leaves the adapter unknown.
                    if (nativeStart == 0 && capture != null && routes == null) {
                        if (trace != null) trace.Trace("adapter-confirm-enter");
                        try { activeTunAdapter = capture.Confirm(null); } catch { }
                        if (trace != null)
                            trace.Trace("adapter-confirm-return",
                                        activeTunAdapter == null ? "unknown" : "confirmed");
                    }
                    return nativeStart;
                });
                // A failed native start resets the core. The already-closed stop result counts as
                // expected only when no conflict lease is open.
                if (start != 0) { NativeResult(start, true, pendingConflictDisable == null); return; }
                // Setting coreStarted, writing Melvania.running and sending the OK reply all
                // happen inside Settle. A start whose deadline already fired never records a
                // running core or publishes success.
                activeCommand.Settle(delegate() {
                    coreStarted = true;
                    Measure<int>("runningPublication", delegate() { Write("Melvania.running", "1"); return 0; });
                    WriteStatusFor("OK", request, true);
                    DiagnosticCoreState("start-completed", "START");
                });
            } catch (StatusPublicationException) {
                throw;
            } catch (Exception problem) {
                Diagnostic("native-start-failed:" + problem.Message);
                ResetAfterFailure();
                WriteStatus("ERROR|START_FAILED:" + problem.Message);
            }
        }

        /// <summary>
        /// Requires a rooted path with no colon past the drive letter, which rejects stream-style
        /// suffixes. It must resolve, case-insensitively, to expectedName in the work directory.
        /// For example, "C:\w\config.json:x" is rejected.
        /// </summary>
        private string ConfigurationPath(string requested, string expectedName)
        {
            ArkTunNativeSecurity.AssertNoReparse(workDir);
            if (string.IsNullOrEmpty(requested) || !Path.IsPathRooted(requested) || requested.IndexOf(':', 2) >= 0)
                throw new IOException("TUN_UNTRUSTED_CONFIG_PATH");
            string path = Path.GetFullPath(requested);
            if (!string.Equals(path, PathFor(expectedName), StringComparison.OrdinalIgnoreCase))
                throw new IOException("TUN_UNTRUSTED_CONFIG_PATH");
            ArkTunNativeSecurity.AssertNoReparse(path);
            return path;
        }

        /// <summary>
        /// Accepts at most 524288 decoded bytes of strictly valid UTF-8 with no NUL character. Any
        /// violation throws, including the FormatException from bad base64.
        /// </summary>
        private static string DecodeBypass(string encoded)
        {
            byte[] bytes = Convert.FromBase64String(encoded);
            if (bytes.Length > 524288) throw new IOException("BAD_COMMAND");
            string value = new UTF8Encoding(false, true).GetString(bytes);
            if (value.IndexOf('\0') >= 0) throw new IOException("BAD_COMMAND");
            return value;
        }

        private static Dictionary<string, object> Object(object value)
        {
            Dictionary<string, object> output = value as Dictionary<string, object>;
            if (output == null) throw new IOException("TUN_UNTRUSTED_CONFIG_JSON");
            return output;
        }
        /// <summary>
        /// Missing and null values give "", and other values use invariant formatting. For example,
        /// 443 becomes "443".
        /// </summary>
        private static string Text(Dictionary<string, object> value, string name)
        {
            object item; return value.TryGetValue(name, out item) && item != null ?
                Convert.ToString(item, CultureInfo.InvariantCulture) : "";
        }
        /// <summary>
        /// The state directory must be rooted. Parses the JSON, rewrites or rejects path-bearing
        /// keys, forces info-level logging when a log grant is required, points cache_file at
        /// state\cache.db, and returns the re-serialized JSON.
        /// </summary>
        public static string SafeConfiguration(string source, string state)
        {
            if (string.IsNullOrWhiteSpace(state) || !Path.IsPathRooted(state))
                throw new IOException("TUN_UNTRUSTED_CONFIG_STATE");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 100 };
            Dictionary<string, object> root;
            try { root = Object(serializer.DeserializeObject(source)); }
            catch { throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); }
            VisitConfiguration(root, "", state);
            object value;
            if (ArkTunRuntimeIO.RequiresLogGrant) {
                if (!root.TryGetValue("log", out value)) { value = new Dictionary<string, object>(); root["log"] = value; }
                Dictionary<string, object> log = Object(value);
                log["disabled"] = false; log["level"] = "info";
            }
            if (!root.TryGetValue("experimental", out value)) { value = new Dictionary<string, object>(); root["experimental"] = value; }
            Dictionary<string, object> experimental = Object(value);
            if (!experimental.TryGetValue("cache_file", out value)) { value = new Dictionary<string, object>(); experimental["cache_file"] = value; }
            Object(value)["path"] = Path.Combine(state, "cache.db");
            return serializer.Serialize(root);
        }
        /// <summary>
        /// Walks the JSON tree, building lowercase dotted locations with "[]" for array items, such
        /// as route.rule_set[].path. It rewrites the cache path, drops log.output, and redirects
        /// the bypass-list rule-set path. Process-path rules and transport paths pass untouched and
        /// are not descended into. Other path-like keys are rejected, and everything else is
        /// visited recursively.
        /// </summary>
        static void VisitConfiguration(object value, string location, string state)
        {
            if (value == null || value is string || value is ValueType) return;
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            if (dictionary == null) {
                var values = value as System.Collections.IEnumerable;
                if (!(value is System.Collections.IEnumerable)) throw new IOException("TUN_UNTRUSTED_CONFIG_JSON");
                foreach (object item in values) VisitConfiguration(item, location + "[]", state);
                return;
            }
            foreach (string key in new List<string>(dictionary.Keys)) {
                string normalized = key.ToLowerInvariant();
                string path = location.Length == 0 ? normalized : location + "." + normalized;
                // Comparisons use the lowercased location, but the original key is what gets
                // replaced or removed.
                if (path == "experimental.cache_file.path") dictionary[key] = Path.Combine(state, "cache.db");
                else if (path == "log.output") dictionary.Remove(key);
                else if (path == "route.rule_set[].path") {
                    if (!(dictionary[key] is string)) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH");
                    if (Text(dictionary, "tag") == "bypass-list") dictionary[key] = Path.Combine(state, "bypass.json");
                } else if (!Regex.IsMatch(path, @"^route\.rules\[\](\.rules\[\])*\.(process_path|process_path_regex)$")
                    && path != "outbounds[].transport.path" && path != "inbounds[].transport.path") {
                    if (path == "dns.servers[].path") {
                        // Only h3/https servers may carry a path; it names an
                        // HTTP request path, not a host file. Accept only an
                        // origin-form URI path ("" or "/etc").
                        string dnsPath = dictionary[key] as string;
                        string serverType = Text(dictionary, "type");
                        // For example, with type https, "" and "/dns-query" pass, while "//x",
                        // "/a:b" and "dns-query" fail. Any path on a server of another type fails.
                        if ((serverType != "https" && serverType != "h3") ||
                            dnsPath == null || (dnsPath.Length != 0 &&
                             (!dnsPath.StartsWith("/", StringComparison.Ordinal) ||
                              dnsPath.StartsWith("//", StringComparison.Ordinal) ||
                              Regex.IsMatch(dnsPath, @"[\\:\x00-\x20\x7f#]"))))
                            throw new IOException("TUN_UNTRUSTED_CONFIG_PATH:" + path);
                        continue;
                    }
                    // The key name is matched on its own. For example, "cache_path",
                    // "working_directory" and "paths" are rejected, while "xpath" is not, because
                    // the suffix must follow "_" or start the name.
                    bool pathLike = Regex.IsMatch(normalized, @"(^|_)(path|paths|directory|directories|output|outputs)$") ||
                        Array.IndexOf(new[] { "external_ui", "external_ui_download_url", "command", "executable", "script", "plugin", "plugin_opts", "acme" }, normalized) >= 0;
                    if (pathLike) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH:" + path);
                    VisitConfiguration(dictionary[key], path, state);
                }
            }
        }
        /// <summary>
        /// Maps an invalid handle with error 2 to FileNotFoundException and any other error to
        /// Win32Exception. It rejects reparse points, files with other than one hard link, and a
        /// file/directory mismatch. The final path, stripped of its \\?\ or \\?\UNC\ prefix, must
        /// match the expected one. For example, "\\?\C:\w\a" compares as "C:\w\a".
        /// </summary>
        private static void ValidateReadHandle(SafeFileHandle handle, string expected, bool directory)
        {
            if (handle.IsInvalid) {
                int error = Marshal.GetLastWin32Error();
                if (error == 2) throw new FileNotFoundException("CONFIG_NOT_FOUND", expected);
                throw new Win32Exception(error);
            }
            FileInformation info;
            if (!GetFileInformationByHandle(handle, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            const uint reparse = 0x00000400, directoryAttribute = 0x00000010;
            if ((info.Attributes & reparse) != 0 || (!directory && info.Links != 1))
                throw new IOException("TUN_UNTRUSTED_RUNTIME_LINK");
            if ((info.Attributes & directoryAttribute) != 0 != directory)
                throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
            StringBuilder finalName = new StringBuilder(32768);
            uint length = GetFinalPathNameByHandle(handle, finalName, (uint)finalName.Capacity, 0);
            // A zero length means failure, and a length that reaches the capacity means the name
            // did not fit.
            if (length == 0 || length >= finalName.Capacity) throw new IOException("TUN_UNTRUSTED_RUNTIME_HANDLE");
            string actual = finalName.ToString();
            if (actual.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                actual = @"\\" + actual.Substring(8);
            else if (actual.StartsWith(@"\\?\", StringComparison.Ordinal))
                actual = actual.Substring(4);
            if (!string.Equals(actual.TrimEnd('\\'), expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }

        /// <summary>
        /// Reads only files directly inside workDir, pinning each directory from workDir up to the
        /// root while the read lasts. The size limit is checked against the byte length before any
        /// read. An encrypted host.launch.log reads as "", so the diagnostic writer does not seed
        /// its batch with it.
        /// </summary>
        private string RuntimeRead(string path, int limit)
        {
            string requested = Path.GetFullPath(path);
            if (!string.Equals(Path.GetDirectoryName(requested), workDir, StringComparison.OrdinalIgnoreCase))
                throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
            List<SafeFileHandle> pins = new List<SafeFileHandle>();
            try {
                for (DirectoryInfo directory = new DirectoryInfo(workDir); directory != null; directory = directory.Parent) {
                    SafeFileHandle current = CreateFile(directory.FullName, 0x80, 1 | 2, IntPtr.Zero, 3,
                        0x00200000 | 0x02000000, IntPtr.Zero);
                    pins.Add(current);
                    ValidateReadHandle(current, directory.FullName, true);
                }
                using (SafeFileHandle handle = OpenReadLeaf(requested)) {
                    ValidateReadHandle(handle, requested, false);
                    using (FileStream stream = new FileStream(handle, FileAccess.Read)) {
                        if (stream.Length > limit) throw new IOException("TUN_UNTRUSTED_RUNTIME_SIZE");
                        if (Path.GetFileName(requested) == "host.launch.log" && ArkEncryptedLog.HasMagic(stream)) return "";
                        using (System.IO.StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
                    }
                }
            } finally {
                for (int index = pins.Count - 1; index >= 0; index--) pins[index].Dispose();
            }
        }

        /// <summary>
        /// Treats the Win32 access-denied, sharing-violation and lock-violation codes as transient
        /// conflicts worth retrying.
        /// </summary>
        private static bool SharingConflict(int error)
        {
            return error == 5 || error == 32 || error == 33;
        }

        /// <summary>
        /// Returns false for a missing file or a sharing conflict, so the caller polls again. Other
        /// failures propagate to the caller.
        /// </summary>
        private bool TryReadCommand(string file, int limit, out string value)
        {
            value = "";
            try { value = Read(file, limit); return true; }
            catch (FileNotFoundException) { return false; }
            catch (Win32Exception problem) {
                if (!SharingConflict(problem.NativeErrorCode)) throw;
                return false;
            }
        }

        /// <summary>
        /// Retries sharing conflicts up to 50 more times at 5 ms intervals, roughly 250 ms. A
        /// missing file throws FileNotFoundException at once, and other errors throw
        /// Win32Exception.
        /// </summary>
        private static SafeFileHandle OpenReadLeaf(string path)
        {
            for (int attempt = 0; ; attempt++) {
                SafeFileHandle handle = CreateFile(path, 0x80000000, 1,
                    IntPtr.Zero, 3, 0x00200000 | 0x00000080, IntPtr.Zero);
                if (!handle.IsInvalid) return handle;
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                if (error == 2) throw new FileNotFoundException("CONFIG_NOT_FOUND", path);
                if (!SharingConflict(error) || attempt >= 50) throw new Win32Exception(error);
                Thread.Sleep(5);
            }
        }
    }
}
