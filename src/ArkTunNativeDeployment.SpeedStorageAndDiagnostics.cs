/*
 * Walks legacy runtime and per-user update-cache directories and pairs each old file or
 * subdirectory with a destination under the new work and elevated roots, passing the pairs to
 * DirectoryGroup, DataFiles, InactiveFile and FileEntry. The visit mode decides whether
 * destination directories are created (Migrate only) and whether the recorded directories are
 * visited afterwards. The remaining classes are diagnostic recorders: each starts its stages as
 * "notExecuted", then stores a status and a millisecond duration per stage in dictionaries that
 * are returned as report details. NativeInstallationShellInspector opens a shell process, runs its
 * identity checks through ShellIdentityDiagnostic, classifies the shell, and can hand the open
 * handles and a deferred recheck to the caller through ShellIdentityObservation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

public static partial class ArkTunNativeDeployment {
    private sealed partial class SpeedStorage {
        /// <summary>
        /// Nests the runtime directory inside its parent's group. The second delegate given to each
        /// DirectoryGroup calls AssertAcl on that same directory: the parent with true and no sid,
        /// the runtime directory with false and the user sid. Branded state files and four fixed
        /// names are passed to DataFiles, then every Transient and SpeedRuntimeSettings name goes
        /// to InactiveFile.
        /// </summary>
        private void RuntimeFiles() {
            DirectoryGroup(Path.GetDirectoryName(oldWork), "runtimeParent", delegate() {
            DirectoryGroup(oldWork, "runtime", delegate() {
            DataFiles(oldWork, "runtime", work, BrandedStateFiles());
            DataFiles(
                oldWork,
                "runtime",
                work,
                new string[] { "config.json", "config-mixed.json", "debug.log", "host.launch.log" }
            );
            // Each name keeps its file name in work and gets a label prefixed with "runtime-"; for
            // example "state.tmp" targets work\state.tmp under the label "runtime-state.tmp".
            foreach (string name in Transient) {
                InactiveFile(
                    oldWork,
                    "runtime",
                    name,
                    Path.Combine(work, name),
                    "runtime-" + name
                );
            }
            foreach (string name in SpeedRuntimeSettings) {
                InactiveFile(
                    oldWork,
                    "runtime",
                    name,
                    Path.Combine(work, name),
                    "runtime-" + name
                );
            }
            }, delegate() {
            ArkTunNativeSecurity.AssertAcl(oldWork, false, sid);
            });
            }, delegate() {
            ArkTunNativeSecurity.AssertAcl(Path.GetDirectoryName(oldWork), true, null);
            });
        }
        /// <summary>
        /// The target directory stays pinned for the whole method. Both checkpoint.lock files are
        /// locked before anything is mapped, and the lock flag is true only in Migrate.
        /// checkpoint.lock itself is mapped last, with no target, after both locks have been
        /// released but while the directory is still pinned.
        /// </summary>
        private void CacheScope(string from, string key, string to) {
            using (var scope = ArkTunNativeSecurity.PinSpeedDirectory(to, out _)) {
            string source = Path.Combine(from, "checkpoint.lock");
            string target = Path.Combine(to, "checkpoint.lock");
            using (ArkTunNativeSecurity.LockSpeedCheckpoint(source,
                visit == SpeedVisit.Migrate)) using (ArkTunNativeSecurity.LockSpeedCheckpoint(target,
                visit == SpeedVisit.Migrate)) {
            // If the destination already has verified.json, the source verified.json is mapped
            // onto it; otherwise it targets speed-verified-history.json. The same verified path is
            // checked again for release directories below.
            string verified = Path.Combine(to, "verified.json");
            FileEntry(
                from,
                key,
                "verified.json",
                File.Exists(verified)
                    ? verified
                    : Path.Combine(to, "speed-verified-history.json"),
                true);
            foreach (string nested in Directory.GetDirectories(from)) {
                string name = Path.GetFileName(nested);
                bool pending = name == "pending";
                // The whole name must be "release-" followed by at least one ASCII letter or
                // digit: "release-abc123" matches, but "release-" and "release-1.2" do not. Any
                // other subdirectory except "pending" is skipped.
                if (pending || Regex.IsMatch(name, @"\Arelease-[a-zA-Z0-9]+\z")) {
                    DirectoryGroup(nested, key + "/" + name, delegate() {
                    string item = Path.Combine(to, name);
                    // Only Migrate creates the destination subdirectory; other visits map entries
                    // without creating anything.
                    if (visit == SpeedVisit.Migrate) Directory.CreateDirectory(item);
                    if (pending) {
                    string checkpoint = Path.Combine(item, "checkpoint.json");
                    string partial = Path.Combine(item, "package.partial");
                    bool ownsCheckpoint = File.Exists(checkpoint);
                    bool ownsPartial = File.Exists(partial);
                    // When only one of the pair already exists in the destination and the source
                    // copy of that file is missing or hashes differently, the other file is
                    // redirected to a "speed-" name. When both files exist, or neither does, the
                    // default names are used.
                    if (ownsCheckpoint && !ownsPartial && !SameSpeedFile(nested, checkpoint))
                        partial = Path.Combine(item, "speed-package.partial");
                    if (ownsPartial && !ownsCheckpoint && !SameSpeedFile(nested, partial))
                        checkpoint = Path.Combine(item, "speed-checkpoint.json");
                    FileEntry(nested, key + "/" + name, "package.partial", partial, true);
                    FileEntry(nested, key + "/" + name, "checkpoint.json", checkpoint, true);
                    } else {
                    string executable = Path.Combine(item, "Melvania-Update.exe");
                    // With verified.json present at the destination and no executable there yet,
                    // the target becomes "Melvania-Update.exe.legacy-speed".
                    if (File.Exists(verified) && !File.Exists(executable))
                        executable += ".legacy-speed";
                    // Both source executable names map to the same destination path.
                    foreach (string fileName in new string[] {
                    "Melvania-Update.exe", "Speed-Update.exe"
                    }) FileEntry(nested, key + "/" + name, fileName, executable, true);
                    }
                    }, null);
                }
            }
            }
            FileEntry(from, key, "checkpoint.lock", null, false);
            }
        }

        /// <summary>
        /// Looks in sourceRoot for a file with the target's file name; for example, a target of
        /// item\checkpoint.json is compared with sourceRoot\checkpoint.json. The result is true
        /// only when that file exists and both hashes are equal.
        /// </summary>
        private static bool SameSpeedFile(string sourceRoot, string target) {
            string source = Path.Combine(sourceRoot, Path.GetFileName(target));
            return File.Exists(source)
                && ArkTunNativeSecurity.Hash(source) == ArkTunNativeSecurity.Hash(target);
        }
        /// <summary>
        /// The per-user cache directory name is derived from the sid, for example
        /// "update-cache-S-1-5-21-…". Each layout under it is paired with
        /// broker\Melvania-updates-v1\&lt;scope&gt; in the elevated root. ACLs are asserted on the
        /// old elevated root and the user cache directory through the groups' second delegates.
        /// </summary>
        private void CacheFiles() {
            string userCache = "update-cache-" + sid;
            string scope = SpeedCacheScope();
            DirectoryGroup(oldElevated, "elevated", delegate() {
            string cache = Path.Combine(oldElevated, userCache);
            DirectoryGroup(cache, "userCache", delegate() {
            foreach (string layout in SpeedCacheLayouts()) {
                string layoutRoot = Path.Combine(cache, layout);
                string from = Path.Combine(layoutRoot, scope);
                // A layout whose scope directory is gone is still walked when the receipt already
                // records "scope/<layout>". Otherwise it is skipped and does not count toward the
                // break below.
                if (!Directory.Exists(from)
                    && !receipt.Directories.ContainsKey("scope/" + layout)) continue;
                DirectoryGroup(layoutRoot, "layout/" + layout, delegate() {
                DirectoryGroup(from, "scope/" + layout, delegate() {
                string broker = Path.Combine(elevated, userCache);
                // The broker is pinned and its ACL checked before anything under it is created.
                // The parent and then the scope directory are each created only in Migrate, and
                // each is pinned before CacheScope runs inside it.
                using (ArkTunNativeSecurity.PinSpeedDirectory(broker, out _)) {
                ArkTunNativeSecurity.AssertAcl(broker, false, sid);
                string to = Path.Combine(broker, "Melvania-updates-v1", scope);
                string parent = Path.GetDirectoryName(to);
                if (visit == SpeedVisit.Migrate) Directory.CreateDirectory(parent);
                using (ArkTunNativeSecurity.PinSpeedDirectory(parent, out _)) {
                if (visit == SpeedVisit.Migrate) Directory.CreateDirectory(to);
                CacheScope(from, "scope/" + layout, to);
                }
                }
                }, null);
                }, null);
                // In Migrate with RetryBeforeFallback set, only the first layout that was not
                // skipped is processed.
                if (visit == SpeedVisit.Migrate && RetryBeforeFallback) break;
            }
            }, delegate() {
                ArkTunNativeSecurity.AssertAcl(cache, false, sid);
            });
            }, delegate() {
            ArkTunNativeSecurity.AssertAcl(oldElevated, false, sid);
            });
        }

        /// <summary>
        /// When the receipt is cache-only, service and runtime files are skipped. Migrate stops
        /// after mapping. Other visits reverse the recorded directory list, so later-recorded
        /// directories are visited first, and set Found when any VisitEmptySpeedDirectory call
        /// returns true. Reverse works in place, so each further call to Run flips the stored order
        /// again.
        /// </summary>
        internal void Run(bool includeCache = true) {
            if (!receipt.CacheOnly) {
                ServiceFiles();
                RuntimeFiles();
            }
            if (includeCache) CacheFiles();
            if (visit == SpeedVisit.Migrate) return;
            directories.Reverse();
            foreach (KeyValuePair<string, string> pair in directories) TryObject(delegate() {
                if (ArkTunNativeSecurity.VisitEmptySpeedDirectory(
                    pair.Key,
                    pair.Value,
                    visit == SpeedVisit.Clean
                ))
                    Found = true;
            }, false);
        }
    }
/// <summary>
/// Records the early preflight probes. reason starts as "probeFailed" and stage as the first stage,
/// so a report taken before any Check names serviceState and probeFailed.
/// </summary>
internal sealed class InstallationPreflightDiagnostic {
    internal static readonly string[] Stages = new string[] {
        "serviceState", "nativeHostCandidates", "legacyShellCandidates", "runtimeMarkers"
    };
    private readonly Dictionary<string, long> durations = new Dictionary<string, long>();
    private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
    private string serviceState;
    private string marker;
    private string reason = "probeFailed";
    private string stage = Stages[0];
    internal Dictionary<string, object> Shells;
    internal InstallationPreflightDiagnostic() {
        foreach (string name in Stages) statuses[name] = "notExecuted";
    }
    internal void ServiceState(bool stopped) { serviceState = stopped ? "stoppedOrAbsent" : "runningOrPending"; }
    /// <summary>
    /// The stage is set before the action runs, so on failure earlyStage names the failing probe. A
    /// false result stores blockedReason, while an exception is swallowed, stores "probeFailed" and
    /// returns false. The duration is stored in finally on every path.
    /// </summary>
    internal bool Check(string name, string blockedReason, Func<bool> action) {
        stage = name;
        Stopwatch clock = Stopwatch.StartNew();
        try {
            if (!action()) { reason = blockedReason; statuses[name] = "failed"; return false; }
            statuses[name] = "success";
            return true;
        } catch (Exception) {
            reason = "probeFailed";
            statuses[name] = "failed";
            return false;
        }
        finally { durations[name] = clock.ElapsedMilliseconds; }
    }
    internal void Marker(string name) { marker = name; }
    /// <summary>
    /// Overwrites any reason left by a failed Check and clears the marker, so a completed run
    /// reports only idle or runningServiceCandidate.
    /// </summary>
    internal void Complete(bool stopped) {
        reason = stopped ? "idle" : "runningServiceCandidate";
        stage = "completed";
        marker = null;
    }
    /// <summary>
    /// The two dictionaries are copied, so later Check calls do not change a report already
    /// returned. Optional keys appear only once they have been set.
    /// </summary>
    internal Dictionary<string, object> Details() {
        Dictionary<string, object> value = new Dictionary<string, object> {
            { "earlyReason", reason }, { "earlyStage", stage },
            { "earlyStageDurationsMs", new Dictionary<string, long>(durations) },
            { "earlyStageStatuses", new Dictionary<string, string>(statuses) }
        };
        if (serviceState != null) value["earlyServiceState"] = serviceState;
        if (marker != null) value["earlyMarker"] = marker;
        if (Shells != null) value["shellCandidates"] = Shells;
        return value;
    }
}
/// <summary>
/// Dispose clears ReleaseIdentity before invoking it, so the release runs at most once even if
/// Dispose is called again or the action throws.
/// </summary>
internal sealed class ShellIdentityObservation : IDisposable {
    internal bool Excluded;
    internal bool AdmissibleWhileLegacyIsFenced;
    internal bool AdmissibleForCleanInstall;
    internal Dictionary<string, object> Diagnostic;
    internal Action ConfirmIdentity;
    internal Action ReleaseIdentity;
    public void Dispose() {
        Action action = ReleaseIdentity;
        ReleaseIdentity = null;
        if (action != null) action();
    }
}
internal sealed class ShellCandidateObservation {
    internal bool EnumerationComplete;
    internal bool SafeToContinue;
    internal bool SafeWithLegacyFence;
    internal bool SafeWithCleanInstall;
    internal string Verdict;
    internal string Reason;
    internal int Count;
    internal Dictionary<string, object> Report;
}
public sealed class OwnedReadOnlyAuxiliary {
    public int pid { get; set; }
    public string created { get; set; }
    public string image { get; set; }
    public string role { get; set; }
}
/// <summary>
/// The candidates array is a snapshot of the list, but each candidate's stage dictionaries are
/// shared with its AuxiliaryCandidateDiagnostic.
/// </summary>
internal sealed class AuxiliaryDiagnostic {
    internal readonly List<Dictionary<string, object>> Candidates = new List<Dictionary<string, object>>();
    internal Dictionary<string, object> Details() {
        return new Dictionary<string, object> {
            { "schema", 1 }, { "parentStage", "nativePreparation" },
            { "durationScope", "overlappingDetail" }, { "stageDurationScope", "leaf" },
            { "candidates", Candidates.ToArray() },
            { "derivedMetricsScope", "doNotAddToTotal" }
        };
    }
}
/// <summary>
/// The total stopwatch starts at construction, so durationMs covers the time from creation to
/// Finish, including gaps between steps.
/// </summary>
internal sealed class AuxiliaryCandidateDiagnostic {
    internal static readonly string[] Stages = new string[] {
        "registration", "processOpen", "creationIdentity", "imagePath", "parentIdentity",
        "commandRole", "binaryHash", "liveness"
    };
    internal string Role;
    internal string Reason = "probeFailed";
    private readonly string parentStage;
    private readonly Dictionary<string, long> times = new Dictionary<string, long>();
    private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
    private readonly Stopwatch total = Stopwatch.StartNew();
    private Stopwatch clock;
    private string stage;
    internal AuxiliaryCandidateDiagnostic(string parent) {
        parentStage = parent;
        foreach (string name in Stages) statuses[name] = "notExecuted";
    }
    /// <summary>
    /// Closes the current stage as a success and starts timing the next one. For example,
    /// Step("registration") then Step("processOpen") stores registration's time as success; a later
    /// Finish(pid, false) marks processOpen failed, and stages never stepped stay "notExecuted".
    /// </summary>
    internal void Step(string name) {
        if (stage != null) { times[stage] = clock.ElapsedMilliseconds; statuses[stage] = "success"; }
        stage = name;
        clock = Stopwatch.StartNew();
    }
    /// <summary>
    /// Creates the shared auxiliaryDiagnostic on first use. Candidates beyond the 64th are dropped,
    /// but the current stage is still closed. The times and statuses dictionaries are stored by
    /// reference, not copied.
    /// </summary>
    internal void Finish(int id, bool success) {
        if (stage != null) {
            times[stage] = clock.ElapsedMilliseconds;
            statuses[stage] = success ? "success" : "failed";
        }
        if (auxiliaryDiagnostic == null) auxiliaryDiagnostic = new AuxiliaryDiagnostic();
        if (auxiliaryDiagnostic.Candidates.Count < 64)
            auxiliaryDiagnostic.Candidates.Add(new Dictionary<string, object> {
                { "pid", id }, { "role", Role ?? "unknown" },
                { "classification", success ? "ownedReadOnlyHelper" : Reason },
                { "observationParentStage", parentStage },
                { "status", success ? "success" : "failed" },
                { "durationMs", total.ElapsedMilliseconds },
                { "stageDurationsMs", times },
                { "stageStatuses", statuses }
            });
    }
}
/// <summary>
/// Each inspection has a 1500 ms budget, counted from construction and checked only before a stage
/// starts, so a running stage is never cut short.
/// </summary>
internal sealed class ShellIdentityDiagnostic {
    internal static readonly string[] Stages = new string[] {
        "processOpen", "creationIdentity", "imageIdentity", "imageAcl", "tokenIdentity",
        "commandLine", "coreModules", "identityRecheck"
    };
    private readonly Dictionary<string, long> times = new Dictionary<string, long>();
    private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
    private readonly Stopwatch total = Stopwatch.StartNew();
    internal string Image = "unavailable", Token = "unavailable", Module = "unavailable",
        Invocation = "unavailable", Reason = "identityUnavailable",
        ScriptPath;
    internal bool NoProfile, NonInteractive;
    internal bool LegacyDetected;
    private long finalRecheckMs;
    internal ShellIdentityDiagnostic() {
        foreach (string name in Stages) statuses[name] = "notExecuted";
    }
    /// <summary>
    /// For example, if 1600 ms have passed when "commandLine" would start, it throws
    /// TUN_SHELL_INSPECTION_BUDGET without running, and commandLine stays "notExecuted". A detected
    /// legacy reason is not overwritten by budgetExceeded. The action's own exceptions still
    /// propagate after its time and failed status are stored.
    /// </summary>
    internal T Run<T>(string stage, Func<T> action) {
        if (total.ElapsedMilliseconds > 1500) {
            if (!LegacyDetected) Reason = "budgetExceeded";
            throw new IOException(
                "TUN_SHELL_INSPECTION_BUDGET"
            );
        }
        Stopwatch clock = Stopwatch.StartNew();
        bool success = false;
        try { T value = action(); success = true; return value; }
        finally {
            times[stage] = clock.ElapsedMilliseconds;
            statuses[stage] = success ? "success" : "failed";
        }
    }
    internal void Run(string stage, Action action) { Run<int>(stage, delegate() {
        action(); return 0; }); }
    /// <summary>
    /// Freezes the total once inspection ends. Time spent in later final rechecks is kept
    /// separately in finalRecheckMs.
    /// </summary>
    internal void Stop() { total.Stop(); }
    /// <summary>
    /// Not subject to the budget. The time is added to any earlier identityRecheck time: 5 ms from
    /// the first recheck plus 3 ms here reports 8 ms.
    /// </summary>
    internal void FinalRecheck(Action action) {
        Stopwatch clock = Stopwatch.StartNew();
        bool success = false;
        try { action(); success = true; } finally {
            long elapsed = clock.ElapsedMilliseconds;
            finalRecheckMs += elapsed;
            long aggregate;
            times.TryGetValue("identityRecheck", out aggregate);
            times["identityRecheck"] = aggregate + elapsed;
            statuses["identityRecheck"] = success ? "success" : "failed";
        }
    }
    /// <summary>
    /// Legacy detection overrides the classification passed in. identityStatus is "verified" only
    /// for verifiedNonPrivilegedShell, and durationMs adds the final-recheck time to the frozen
    /// total.
    /// </summary>
    internal Dictionary<string, object> Result(int pid, string shell, string classification) {
        if (LegacyDetected) {
            classification = "legacyHostCandidate";
            Reason = Module == "loaded" ? "legacyHostCandidate" : "legacyInvocation";
        }
        Dictionary<string, object> value = ShellIdentity(
            pid,
            shell,
            classification,
            Image,
            Token,
            Module
        );
        value["reason"] = Reason;
        value["contractScope"] = ShellContractScope;
        value["identityStatus"] = classification == "verifiedNonPrivilegedShell"
            ? "verified" : "unavailable";
        value["invocationMode"] = Invocation;
        value["noProfile"] = NoProfile;
        value["nonInteractive"] = NonInteractive;
        value["durationMs"] = total.ElapsedMilliseconds + finalRecheckMs;
        value["stageDurationScope"] = "leaf";
        value["stageDurationsMs"] = times;
        value["stageStatuses"] = statuses;
        return value;
    }
}
private sealed class ShellPrimaryToken {
    internal string Identity, Fingerprint;
    internal bool NonPrivilegedUser;
}
private sealed class NativeInstallationShellInspector :
    IInstallationShellProofInspector,
    IInstallationShellInspector {
    private readonly bool verifyCleanOrigins;
    internal NativeInstallationShellInspector() : this(false) {}
    /// <summary>
    /// With verifyCleanOrigins false, the default, CleanShellOrigin is never called and no shell
    /// can be admissible for a clean install.
    /// </summary>
    internal NativeInstallationShellInspector(bool verifyCleanOrigins) {
        this.verifyCleanOrigins = verifyCleanOrigins;
    }
    /// <summary>
    /// Every Process object is disposed even if reading an Id throws; only the ids are returned.
    /// </summary>
    public int[] ProcessIds(string shell) {
        Process[] candidates = Process.GetProcessesByName(shell);
        List<int> values = new List<int>();
        try {
            foreach (Process candidate in candidates) values.Add(candidate.Id);
        }
        finally { foreach (Process candidate in candidates) candidate.Dispose(); }
        return values.ToArray();
    }
    /// <summary>
    /// Disposing the observation at once releases any handles it was given, so this path returns
    /// the report without a usable proof.
    /// </summary>
    public Dictionary<string, object> Inspect(
        int pid,
        string shell
    ) {
        using (ShellIdentityObservation observation = InspectWithProof(pid, shell))
            return observation.Diagnostic;
    }
    /// <summary>
    /// Runs the identity stages in order, classifies the shell, and when the shell is excluded or
    /// admissible, passes ConfirmIdentity and the handle release to the caller, who must Dispose
    /// the observation. In every other case the handles are released in the finally block here.
    /// </summary>
    public ShellIdentityObservation InspectWithProof(
        int pid,
        string shell
    ) {
        ShellIdentityDiagnostic diagnostic = new ShellIdentityDiagnostic();
        List<SafeFileHandle> pins = new List<SafeFileHandle>();
        IntPtr process = IntPtr.Zero;
        List<SafeFileHandle> originPins = new List<SafeFileHandle>();
        string origin = null;
        string parentToken = null;
        IntPtr parentProcess = IntPtr.Zero;
        string classification = "unreadableShell";
        bool transferred = false;
        ShellIdentityObservation observation = new ShellIdentityObservation();
        // Pins are disposed in reverse order, origin pins first. The handles are closed in
        // finally, so they close even if a pin's Dispose throws, and they are zeroed so a second
        // call does nothing.
        Action release = delegate() {
            try {
                for (int index = originPins.Count - 1; index >= 0; index--)
                    originPins[index].Dispose();
                for (int index = pins.Count - 1; index >= 0; index--)
                    pins[index].Dispose();
            } finally {
                if (parentProcess != IntPtr.Zero) {
                    CloseHandle(parentProcess);
                    parentProcess = IntPtr.Zero;
                }
                if (process != IntPtr.Zero) {
                    CloseHandle(process);
                    process = IntPtr.Zero;
                }
            }
        };
        try {
            process = diagnostic.Run("processOpen", delegate() {
                // A zero handle becomes a native error, which ends inspection through the catch
                // blocks below.
                IntPtr opened = OpenProcess(
                    0x00101010u,
                    false,
                    pid
                );
                if (opened == IntPtr.Zero) throw NativeError();
                return opened;
            });
            long created = 0;
            diagnostic.Run("creationIdentity", delegate() {
                long exited, kernel, user;
                // created is kept for every later recheck. A zero-timeout wait must return
                // WAIT_TIMEOUT, meaning the process has not exited; otherwise the process counts
                // as changed.
                if (!GetProcessTimes(
                    process,
                    out created,
                    out exited,
                    out kernel,
                    out user
                ) || WaitForSingleObject(process, 0) != 0x00000102)
                    throw new IOException("TUN_SHELL_PROCESS_CHANGED");
            });
            string image = diagnostic.Run("imageIdentity", delegate() {
                string value = ShellImagePath(process);
                diagnostic.Image = ShellImageClass(value, shell);
                return value;
            });
            // An "otherPath" image is still ACL-checked when it has an additional pwsh layout on a
            // fixed drive; every other classified image is always ACL-checked.
            bool additionalLayout = diagnostic.Image == "otherPath"
                && IsAdditionalPwshLayout(image, shell)
                && ShellDriveType(Path.GetPathRoot(image))
                    == DriveFixed;
            bool checkImageAcl = diagnostic.Image != "otherPath"
                || additionalLayout;
            if (checkImageAcl) diagnostic.Run("imageAcl", delegate() {
                PinShellImage(image, pins);
                // Eligibility comes from the image identity. The ACL keeps it
                // protected until the module snapshot has been rechecked.
                if (additionalLayout) diagnostic.Image = "protectedPwsh";
            });
            ShellPrimaryToken token = diagnostic.Run("tokenIdentity", delegate() {
                ShellPrimaryToken value = ReadShellPrimaryToken(process);
                diagnostic.Token = value.Identity;
                return value;
            });
            // The arguments are kept so that recheck can compare them with a fresh read.
            string[] arguments = null;
            bool invocation = false;
            diagnostic.Run("commandLine", delegate() {
                arguments = ShellArguments(process);
                invocation = ClassifyShellInvocation(
                    arguments,
                    image,
                    diagnostic
                );
            });
            diagnostic.Module = diagnostic.Run("coreModules", delegate() {
                return ShellModules(pid, created);
            });
            if (diagnostic.Module == "loaded") diagnostic.LegacyDetected = true;
            // Throws TUN_SHELL_PROCESS_CHANGED if the creation time, liveness, image path
            // (compared case-insensitively), token fingerprint or arguments differ, or if modules
            // are now loaded while any admissible flag is set. Pins and any parent origin are
            // confirmed too. On its first run all flags are still false, so newly loaded modules
            // only mark the shell as legacy.
            Action recheck = delegate() {
                string observedModules = ShellModules(pid, created);
                if (observedModules == "loaded") {
                    diagnostic.LegacyDetected = true;
                    diagnostic.Module = "loaded";
                }
                long observedCreatedAt, observedExited, observedKernel, observedUser;
                if (!GetProcessTimes(process, out observedCreatedAt, out observedExited,
                    out observedKernel, out observedUser) || observedCreatedAt != created
                    || WaitForSingleObject(process, 0) != 0x00000102
                    || !String.Equals(
                        image,
                        ShellImagePath(process),
                        StringComparison.OrdinalIgnoreCase
                    ) || ReadShellPrimaryToken(process).Fingerprint
                        != token.Fingerprint
                    || (observedModules == "loaded"
                        && (
                            observation.Excluded
                            || observation.AdmissibleWhileLegacyIsFenced
                            || observation.AdmissibleForCleanInstall))
                    || !SameShellArguments(arguments, ShellArguments(process)))
                    throw new IOException("TUN_SHELL_PROCESS_CHANGED");
                if (checkImageAcl) ConfirmShellPins(image, pins);
                if (origin != null) ConfirmShellPins(origin, originPins);
                if (parentProcess != IntPtr.Zero
                    && (WaitForSingleObject(parentProcess, 0) != 0x00000102
                    || ReadShellPrimaryToken(parentProcess).Fingerprint != parentToken
                    || !SameMigrationPath(origin, ShellImagePath(parentProcess))))
                    throw new IOException("TUN_SHELL_PROCESS_CHANGED");
            };
            diagnostic.Run("identityRecheck", recheck);
            if (diagnostic.LegacyDetected) {
                classification = "legacyHostCandidate";
                diagnostic.Reason = diagnostic.Module == "loaded"
                    ? "legacyHostCandidate"
                    : "legacyInvocation";
            } else if (!invocation || diagnostic.Image == "otherPath") {
                classification = "noLegacyEvidence";
                if (diagnostic.Reason != "unsupportedShellMode")
                    diagnostic.Reason = "candidateUnknown";
            } else {
                // A non-privileged token excludes the shell. Only a privileged shell can be
                // admissible while legacy is fenced. CleanShellOrigin may open parentProcess,
                // which release then closes.
                observation.Excluded = token.NonPrivilegedUser;
                observation.AdmissibleWhileLegacyIsFenced =
                    !observation.Excluded
                    && LegacyFenceShellCandidate(diagnostic);
                if (verifyCleanOrigins) origin = CleanShellOrigin(
                    process,
                    created,
                    diagnostic,
                    originPins,
                    out parentProcess,
                    out parentToken
                );
                observation.AdmissibleForCleanInstall = origin != null;
                classification = observation.Excluded
                    ? "verifiedNonPrivilegedShell"
                    : "noLegacyEvidence";
                diagnostic.Reason = observation.Excluded
                    ? "nonPrivilegedPrimaryToken"
                    : "privilegedToken";
                if (observation.Excluded
                    || observation.AdmissibleWhileLegacyIsFenced
                    || observation.AdmissibleForCleanInstall) {
                    // On any failure of the final recheck, all three flags are cleared and the
                    // shell is reclassified. The captured classification is shared with this
                    // method. Diagnostic is rebuilt whether the recheck passes or fails.
                    observation.ConfirmIdentity = delegate() {
                        try {
                            diagnostic.FinalRecheck(recheck);
                        } catch (Exception) {
                            observation.Excluded = false;
                            observation.AdmissibleWhileLegacyIsFenced = false;
                            observation.AdmissibleForCleanInstall = false;
                            classification = diagnostic.LegacyDetected
                                ? "legacyHostCandidate"
                                : "unreadableShell";
                            if (!diagnostic.LegacyDetected)
                                diagnostic.Reason = "identityUnavailable";
                        } finally {
                            observation.Diagnostic = diagnostic.Result(
                                pid, shell, classification
                            );
                        }
                    };
                    observation.ReleaseIdentity = release;
                    transferred = true;
                }
            }
        } catch (ArgumentException) {
            classification = "exitedBeforeInspection";
            diagnostic.Reason = "identityUnavailable";
        } catch (Exception) {
            if (diagnostic.LegacyDetected) {
                classification = "legacyHostCandidate";
                diagnostic.Reason = diagnostic.Module == "loaded"
                    ? "legacyHostCandidate"
                    : "legacyInvocation";
            } else if (diagnostic.Reason != "budgetExceeded") {
                diagnostic.Reason = "identityUnavailable";
            }
        } finally {
            diagnostic.Stop();
            if (!transferred) release();
        }
        // Built on every path that returns. A later ConfirmIdentity call replaces it.
        observation.Diagnostic = diagnostic.Result(pid, shell, classification);
        return observation;
    }
}
/// <summary>
/// DurationMs, Outcome and Reason are set by callers. Details returns the live stage dictionaries,
/// not copies.
/// </summary>
internal sealed class OrphanedCommandDiagnostic {
    internal static readonly string[] Stages = new string[] {
        "commandPresence", "initialIdleProof", "pinCommand", "readCommand",
        "confirmIdleProof", "deleteCommand"
    };
    internal long DurationMs;
    internal string Outcome = "notExecuted";
    internal string Reason = "notRequired";
    private readonly Dictionary<string, long> times = new Dictionary<string, long>();
    private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
    internal OrphanedCommandDiagnostic() {
        foreach (string name in Stages) statuses[name] = "notExecuted";
    }
    /// <summary>
    /// Like the shell diagnostic's Run but with no budget: time and status are stored in finally,
    /// and the action's exceptions propagate.
    /// </summary>
    internal T Run<T>(string stage, Func<T> action) {
        Stopwatch clock = Stopwatch.StartNew();
        bool success = false;
        try { T value = action(); success = true; return value; }
        finally { times[stage] = clock.ElapsedMilliseconds; statuses[stage] = success ? "success" : "failed"; }
    }
    internal Dictionary<string, object> Details() {
        return new Dictionary<string, object> {
            { "schema", 1 }, { "parentStage", "installationPreflight" },
            { "durationScope", "inclusive" }, { "stageDurationScope", "leaf" },
            { "derivedMetricsScope", "doNotAddToTotal" },
            { "durationMs", DurationMs }, { "status", Outcome }, { "reason", Reason },
            { "stageDurationsMs", times }, { "stageStatuses", statuses }
        };
    }
}
}
