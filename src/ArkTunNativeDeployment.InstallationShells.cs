/*
 * Decides whether an installation may proceed, and cleans up or reports retired shared speed
 * storage. VisitRetiredSpeed first walks three scoped update caches, then passes idle legacy
 * storage to VisitIdleRetiredSpeed, which checks a saved receipt against a pinned directory
 * identity and file hashes before running SpeedStorage. ObserveInstallationShells lists PowerShell
 * processes twice, inspects and re-confirms each one within fixed limits, and keeps a bounded
 * history of its reports. InstallationPreflight runs service, host, shell and marker checks in a
 * fixed order. IsOwnedReadOnlyAuxiliary checks a registered child process step by step, and the
 * token helpers classify a shell's primary token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
  /// <summary>
  /// Returns false at once when owned migration is off. Otherwise it visits the caches, then the
  /// idle legacy storage, and returns true if either part reports anything. The idle part runs only
  /// when SpeedStorageIdle says the old shared directories are unused.
  /// </summary>
  private static bool VisitRetiredSpeed(string code,
      string sid,
      SpeedVisit visit) {
    if (!ArkTunNativePaths.OwnedSpeedMigrationEnabled) return false;
    var old = ArkTunNativePaths.LegacySharedCodeDir;
    var work = ArkTunNativePaths.WorkDir;
    var oldWork = ArkTunNativePaths.LegacySharedWorkDir;
    // The old elevated cache sits two levels above the old work directory. For example, an oldWork
    // of A\B\C gives A\SpeedElevatedWork.
    var oldElevated = Path.Combine(Path.GetDirectoryName(
        Path.GetDirectoryName(oldWork)), "SpeedElevatedWork");
    var elevated = Path.Combine(Path.GetDirectoryName(code),
        "ElevatedWork");
    var cacheMigration = ArkTunNativePaths.LegacySharedMigrationEnabled;
    var found = false;
    if (cacheMigration) {
      // versions is the folder that holds oldElevated. The "previous" kind looks for
      // SpeedElevatedWork_melvania beside it.
      var versions = Path.GetDirectoryName(oldElevated);
      var kinds = new[] { "branded", "previous", "shared" };
      for (var index = 0; index < kinds.Length; index++) {
        var kind = kinds[index];
        var source = kind == "branded" ? ArkTunNativePaths.PreviousBrandedWorkRoot
            : kind == "previous"
                ? Path.Combine(versions, "SpeedElevatedWork_melvania")
                : oldElevated;
        var visited = false;
        // IO, access and Win32 failures count as "not visited" for that kind only. Any other
        // exception leaves the method.
        try {
          visited = VisitScopedUpdateCache(code, sid, source, elevated,
              kind, visit);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        } catch (Win32Exception) {
        }
        // In Clean mode the first kind that is not visited ends the loop, so later kinds are
        // skipped. This loop never sets found in Clean mode.
        if (visit == SpeedVisit.Clean && !visited) break;
        if (visit != SpeedVisit.Clean) found |= visited;
      }
    }
    // 仅当旧公共路径上的存储完全空闲时才继续处理。
    if (!SpeedStorageIdle(old, oldWork)) return found;
    // includeCache is the inverse of cacheMigration. SpeedStorage handles the old elevated cache
    // only when the per-kind loop above did not run, so the cache is never processed twice.
    return VisitIdleRetiredSpeed(code, old, work, oldWork, elevated,
        oldElevated, sid, visit, HistoricalSpeedOwner,
        !cacheMigration) || found;
  }

  /// <summary>
  /// Loads the cleanup receipt stored for code, if there is one. It rejects the receipt when the
  /// legacy image is known not to be ours, when the pinned directory identity differs, or when the
  /// SID or hashes do not match. It then lets SpeedStorage do the visit and returns what that visit
  /// found.
  /// </summary>
  private static bool VisitIdleRetiredSpeed(string code,
      string old, string work, string oldWork, string elevated,
      string oldElevated, string sid, SpeedVisit visit,
      Func<string, bool?> historicalOwner,
      bool includeCache = true) {
    var json = new JavaScriptSerializer();
    // When no receipt text is stored, receipt stays null. In Clean mode it may then be created
    // below.
    var text = ArkTunNativeSecurity.ReadSpeedCleanup(code);
    var receipt = text == null ? null
        : json.Deserialize<SpeedReceipt>(text);
    var manifest = Path.Combine(old, "trusted-files.json");
    var image = Path.Combine(old, LegacySharedServiceExe);
    bool found = false;
    // owned is null when the legacy service image is absent. Otherwise it is whatever
    // historicalOwner returns, which may also be null.
    bool? owned = File.Exists(image) ? historicalOwner(image) : null;
    if (receipt != null && !receipt.CacheOnly && owned == false) {
      return false;
    }
    // Pins the old code directory and compares its identity with the one recorded under "code". If
    // the directory was replaced since the receipt was written, the method stops.
    if (receipt != null && !receipt.CacheOnly && Directory.Exists(old)) {
      string pinned;
      using (ArkTunNativeSecurity.PinSpeedDirectory(old, out pinned)) {
        if (!receipt.Directories.TryGetValue("code", out string identity)
            || identity != pinned) return false;
      }
    }
    if (visit == SpeedVisit.Clean) {
      // A full receipt is built here only when the manifest names this SID, no full receipt exists
      // yet, and the image is positively owned. found reflects only a full receipt.
      if (File.Exists(manifest)
          && ArkTunNativeSecurity.ReadTrustedManifestUserSid(old, oldWork)
          == sid) {
        if ((receipt == null || receipt.CacheOnly)
            && owned == true) {
          receipt = NewSpeedReceipt(old, sid);
        }
        found = receipt != null && !receipt.CacheOnly;
      }
      // The cache-only path applies when no full receipt exists and the old elevated cache is
      // owned by sid. It may create a minimal receipt that carries just the SID.
      if (includeCache && (receipt == null || receipt.CacheOnly)
          && HasOwnedSpeedCache(oldElevated, sid)) {
        if (receipt == null) receipt = new SpeedReceipt { Sid = sid,
            CacheOnly = true };
        found = true;
      }
    }
    // This gate needs a receipt for this SID. A full receipt also needs the manifest and image
    // hashes to be unchanged, but a file that no longer exists does not fail the check.
    if (receipt == null || receipt.Sid != sid
        || (!receipt.CacheOnly
            && ((File.Exists(manifest)
                    && ArkTunNativeSecurity.Hash(manifest) != receipt.Manifest)
                || (File.Exists(image)
                    && ArkTunNativeSecurity.Hash(image) != receipt.Image)))) {
      return false;
    }
    var storage = new SpeedStorage(receipt, visit, sid, code, old,
        work, oldWork, elevated, oldElevated, found);
    storage.Run(includeCache);
    if (visit == SpeedVisit.Clean) {
      // The receipt is saved after every Clean pass so a later pass can resume. It is cleared only
      // when the parent of old, the parent of oldWork and oldElevated are all gone.
      ArkTunNativeSecurity.SaveSpeedCleanup(code, json.Serialize(receipt));
    }
    if (visit == SpeedVisit.Clean && !Directory.Exists(Path.GetDirectoryName(old))
        && !Directory.Exists(Path.GetDirectoryName(oldWork))
        && !Directory.Exists(oldElevated)) {
      ArkTunNativeSecurity.ClearSpeedCleanup(code);
    }
    return storage.Found;
  }

  internal static Dictionary<string, object> ShellInspectionHistory() {
    // ToArray copies the history list, so reports recorded later do not change the snapshot
    // returned here.
    return new Dictionary<string, object> {
      { "schema", 1 }, { "parentStage", "nativePreparation" },
      { "durationScope", "overlappingDetail" },
      { "truncated", shellHistoryTruncated },
      { "observations", shellInspectionHistory.ToArray() },
      { "derivedMetricsScope", "doNotAddToTotal" }
    };
  }

  /// <summary>
  /// Collects powershell and pwsh PIDs, sorted by PID. A PID of zero or less, or a 4097th distinct
  /// PID, throws "unavailable". A PID reported under both names throws "changed". A repeat under
  /// the same name is ignored.
  /// </summary>
  private static SortedDictionary<int, string> EnumerateInstallationShells(
      IInstallationShellInspector inspector) {
    var pids = new SortedDictionary<int, string>();
    foreach (var name in new[] { "powershell", "pwsh" }) {
      foreach (var pid in inspector.ProcessIds(name)) {
        if (pid <= 0 || (pids.Count >= 4096 && !pids.ContainsKey(pid)))
          throw new IOException("TUN_SHELL_ENUMERATION_UNAVAILABLE");
        if (pids.ContainsKey(pid) && pids[pid] != name)
          throw new IOException("TUN_SHELL_ENUMERATION_CHANGED");
        if (!pids.ContainsKey(pid)) pids.Add(pid, name);
      }
    }
    return pids;
  }

  internal static ShellCandidateObservation ObserveInstallationShells(
      IInstallationShellInspector inspector) {
    return ObserveInstallationShells(inspector, "installationPreflight");
  }

  /// <summary>
  /// Inspects each shell, then lists the shells again to see whether the set changed. It
  /// re-confirms each proof and computes the verdict from the refreshed diagnostics. The report is
  /// also kept in the bounded history.
  /// </summary>
  internal static ShellCandidateObservation ObserveInstallationShells(
      IInstallationShellInspector inspector, string parentStage) {
    var timer = Stopwatch.StartNew();
    var pids = new SortedDictionary<int, string>();
    // complete means every candidate was read in full; observed means listing succeeded; safe
    // means every candidate is excluded; legacySafe feeds the fence route.
    bool complete = true, observed = true, safe = true,
        legacySafe = true;
    var reason = "candidateUnknown";
    try {
      // If listing fails, pids stays empty, so the inspection loop does nothing and the verdict
      // can only be "unknown".
      pids = EnumerateInstallationShells(inspector);
    } catch (Exception) {
      complete = false; observed = false; reason = "enumerationUnavailable";
    }
    var observations = new List<Dictionary<string, object>>();
    var identities = new List<ShellIdentityObservation>();
    var counts = new Dictionary<string, int> {
      { "legacyHostCandidate", 0 }, { "noLegacyEvidence", 0 },
      { "unreadableShell", 0 }, { "exitedBeforeInspection", 0 },
      { "verifiedNonPrivilegedShell", 0 }
    };
    foreach (var entry in pids) {
      // 固定上限和硬时间预算避免无界读取。
      if (observations.Count >= 32 || timer.ElapsedMilliseconds > 2500) {
        complete = false; reason = "budgetExceeded"; break;
      }
      bool excluded = false;
      Dictionary<string, object> item;
      try {
        var proofs = inspector as IInstallationShellProofInspector;
        // An inspector without proofs adds a null identity. A null identity later makes legacySafe
        // and cleanSafe false.
        if (proofs == null) {
          item = inspector.Inspect(entry.Key, entry.Value);
          identities.Add(null);
        } else {
          var observation = proofs.InspectWithProof(entry.Key, entry.Value);
          identities.Add(observation);
          item = observation.Diagnostic;
          excluded = observation.Excluded;
        }
      } catch (Exception) {
        // Keeps identities index-aligned with observations. A slot is added only if the throw
        // happened before this candidate's identity was stored.
        if (identities.Count == observations.Count) identities.Add(null);
        item = ShellIdentity(entry.Key, entry.Value,
            "unreadableShell", "unavailable", "unavailable", "unavailable");
      }
      // An unknown classification is replaced by unreadableShell, so counts[classification] below
      // always finds its key.
      if (!counts.ContainsKey((string)item["classification"])) {
        item = ShellIdentity(entry.Key, entry.Value, "unreadableShell",
            "unavailable", "unavailable", "unavailable");
      }
      var classification = (string)item["classification"];
      if (classification == "unreadableShell"
          || classification == "exitedBeforeInspection"
          || Equals(item["imageIdentity"], "unavailable")
          || Equals(item["tokenIdentity"], "unavailable")
          || Equals(item["coreModule"], "unavailable")) complete = false;
      // safe needs every inspected shell to be excluded. One shell that is not excluded makes the
      // verdict at best "unknown".
      if (!excluded) safe = false;
      counts[classification]++;
      observations.Add(item);
    }
    try {
      // A second listing must give exactly the same PID-to-name pairs. A shell that started or
      // exited during inspection makes the result incomplete.
      var reenumerated = EnumerateInstallationShells(inspector);
      bool stable = reenumerated.Count == pids.Count
          && pids.All(item => reenumerated.ContainsKey(item.Key)
              && reenumerated[item.Key] == item.Value);
      if (!stable) { complete = false; reason = "changedEnumeration"; }
    } catch (Exception) { complete = false; observed = false;
      reason = "enumerationUnavailable"; }
    var cleanSafe = true;
    try {
      // The second pass re-runs ConfirmIdentity and refreshes each diagnostic. A throw here marks
      // the result "candidateUnknown", and the finally block still disposes every observation.
      for (var index = 0; index < identities.Count; index++) {
        var observation = identities[index];
        if (observation == null) {
          legacySafe = false;
          cleanSafe = false;
          continue;
        }
        if (timer.ElapsedMilliseconds > 2500) {
          complete = false;
          safe = false;
          reason = "budgetExceeded";
          break;
        }
        if (observation.ConfirmIdentity != null) observation.ConfirmIdentity();
        observations[index] = observation.Diagnostic;
        if (!observation.Excluded) safe = false;
        if (!observation.Excluded
            && !observation.AdmissibleWhileLegacyIsFenced) legacySafe = false;
        if (!observation.Excluded
            && (!observation.AdmissibleForCleanInstall
                || observation.ConfirmIdentity == null)) {
          cleanSafe = false;
        }
      }
    } catch (Exception) {
      complete = false;
      safe = false;
      reason = "candidateUnknown";
    } finally {
      foreach (var observation in identities) {
        if (observation != null) observation.Dispose();
      }
    }
    // The counts are rebuilt from the refreshed diagnostics, because confirmation may have changed
    // a classification.
    foreach (var key in new[] { "legacyHostCandidate", "noLegacyEvidence",
        "unreadableShell", "exitedBeforeInspection",
        "verifiedNonPrivilegedShell" }) counts[key] = 0;
    foreach (var observation in observations) {
      var classification = (string)observation["classification"];
      counts[classification]++;
      if (classification == "unreadableShell"
          || classification == "exitedBeforeInspection") complete = false;
    }
    // Any legacy host candidate blocks. Otherwise the verdict is safe only when complete, observed
    // and safe all hold. With zero shells it is safe with reason noCandidates; with two excluded,
    // readable, stable shells the reason is nonPrivilegedPrimaryToken.
    var verdict = counts["legacyHostCandidate"] != 0 ? "blocked"
        : complete && observed && safe ? "safeToContinue" : "unknown";
    if (verdict == "blocked") reason = "legacyHostCandidate";
    else if (verdict == "safeToContinue")
      reason = pids.Count == 0 ? "noCandidates" : "nonPrivilegedPrimaryToken";
    var report = new Dictionary<string, object> {
      { "schema", 1 }, { "complete", complete },
      { "totalCount", pids.Count }, { "inspectedCount", observations.Count },
      { "truncated", pids.Count > observations.Count },
      { "classificationCounts", counts },
      { "candidates", observations.ToArray() }, { "verdict", verdict },
      { "reason", reason }, { "contractScope", ShellContractScope },
      { "durationMs", timer.ElapsedMilliseconds }
    };
    // The history keeps at most 8 reports and 64 candidates in total. Past either limit the report
    // is dropped and the history is marked truncated.
    if (shellInspectionHistory.Count < 8
        && shellHistoryCandidateCount + observations.Count <= 64) {
      var item = new Dictionary<string, object>(report);
      item["observationParentStage"] = parentStage;
      shellInspectionHistory.Add(item);
      shellHistoryCandidateCount += observations.Count;
    } else shellHistoryTruncated = true;
    // Both fallback flags need identities for every PID, so a run cut short by the budget grants
    // neither. SafeWithCleanInstall can only be true when the verdict is "unknown".
    return new ShellCandidateObservation {
      EnumerationComplete = observed,
      SafeToContinue = verdict == "safeToContinue",
      SafeWithLegacyFence = verdict != "blocked" && complete && observed
          && legacySafe && identities.Count == pids.Count,
      SafeWithCleanInstall = verdict == "unknown" && complete && observed
          && cleanSafe
          && identities.Count == pids.Count,
      Verdict = verdict, Reason = reason, Count = pids.Count,
      Report = report
    };
  }

  /// <summary>
  /// Runs one inspection with the native inspector and returns it together with the accumulated
  /// history.
  /// </summary>
  public static Dictionary<string, object> InspectInstallationShells() {
    var observation = ObserveInstallationShells(
        new NativeInstallationShellInspector(), "readOnlyShellInspection");
    return new Dictionary<string, object> {
      { "schema", 1 }, { "verdict", observation.Verdict },
      { "reason", observation.Reason },
      { "contractScope", ShellContractScope },
      { "durationMs", observation.Report["durationMs"] },
      { "shellCandidates", observation.Report },
      { "shellInspectionHistory", ShellInspectionHistory() }
    };
  }

  private static Dictionary<string, object> ShellIdentity(int pid,
      string shell, string classification, string image,
      string token, string module) {
    return new Dictionary<string, object> {
      { "pid", pid }, { "shell", shell },
      { "classification", classification },
      { "imageIdentity", image }, { "tokenIdentity", token },
      { "coreModule", module }
    };
  }

  /// <summary>
  /// Each stage runs only after the previous Check returns true. The stages are, in order: service
  /// state, native host candidates, shell candidates and runtime markers. Complete is reached only
  /// when all of them pass.
  /// </summary>
  internal static bool InstallationPreflight(string workDir,
      IInstallationIdleProbe probe, IInstallationShellInspector shells,
      InstallationPreflightDiagnostic diagnostic,
      bool mayVerifyLegacyWithFence = false,
      Func<ShellCandidateObservation, bool> cleanCheck = null) {
    bool stopped = false;
    if (!diagnostic.Check("serviceState", "probeFailed", () => {
      stopped = probe.ServiceStoppedOrAbsent();
      diagnostic.ServiceState(stopped);
      return true;
    })) return false;
    // Native host candidates are checked only when the service is stopped or absent.
    if (stopped && !diagnostic.Check("nativeHostCandidates",
        "nativeHostCandidate",
        () => InstallationNativeCandidatesAbsent(probe))) return false;
    if (!diagnostic.Check("legacyShellCandidates",
        "legacyShellCandidate", () => {
      var observation = ObserveInstallationShells(shells);
      diagnostic.Shells = observation.Report;
      // Incomplete listing throws instead of returning false, so the Check reports it as a probe
      // failure rather than a candidate.
      if (!observation.EnumerationComplete) {
        throw new IOException("TUN_SHELL_ENUMERATION_UNAVAILABLE");
      }
      // When the shells are not plainly safe and the fence route is unavailable, the only fallback
      // is a clean install. That needs a stopped service and a supplied cleanCheck that accepts
      // the observation.
      if (!observation.SafeToContinue
          && (!mayVerifyLegacyWithFence
              || !observation.SafeWithLegacyFence)) {
        return stopped && observation.SafeWithCleanInstall
            && cleanCheck != null && cleanCheck(observation);
      }
      return true;
    })) return false;
    if (!diagnostic.Check("runtimeMarkers", "markerPresent", () => {
      // When the service is not stopped, host.lock and host.pid are not checked. The other five
      // markers always are.
      var markers = stopped
          ? new[] { "host.lock", "host.pid", "host.owner.pid", "host.protect", "Melvania.running", "arknet.running", "host.command" }
          : new[] { "host.owner.pid", "host.protect", "Melvania.running", "arknet.running", "host.command" };
      foreach (var marker in markers) {
        // The marker is recorded before the probe, so the diagnostic names the marker found. It is
        // reset to null after a clean pass.
        diagnostic.Marker(marker);
        if (probe.MarkerExists(workDir, marker)) return false;
      }
      diagnostic.Marker(null);
      return true;
    })) return false;
    diagnostic.Complete(stopped);
    return true;
  }

  internal static void SetOwnedReadOnlyAuxiliaries(
      OwnedReadOnlyAuxiliary[] values) {
    // A null array, or more than 32 registrations, leaves no registrations at all.
    ownedReadOnlyAuxiliaries = values != null && values.Length <= 32
        ? values : new OwnedReadOnlyAuxiliary[0];
  }

  private static bool ReadOnlyAuxiliaryRole(string role) {
    switch (role) {
      case "--verify": case "--verify-legacy": case "--process-alive":
      case "--inspect-adapters": case "--running-adapter":
      case "--probe-conflicts": case "--inspect-installation-shells":
        return true;
      default: return false;
    }
  }

  /// <summary>
  /// Reads the target's command line by first asking for the needed size, then reading into a
  /// buffer of that size. It returns the two parsed arguments, or an empty array when the argument
  /// count is not two.
  /// </summary>
  private static string[] AuxiliaryArguments(IntPtr process) {
    uint needed;
    AuxiliaryCommandLine(process, 60, IntPtr.Zero, 0, out needed);
    // PEB 命令缓冲区之外的值只会让验证失败，不再继续读取。
    if (needed < Marshal.SizeOf(typeof(AuxiliaryUnicode))
        || needed > 128 * 1024) {
      throw new IOException("TUN_AUXILIARY_COMMAND_UNAVAILABLE");
    }
    var buffer = Marshal.AllocHGlobal((int)needed);
    try {
      uint written;
      if (AuxiliaryCommandLine(process, 60, buffer, needed,
          out written) != 0 || written > needed) {
        throw new IOException("TUN_AUXILIARY_COMMAND_UNAVAILABLE");
      }
      var value = (AuxiliaryUnicode)Marshal.PtrToStructure(buffer,
          typeof(AuxiliaryUnicode));
      // The string must start inside the buffer, have an even byte length above zero, and end
      // within needed. For example, with needed 200 and offset 16, a length of 184 passes, while
      // 185 is odd and 186 overruns.
      var offset = value.Buffer.ToInt64() - buffer.ToInt64();
      if ((value.Length & 1) != 0 || value.Length == 0
          || offset < 0 || offset + value.Length > needed) {
        throw new IOException("TUN_AUXILIARY_COMMAND_UNAVAILABLE");
      }
      int count;
      var argv = CommandLineToArgvW(Marshal.PtrToStringUni(value.Buffer,
          value.Length / 2), out count);
      if (argv == IntPtr.Zero) {
        throw new IOException("TUN_AUXILIARY_COMMAND_UNAVAILABLE");
      }
      try {
        if (count != 2) return new string[0];
        return new[] {
          Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv)),
          Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, IntPtr.Size))
        };
      } finally {
        LocalFree(argv);
      }
    } finally {
      Marshal.FreeHGlobal(buffer);
    }
  }

  /// <summary>
  /// Refuses reparse points, then returns the file's SHA-256 as 64 uppercase hex digits without
  /// dashes.
  /// </summary>
  private static string AuxiliaryImageHash(string path) {
    ArkTunNativeSecurity.AssertNoReparse(path);
    using (var file = new FileStream(path, FileMode.Open,
        FileAccess.Read, FileShare.Read))
    using (var sha = SHA256.Create()) {
      return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
    }
  }

  internal static bool IsOwnedReadOnlyAuxiliary(int id) {
    return IsOwnedReadOnlyAuxiliary(id, "installationIdleCheck");
  }

  /// <summary>
  /// Checks a candidate in this order: registration, open, creation time, image path, parent,
  /// command role, binary hash and liveness. The step reached and any reason go to the diagnostic,
  /// and the method returns true only if every step passes.
  /// </summary>
  internal static bool IsOwnedReadOnlyAuxiliary(int id,
      string parentStage) {
    var diagnostic = new AuxiliaryCandidateDiagnostic(parentStage);
    var validated = false;
    IntPtr handle = IntPtr.Zero;
    try {
      diagnostic.Step("registration");
      OwnedReadOnlyAuxiliary lease = null;
      foreach (var item in ownedReadOnlyAuxiliaries) {
        if (item == null || item.pid != id) continue;
        // Two registrations with the same PID make the candidate invalid rather than picking one
        // of them.
        if (lease != null) {
          diagnostic.Reason = "registrationInvalid";
          return false;
        }
        lease = item;
      }
      if (lease == null || !ReadOnlyAuxiliaryRole(lease.role)) {
        diagnostic.Reason = "unregisteredCandidate"; return false;
      }
      diagnostic.Role = lease.role;

      diagnostic.Step("processOpen");
      handle = OpenProcess(0x00101000u, false, id);
      // An open failure returns false without setting a reason.
      if (handle == IntPtr.Zero) return false;
      diagnostic.Step("creationIdentity");
      long expected;
      long created, exited, kernel, user;
      // NumberStyles.None accepts digits only. A creation time different from the lease means the
      // PID now belongs to another process. The zero-timeout wait must return 258, the same test
      // the liveness step repeats.
      if (!long.TryParse(lease.created, NumberStyles.None,
          CultureInfo.InvariantCulture, out expected)
          || !GetProcessTimes(handle, out created, out exited,
              out kernel, out user) || created != expected
          || WaitForSingleObject(handle, 0) != 258) {
        diagnostic.Reason = "creationMismatch"; return false;
      }
      diagnostic.Step("imagePath");
      var imageBuffer = new StringBuilder(32 * 1024);
      uint imageSize = (uint)imageBuffer.Capacity;
      if (!QueryFullProcessImageName(handle, 0, imageBuffer,
          ref imageSize)) return false;
      var image = Full(imageBuffer.ToString());
      if (!string.Equals(image, Full(lease.image),
          StringComparison.OrdinalIgnoreCase)) {
        diagnostic.Reason = "imageMismatch"; return false;
      }

      diagnostic.Step("parentIdentity");
      using (var current = Process.GetCurrentProcess()) {
        ControlledProcessBasic candidateBasic, currentBasic;
        uint returned;
        // The candidate must report its own PID and share a nonzero parent with this process,
        // which makes the two siblings.
        if (NtQueryInformationProcess(handle, 0, out candidateBasic,
            (uint)Marshal.SizeOf(typeof(ControlledProcessBasic)),
            out returned) != 0
            || NtQueryInformationProcess(current.Handle, 0, out currentBasic,
                (uint)Marshal.SizeOf(typeof(ControlledProcessBasic)),
                out returned) != 0
            || candidateBasic.ProcessId.ToInt64() != id
            || candidateBasic.ParentId != currentBasic.ParentId
            || candidateBasic.ParentId == IntPtr.Zero) {
          diagnostic.Reason = "parentMismatch"; return false;
        }

        diagnostic.Step("commandRole");
        var arguments = AuxiliaryArguments(handle);
        // The command line must be exactly the image path followed by the registered role, and the
        // path must resolve to the same image.
        if (arguments.Length != 2 || arguments[1] != lease.role
            || !string.Equals(Full(arguments[0]), image,
                StringComparison.OrdinalIgnoreCase)) {
          diagnostic.Reason = "roleMismatch"; return false;
        }
        diagnostic.Step("binaryHash");
        // This process's own image hash is computed once and cached in a static. Every candidate
        // image must hash to the same value.
        if (auxiliarySelfHash == null) {
          auxiliarySelfHash = AuxiliaryImageHash(current.MainModule.FileName);
        }
      }
      if (!string.Equals(auxiliarySelfHash, AuxiliaryImageHash(image),
          StringComparison.Ordinal)) {
        diagnostic.Reason = "imageMismatch"; return false;
      }

      diagnostic.Step("liveness");
      // Liveness is checked once more at the end, and validated becomes true only here.
      validated = WaitForSingleObject(handle, 0) == 258;
      return validated;
    } catch (Exception) {
      return false;
    } finally {
      if (handle != IntPtr.Zero) CloseHandle(handle);
      // Finish runs on every path, including early returns and exceptions. Any exception it raises
      // is swallowed.
      try { diagnostic.Finish(id, validated); } catch (Exception) { }
    }
  }

  internal static bool NonPrivilegedShellPrimaryToken(string user, int type,
      int elevated, uint integrity, bool enabledAdministrator = false) {
    // The user SID must have the S-1-5-21 or S-1-12-1 prefix followed by exactly four numeric
    // parts. For example, S-1-5-21-1-2-3-1001 passes and S-1-5-18 fails. The type must be 1, the
    // elevation 0, the integrity at most 0x2000, and there must be no enabled administrator group.
    return user != null && Regex.IsMatch(user,
        "^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$")
        && type == 1 && elevated == 0 && integrity <= 0x2000
        && !enabledAdministrator;
  }

  private static T ShellTokenValue<T>(IntPtr token, int informationClass,
      Func<IntPtr, uint, T> read) {
    uint needed;
    // The first call only asks for the size. A size of zero or over 64 KiB is refused before
    // allocating, and read receives the size actually written.
    GetTokenInformation(token, informationClass, IntPtr.Zero, 0, out needed);
    if (needed == 0 || needed > 64 * 1024) throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
    var buffer = Marshal.AllocHGlobal((int)needed);
    try {
      if (!GetTokenInformation(token, informationClass, buffer, needed,
          out needed)) throw NativeError();
      return read(buffer, needed);
    } finally {
      Marshal.FreeHGlobal(buffer);
    }
  }

  private static bool ShellTokenHasEnabledAdministrator(IntPtr value,
      uint size) {
    var first = Marshal.OffsetOf(typeof(ShellTokenGroups), "First").ToInt32();
    var width = Marshal.SizeOf(typeof(ShellTokenGroup));
    if (size < first) throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
    var count = Marshal.ReadInt32(value);
    // Bounds the group count by the buffer size. For example, if first were 8 and width 16, a
    // 100-byte buffer allows at most 5 groups.
    if (count < 0 || count > ((long)size - first) / width) {
      throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
    }
    for (var index = 0; index < count; index++) {
      var item = (ShellTokenGroup)Marshal.PtrToStructure(
          IntPtr.Add(value, first + index * width), typeof(ShellTokenGroup));
      // A group counts only when attribute bit 4 is set and its SID string equals S-1-5-32-544.
      if ((item.Attributes & 4) != 0
          && new SecurityIdentifier(item.Sid).Value == "S-1-5-32-544") {
        return true;
      }
    }
    return false;
  }

  private static ShellPrimaryToken ReadShellPrimaryToken(IntPtr process) {
    IntPtr token;
    // The token is always closed in finally, even when one of the reads throws.
    if (!OpenProcessToken(process, 8, out token)) throw NativeError();
    try {
      var owner = ShellTokenValue(token, 1, (value, size) =>
          new SecurityIdentifier(Marshal.ReadIntPtr(value)).Value);
      var administrator = ShellTokenValue(token, 2,
          ShellTokenHasEnabledAdministrator);
      var statistics = ShellTokenValue(token, 10, (value, size) => {
        if (size < Marshal.SizeOf(typeof(ShellTokenStatistics))) {
          throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
        }
        return (ShellTokenStatistics)Marshal.PtrToStructure(value,
            typeof(ShellTokenStatistics));
      });
      var elevated = ShellTokenValue(token, 20,
          (value, size) => Marshal.ReadInt32(value));
      var level = ShellTokenValue(token, 25, (value, size) =>
          new SecurityIdentifier(Marshal.ReadIntPtr(value)).Value);
      // Integrity is the last part of an S-1-16- SID. For example, S-1-16-8192 gives 8192, which
      // equals 0x2000 and passes, while 12288 counts as elevated.
      var parts = level.Split('-');
      uint integrity;
      if (!level.StartsWith("S-1-16-", StringComparison.Ordinal)
          || !uint.TryParse(parts[parts.Length - 1], out integrity)) {
        throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
      }
      return new ShellPrimaryToken {
        Identity = owner == "S-1-5-18" ? "system"
            : elevated != 0 || integrity > 0x2000 || administrator
                ? "elevated" : "standard",
        NonPrivilegedUser = NonPrivilegedShellPrimaryToken(owner,
            statistics.TokenType, elevated, integrity, administrator),
        Fingerprint = statistics.TokenId + ":" + statistics.ModifiedId + ":"
            + owner + ":" + elevated + ":" + level + ":"
            + administrator
      };
    } finally {
      CloseHandle(token);
    }
  }

  /// <summary>
  /// Only an IOException from the ACL check is turned into TUN_SHELL_IMAGE_UNTRUSTED. Other
  /// exceptions pass through unchanged.
  /// </summary>
  private static void AssertShellAcl(string path, bool ancestor) {
    try {
      ArkTunNativeSecurity.AssertAcl(path, ancestor, null);
    } catch (IOException) {
      throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
    }
  }
}
