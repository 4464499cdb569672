/*
 * Dispatches one command-line operation for a privileged helper. For most operations it reads a
 * JSON request, checks that the request's fields fit that operation, and calls into deployment,
 * uninstall, adapter, security and conflict-probe code. Results go to standard output as
 * pipe-separated marker lines or JSON. Exit codes are 0 for success, 1 for failure or an untrusted
 * verification, and 170 when work is deferred. Most system-changing operations first require an
 * administrator token and a well-formed caller SID. Failures end in one catch that writes an
 * exception-chain diagnostic to standard error and, for deployment operations, extra failure
 * markers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class ArkTunNativeEntryPoint {
  /// <summary>
  /// Shared by request parsing and all JSON output; with MaxJsonLength at 131072 characters, longer
  /// text makes the serializer throw instead of reading or writing it.
  /// </summary>
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 131072 };
  /// <summary>
  /// Holds the fields any operation may use, filled from the request JSON by property name. Each
  /// operation reads only its own subset; unset fields keep null, false or 0, which the checks in
  /// Run treat as not requested.
  /// </summary>
  public sealed class Request {
    public string appDir { get; set; }
    public string exeName { get; set; }
    public bool restoredVersionOnly { get; set; }
    public bool freshReset { get; set; }
    public string verifiedAdapterId { get; set; }
    public uint verifiedAdapterIndex { get; set; }
    public string installDate { get; set; }
    public int selfPid { get; set; }
    public string[] webViewDirs { get; set; }
    public string sourceDir { get; set; }
    public string userSid { get; set; }
    public string path { get; set; }
    public int protocol { get; set; }
    public int processId { get; set; }
    public string verificationMode { get; set; }
    public bool recordVerified { get; set; }
    public bool autoFullVerification { get; set; }
    public bool retainLegacyForHealth { get; set; }
    public bool allowCleanSystemScriptCheck { get; set; }
    public string repairBaseline { get; set; }
    public bool legacyService { get; set; }
    public bool flatService { get; set; }
    public bool sharedSpeedService { get; set; }
    public bool previousBrandedService { get; set; }
    public bool legacyWorkspace { get; set; }
    public string[] ids { get; set; }
    public Dictionary<string, string> expected { get; set; }
    public ArkTunNativeDeployment.OwnedReadOnlyAuxiliary[] ownedReadOnlyAuxiliaries { get; set; }
  }
  /// <summary>
  /// boundedFrame is true only for --verify, --verify-legacy and --install.
  /// </summary>
  private static Request ReadRequest(bool boundedFrame, ArkTunNativeProgress progress) {
    return ArkTunNativeInput.ReadRequest<Request>(boundedFrame, Json, progress);
  }
  /// <summary>
  /// Throws instead of returning, so each privileged case stops before touching anything. The
  /// exception carries the authorizeTun operation tag, and its native code becomes the reported
  /// failure code in the outer catch.
  /// </summary>
  private static void Administrator() {
    using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
      if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) {
        throw new Win32Exception(740) { Data = { ["ArkTunFailureOperation"] = "authorizeTun" } };
      }
    }
  }
  private static string CallerSid(Request request) {
    // Accepts only an S-1-5-21 or S-1-12-1 prefix followed by exactly four fields of ASCII digits.
    if (request.userSid == null || !Regex.IsMatch(request.userSid, "^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$")) throw new IOException("TUN_INVALID_CALLER_SID");
    string[] parts = request.userSid.Split('-');
    // Splitting S-1-5-21-1-2-3-4 on '-' gives eight parts, and parts 4 to 7 are the four trailing
    // fields. NumberStyles.None parsing rejects any field that overflows a uint, such as
    // 4294967296.
    for (int i = 4; i < parts.Length; i += 1) {
      uint value;
      if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out value)) throw new IOException("TUN_INVALID_CALLER_SID");
    }
    // Built only for its validation: the constructor throws on a string Windows can't parse as a
    // SID, and the object is discarded.
    new SecurityIdentifier(request.userSid);
    return request.userSid;
  }
  private static bool Alive(int processId) {
    if (processId <= 0) return false;
    // GetProcessById throws ArgumentException when no process with that id is running, which maps
    // to false.
    try { using (var process = System.Diagnostics.Process.GetProcessById(processId)) return !process.HasExited; }
    catch (ArgumentException) { return false; }
    // A process of a more privileged account refuses the query, but it is still there.
    catch (Win32Exception) { return true; }
  }
  /// <summary>
  /// Prints the encoded result. When that result holds an error entry, it also writes a one-line
  /// stage/type/code summary to standard error and returns 1. The error value must be a dictionary
  /// with those three keys, or the cast or lookup throws.
  /// </summary>
  private static int WriteConflictProbeResult(Dictionary<string, object> result) {
    Console.WriteLine(ArkAccelerationConflictProbe.EncodeResult(result));
    object error;
    if (!result.TryGetValue("error", out error)) return 0;
    var failure = (Dictionary<string, object>)error;
    Console.Error.WriteLine("TUN_CONFLICT_PROBE_FAILED:stage=" + failure["stage"] + ";type=" + failure["type"] + ";code=" + failure["code"]);
    return 1;
  }
  public static int Run(string[] args) {
    // Handled before any progress measurement, encoding setup or request read, so this mode takes
    // no request input.
    if (args.Length == 1 && args[0] == "--cleanup-install-tree") return ArkUninstallCleanup.Run();
    var progress = new ArkTunNativeProgress(args.Length == 1 && ArkTunNativeProgress.SupportsOperation(args[0]));
    return progress.MeasureExitCode("entrypoint", delegate {
      try {
      // UTF-8 without a byte-order mark on both streams, so the first marker or JSON line carries
      // no extra leading bytes.
      Console.InputEncoding = new System.Text.UTF8Encoding(false);
      Console.OutputEncoding = new System.Text.UTF8Encoding(false);
      if (args.Length != 1) throw new IOException("TUN_NATIVE_INVALID_OPERATION");
      string operation = args[0];
      // Host mode reads no request and runs only under the LocalSystem SID, S-1-5-18.
      if (operation == "--host") {
        if (WindowsIdentity.GetCurrent().User.Value != "S-1-5-18") throw new IOException("TUN_HOST_REQUIRES_SYSTEM");
        return ArkTunNativeHost.Run(ArkTunNativePaths.WorkDir, ArkTunNativePaths.CodeDir, ArkTunNativePaths.Protocol, ArkTunFirewallImplementation.SystemStackFirewall.Ensure);
      }
      bool legacyVerification = operation == "--verify-legacy";
      bool readProtectedRequest = operation == "--verify" || legacyVerification || operation == "--install";
      Request request = ReadRequest(readProtectedRequest, progress);
      return progress.MeasureExitCode("operationDispatch", delegate {
      // These cross-field checks run before the switch, so a bad combination fails before any
      // work. retainLegacyForHealth is allowed only with --prepare-install.
      // allowCleanSystemScriptCheck also needs --prepare-install, with neither a repair baseline
      // nor a retained legacy service.
      if (request.retainLegacyForHealth && operation != "--prepare-install") throw new IOException("TUN_PROTECTED_REPAIR_INPUT_INVALID");
      if (request.allowCleanSystemScriptCheck && (operation != "--prepare-install" || request.retainLegacyForHealth || request.repairBaseline != null))
        throw new IOException("TUN_INSTALL_INPUT_INVALID");
      // Commit, rollback or a retained legacy service all demand an authentic baseline, either
      // shared48 or a branded one.
      bool protectedRepairIntent = operation == "--rollback-protected-repair" || operation == "--commit-protected-repair" || request.retainLegacyForHealth;
      bool authenticIntent = request.repairBaseline == "shared48" || ArkTunNativeDeployment.IsBrandedBaseline(request.repairBaseline);
      // Outside that intent, a baseline may appear only on --verify-protected-repair-baseline and
      // must be authentic there; for example, --start-service with repairBaseline shared48 throws.
      if (protectedRepairIntent ? !authenticIntent : request.repairBaseline != null && (operation != "--verify-protected-repair-baseline" || !authenticIntent)) throw new IOException("TUN_PROTECTED_REPAIR_INPUT_INVALID");
      // Applied for every operation before any case runs, whether or not the case uses it.
      ArkTunNativeDeployment.SetOwnedReadOnlyAuxiliaries(request.ownedReadOnlyAuxiliaries);
      switch (operation) {
      case "--migrate-speed-storage":
      case "--clean-retired-storage":
      case "--inspect-retired-storage":
        Administrator();
        // One call serves all three operations. The second flag is set only for
        // --clean-retired-storage and the last only for --migrate-speed-storage, so
        // --inspect-retired-storage passes false for both.
        bool retired = ArkTunNativeDeployment.RetiredBrandedStorage(
          CallerSid(request),
          operation == "--clean-retired-storage",
          request.expected,
          operation == "--migrate-speed-storage"
        );
        Console.WriteLine("ARK_RETIRED_STORAGE|" + (retired ? "1" : "0"));
        break;
      // Runs without the administrator check and reads no request fields.
      case "--inspect-installation-shells":
        Console.WriteLine("ARK_TUN_SHELL_INSPECTION|" + Json.Serialize(progress.Measure("shellIdentityInspection",
          delegate { return ArkTunNativeDeployment.InspectInstallationShells(); })));
        break;
      case "--register-uninstall":
        Administrator();
        ArkUninstallMaintenance.Register(request.appDir, request.exeName, CallerSid(request), request.installDate, request.restoredVersionOnly);
        break;
      case "--unregister-uninstall":
        Administrator();
        if (request.freshReset) ArkUninstallMaintenance.UnregisterForFreshReset(CallerSid(request));
        else ArkUninstallMaintenance.Unregister(request.appDir, CallerSid(request));
        break;
      case "--uninstall-stop-service":
        Administrator();
        ArkUninstallMaintenance.StopService();
        break;
      case "--uninstall-remove-service":
        Administrator();
        if (request.freshReset) {
          // A fresh reset passes three callbacks. The first resets the adapter, reporting
          // unconfirmed when no verified adapter id was given. The second requires the filtering
          // objects to be absent and no adapter to be running. The third restores a journal and
          // writes its log lines to standard error.
          string reset = ArkTunNativeDeployment.RemoveServicesForFreshInstall(
            CallerSid(request),
            delegate { return request.verifiedAdapterId == null ? "unconfirmed" : ArkTunNativeAdapters.ResetVerifiedAdapter(request.verifiedAdapterId, request.verifiedAdapterIndex); },
            delegate { return ArkCleanInstallGuard.Absent() && !ArkTunNativeAdapters.IsRunning(); },
            delegate(string journalPath) { return ArkTunNativeAdapters.RestoreConflictJournalFile(journalPath, delegate(string line) { Console.Error.WriteLine(line); }); }
          );
          Console.WriteLine("ARK_TUN_NETWORK_RESET|1|" + reset);
        } else {
          ArkUninstallMaintenance.RemoveService(CallerSid(request));
        }
        break;
      case "--uninstall-stop-processes":
        Administrator();
        if (request.freshReset) {
          // Called only so that an invalid caller SID throws before any process is stopped; the
          // returned value is not needed.
          CallerSid(request);
          ArkUninstallMaintenance.StopOrphanWebViews(request.exeName, request.selfPid, request.webViewDirs ?? new string[0]);
        } else ArkUninstallMaintenance.StopProcesses(request.appDir, request.exeName, request.selfPid, request.webViewDirs ?? new string[0]);
        break;
      case "--probe-conflicts":
        // Failures inside the probe, including a bad caller SID, come back as a probe result with
        // the caller stage. Failures before dispatch get the request stage in the outer catch
        // instead.
        try { return WriteConflictProbeResult(ArkAccelerationConflictProbe.Probe(CallerSid(request))); }
        catch (Exception failure) { return WriteConflictProbeResult(ArkAccelerationConflictProbe.Failure(failure, "caller")); }
      case "--verify":
      case "--verify-legacy":
        // A null mode is allowed and falls through to the full Verify call below.
        if (request.verificationMode != null && request.verificationMode != "full" && request.verificationMode != "readiness")
          throw new IOException("TUN_VERIFICATION_INPUT_INVALID");
        // --verify accepts none of these selectors and no legacyWorkspace. --verify-legacy accepts
        // at most one selector, and previousBrandedService cannot be combined with
        // legacyWorkspace.
        int legacySelectors = (request.legacyService ? 1 : 0) + (request.flatService ? 1 : 0) + (request.sharedSpeedService ? 1 : 0) + (request.previousBrandedService ? 1 : 0);
        if ((!legacyVerification && (legacySelectors > 0 || request.legacyWorkspace)) ||
            legacySelectors > 1 || (request.previousBrandedService && request.legacyWorkspace)) throw new IOException("TUN_VERIFICATION_INPUT_INVALID");
        bool legacySelected = legacySelectors > 0;
        // For --verify-legacy the checks run in this order. previousBrandedService takes WorkDir,
        // and legacyWorkspace takes LegacyWorkDir. sharedSpeedService takes LegacySharedWorkDir
        // with no fallback, so a null there is rejected below. Any other selector takes
        // LegacySharedWorkDir, or WorkDir if that is null. With no selector it is
        // LegacySharedWorkDir, or LegacyWorkDir if that is null.
        string workDir = legacyVerification
          ? (request.previousBrandedService ? ArkTunNativePaths.WorkDir : request.legacyWorkspace ? ArkTunNativePaths.LegacyWorkDir : legacySelected ? (request.sharedSpeedService ? ArkTunNativePaths.LegacySharedWorkDir : ArkTunNativePaths.LegacySharedWorkDir ?? ArkTunNativePaths.WorkDir) : ArkTunNativePaths.LegacySharedWorkDir ?? ArkTunNativePaths.LegacyWorkDir)
          : ArkTunNativePaths.WorkDir;
        // Follows the single selector, else CodeDir; --verify never has a selector, so it always
        // uses CodeDir.
        string codeDir = request.previousBrandedService ? ArkTunNativePaths.PreviousBrandedCodeDir : request.sharedSpeedService ? ArkTunNativePaths.LegacySharedCodeDir : request.flatService ? ArkTunNativePaths.FlatCodeDir : request.legacyService ? ArkTunNativePaths.LegacyCodeDir : ArkTunNativePaths.CodeDir;
        // Legacy verification only reads. It refuses an unresolved directory, recording, readiness
        // mode, a protocol other than the current one, and non-empty expected hashes when a legacy
        // service is selected.
        if (legacyVerification && (workDir == null || codeDir == null || request.recordVerified || request.verificationMode == "readiness" || request.protocol != ArkTunNativePaths.Protocol || legacySelected && request.expected != null && request.expected.Count != 0)) throw new IOException("TUN_VERIFICATION_INPUT_INVALID");
        // Recording needs the current protocol, and readiness mode may record only when
        // autoFullVerification is set.
        if (request.recordVerified && (request.protocol != ArkTunNativePaths.Protocol || request.verificationMode == "readiness" && !request.autoFullVerification)) throw new IOException("TUN_VERIFICATION_INPUT_INVALID");
        if (request.recordVerified) Administrator();
        string userSid = CallerSid(request);
        var expectedHashes = request.expected ?? new Dictionary<string, string>();
        // When recording, the lock is held across verification and recording and released in the
        // finally after the result is printed.
        IDisposable deploymentLock = null;
        try {
        if (request.recordVerified) {
          deploymentLock = ArkTunNativeDeployment.AcquireDeploymentLock(15000, true);
          if (deploymentLock == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
          // Runs under the lock and before verification starts.
          ArkTunNativeDeployment.RecoverInterruptedFlatMigration(ArkTunNativePaths.WorkDir, ArkTunNativePaths.CodeDir, userSid, request.protocol);
        }
        // Readiness always checks the current CodeDir and WorkDir; the earlier checks leave no
        // legacy selector that could reach it.
        var result = request.verificationMode == "readiness"
          ? ArkTunNativeSecurity.VerifyReadiness(ArkTunNativePaths.CodeDir, ArkTunNativePaths.WorkDir, userSid, request.protocol, expectedHashes, request.autoFullVerification)
          : ArkTunNativeSecurity.Verify(codeDir, workDir, userSid, request.protocol, expectedHashes);
        // A nonzero processId asks to confirm the protection host. That needs a positive id, no
        // recording, no flat or legacy selector, and deploymentTrusted exactly true.
        if (request.processId != 0) {
          if (request.processId < 0 || request.recordVerified || request.flatService || request.legacyService ||
              !Equals(result["deploymentTrusted"], true)) throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");
          ArkTunNativeDeployment.AssertProtectionHost(codeDir, request.sharedSpeedService, request.processId);
        }
        // Marking the manifest and retiring the legacy migration happen only for a trusted
        // full-mode result; the stopwatch times just this step.
        if (request.recordVerified && (bool)result["trusted"] && Equals(result["verificationMode"], "full")) {
          var stopwatch = System.Diagnostics.Stopwatch.StartNew();
          bool successful = false;
          try {
            ArkTunNativeSecurity.MarkVerifiedManifest(ArkTunNativePaths.CodeDir, ArkTunNativePaths.WorkDir, userSid, request.protocol, expectedHashes, result);
            ArkTunNativeDeployment.RetireVerifiedLegacyMigration(ArkTunNativePaths.CodeDir);
            successful = true;
          } catch (Exception recordFailure) {
            // The failure fields go into a new dictionary holding the same entries, so the printed
            // JSON and the exit code both show the untrusted, failed record.
            result = new Dictionary<string, object>(result);
            result["trusted"] = false;
            result["deploymentTrusted"] = false;
            result["action"] = "fail";
            result["failureCode"] = "TUN_DEPLOYMENT_VERIFICATION_RECORD_FAILED";
            result["failureStage"] = "manifest";
            result["failureTarget"] = Path.Combine(ArkTunNativePaths.CodeDir, "trusted-files.json");
            result["aclFailure"] = recordFailure.Data["ArkAclFailure"];
            Console.Error.WriteLine("TUN_DEPLOYMENT_VERIFICATION_RECORD_FAILED:HRESULT=0x" + recordFailure.HResult.ToString("X8", CultureInfo.InvariantCulture));
          } finally {
            // Added on success and on failure alike, with the elapsed milliseconds from the
            // stopwatch.
            result["verificationRecord"] = new Dictionary<string, object> { { "status", successful ? "success" : "failed" }, { "durationMs", stopwatch.ElapsedMilliseconds } };
          }
        }
        // A failed record has already set trusted to false, and a result left in readiness mode
        // recorded nothing, so cleanup only follows a successful record.
        if (request.recordVerified && (bool)result["trusted"] && Equals(result["verificationMode"], "full")) ArkTunNativeDeployment.TryCleanupRetiredLegacyArtifacts();
        Console.WriteLine(Json.Serialize(result));
        // 1 when untrusted, otherwise 0; a failed record already cleared trusted, so it also
        // yields 1.
        return !(bool)result["trusted"] ? 1 : 0;
        } finally {
          if (deploymentLock != null) deploymentLock.Dispose();
        }
      case "--prepare-install":
      case "--install":
        Administrator();
        if (request.protocol != ArkTunNativePaths.Protocol) throw new IOException("TUN_NATIVE_PROTOCOL_MISMATCH");
        try {
        // PrepareInstall receives the clean-install guard only when allowCleanSystemScriptCheck
        // was requested, and null otherwise.
        var verification = operation == "--prepare-install"
          ? ArkTunNativeDeployment.PrepareInstall(request.sourceDir, ArkTunNativePaths.WorkDir, ArkTunNativePaths.CodeDir, CallerSid(request), request.protocol, request.expected, request.retainLegacyForHealth, request.repairBaseline, request.allowCleanSystemScriptCheck ? (Func<bool>)delegate { return ArkCleanInstallGuard.Absent() && !ArkTunNativeAdapters.IsRunning(); } : null)
          : ArkTunNativeDeployment.Install(request.sourceDir, ArkTunNativePaths.WorkDir, ArkTunNativePaths.CodeDir, CallerSid(request), request.protocol, request.expected);
        Console.WriteLine("ARK_TUN_DEPLOYMENT_VERIFIED|" + Json.Serialize(verification));
        } catch (ArkTunNativeDeployment.InstallPreparationDeferredException deferred) {
          Console.WriteLine("ARK_TUN_INSTALL_PREPARATION|" + Json.Serialize(new Dictionary<string, object> {
            { "schema", 1 }, { "status", "deferred" }, { "reason", "TUN_INSTALL_PREPARATION_BUSY" }, { "details", deferred.Details }
          }));
          return 170;
        } catch (ArkTunNativeDeployment.PostVerificationException postVerified) {
          Console.WriteLine("ARK_TUN_DEPLOYMENT_VERIFIED|" + Json.Serialize(new Dictionary<string, object> {
            { "schema", 1 },
            { "deploymentAction", postVerified.DeploymentAction },
            { "postverified", false },
            { "verification", postVerified.Verification },
            { "postVerificationDurationMs", postVerified.PostVerificationDurationMs }
          }));
          postVerified.Data["ArkTunFailureOperation"] = "verifyService";
          throw;
        } catch (Exception installFailure) {
          // Keeps any existing tag, such as authorizeTun, and sets deployService only when no tag
          // is present.
          if (!installFailure.Data.Contains("ArkTunFailureOperation")) installFailure.Data["ArkTunFailureOperation"] = "deployService";
          throw;
        }
        break;
      case "--verify-protected-repair-baseline":
        Administrator();
        if (request.protocol != ArkTunNativePaths.Protocol) throw new IOException("TUN_PROTECTED_REPAIR_INPUT_INVALID");
        string protectedRepairBaseline = ArkTunNativeDeployment.VerifyProtectedRepairBaseline(
          CallerSid(request), request.protocol, request.expected, request.repairBaseline);
        // The returned baseline is checked again, so an unconfirmed answer fails even though the
        // input was already validated.
        if (protectedRepairBaseline != "shared48" && !ArkTunNativeDeployment.IsBrandedBaseline(protectedRepairBaseline)) throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");
        Console.WriteLine("ARK_TUN_PROTECTED_REPAIR|1|" + protectedRepairBaseline);
        // Returns directly, so this operation prints no ARK_TUN_DEPLOYMENT_RESULT line.
        return 0;
      case "--commit-protected-repair":
      case "--rollback-protected-repair":
        Administrator();
        if (request.protocol != ArkTunNativePaths.Protocol) throw new IOException("TUN_PROTECTED_REPAIR_INPUT_INVALID");
        bool commit = operation == "--commit-protected-repair";
        if (!ArkTunNativeDeployment.CompleteProtectedRepair(
          CallerSid(request), request.protocol, request.expected, commit, request.repairBaseline))
          throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");
        Console.WriteLine("ARK_TUN_PROTECTED_REPAIR|1|" + (commit ? "committed" : "rolledBack"));
        return 0;
      case "--prepare-state":
        Administrator();
        ArkTunNativeDeployment.PrepareStateFile(request.path, ArkTunNativePaths.CodeDir, CallerSid(request));
        break;
      case "--start-service":
        Administrator();
        ArkTunNativeDeployment.StartService();
        break;
      case "--start-idle-service":
        Administrator();
        // When the idle start is refused, the deferred marker and exit code 170 take the place of
        // the OK line.
        if (!ArkTunNativeDeployment.TryStartIdleService()) {
          Console.WriteLine("ARK_TUN_DEPLOYMENT_RESULT|DEFERRED|170");
          return 170;
        }
        break;
      case "--uninstall":
        Administrator();
        ArkTunNativeDeployment.Uninstall(ArkTunNativePaths.WorkDir, ArkTunNativePaths.CodeDir, null, null, null);
        break;
      // The query operations need no administrator rights and return 0 right after their output,
      // without the OK line.
      case "--running-adapter":
        Console.WriteLine(ArkTunNativeAdapters.IsRunning() ? "1" : "0");
        return 0;
      case "--inspect-adapters":
        Console.WriteLine(Json.Serialize(ArkTunNativeAdapters.Inspect(request.ids ?? new string[0])));
        return 0;
      case "--capture-adapters":
        Console.WriteLine(Json.Serialize(ArkTunNativeAdapters.Capture(request.ids ?? new string[0])));
        return 0;
      case "--process-alive":
        Console.WriteLine(Alive(request.processId) ? "1" : "0");
        return 0;
      default:
        throw new IOException("TUN_NATIVE_INVALID_OPERATION");
      }
      // Reached only by cases that break; cases that return have already written their own output.
      Console.WriteLine("ARK_TUN_DEPLOYMENT_RESULT|OK|0");
      return 0;
      });
      } catch (Exception ex) {
      // Even request or validation failures for the probe still produce a probe result, tagged
      // with the request stage.
      if (args.Length == 1 && args[0] == "--probe-conflicts")
        return WriteConflictProbeResult(ArkAccelerationConflictProbe.Failure(ex, "request"));
      var diagnostic = new System.Text.StringBuilder();
      Exception current = ex;
      int? nativeError = null;
      // Walks at most eight exceptions down the inner chain. The first native code found becomes
      // the native error: a Win32 code, or 2 for a missing file or 3 for a missing directory.
      for (int depth = 0; current != null && depth < 8; depth += 1, current = current.InnerException) {
        var win32 = current as Win32Exception;
        if (!nativeError.HasValue && win32 != null) nativeError = win32.NativeErrorCode;
        if (!nativeError.HasValue && current is FileNotFoundException) nativeError = 2;
        if (!nativeError.HasValue && current is DirectoryNotFoundException) nativeError = 3;
        if (depth != 0) diagnostic.Append(" -> ");
        // Each link holds its type, an eight-digit hex HRESULT and its message, with line breaks
        // turned into spaces so the whole chain stays on one line.
        diagnostic.Append(current.GetType().Name).Append("[HRESULT=0x").Append(current.HResult.ToString("X8", CultureInfo.InvariantCulture)).Append("]: ")
          .Append(current.Message.Replace('\r', ' ').Replace('\n', ' '));
      }
      string detail = diagnostic.ToString();
      // Truncated to 4096 characters before printing.
      if (detail.Length > 4096) detail = detail.Substring(0, 4096);
      Console.Error.WriteLine(detail);
      // An uninstall product data line stored in the exception data is passed on to standard error
      // unchanged.
      if (ex.Data["ARK_UNINSTALL_PRODUCT_DATA|"] is string uninstallProductDataLine) Console.Error.WriteLine(uninstallProductDataLine);
      // Only these deployment operations get the extra lines. The code is the native error when
      // one was found and the HRESULT otherwise; for example, --install without administrator
      // rights reports 740, source win32, operation authorizeTun.
      if (args.Length == 1 && (args[0] == "--start-service" || args[0] == "--install" || args[0] == "--prepare-install")) {
        Console.WriteLine("ARK_TUN_DEPLOYMENT_FAILURE|" + (nativeError ?? ex.HResult).ToString(CultureInfo.InvariantCulture));
        Console.WriteLine("ARK_TUN_DEPLOYMENT_FAILURE_SOURCE|" + (nativeError.HasValue ? "win32" : "hresult"));
        if (ex.Data["ArkTunFailureStage"] is string failureStage) Console.WriteLine("ARK_TUN_DEPLOYMENT_FAILURE_STAGE|" + failureStage);
        if (ex.Data["ArkTunFailureRole"] is string failureRole) Console.WriteLine("ARK_TUN_DEPLOYMENT_FAILURE_ROLE|" + failureRole);
        if (ex.Data["ArkTunFailureOperation"] is string failureOperation) Console.WriteLine("ARK_TUN_DEPLOYMENT_FAILURE_OPERATION|" + failureOperation);
      }
      // Always the last line on failure, carrying the same truncated diagnostic, followed by exit
      // code 1.
      Console.WriteLine("ARK_TUN_DEPLOYMENT_RESULT|ERROR|1|" + detail);
      return 1;
      }
    });
  }
}
