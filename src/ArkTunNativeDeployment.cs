/*
 * Installs, checks and starts the Windows service for the TUN component, and drives file
 * deployment from a snapshot directory. Service Control Manager queries confirm that the
 * registered service is an own-process service running the quoted executable in the code directory
 * as LocalSystem; the same rules are used when creating the registration. InstallVerifiedSnapshot
 * asks an IInstallOperations object to verify the current code directory, then takes the reuse,
 * update or install path from the returned dictionary. It publishes files and a trusted-files.json
 * manifest, verifies again, records the result and can start the service. Steps run through named
 * timing or detail wrappers so durations and failures are tied to a stage, and some failures get
 * an "ArkTunFailureOperation" entry in the exception's Data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
  /// <summary>
  /// Opens the manager with connect access and the service with query-config access, then hands
  /// over to ReadTrustedServiceConfiguration. The nested finally blocks close the service handle
  /// before the manager handle, also when the check throws.
  /// </summary>
  static uint ReadTrustedServiceRegistration(string codeDir, string serviceName, string serviceExe, out string displayName) {
    IntPtr manager = OpenSCManager(null, null, 0x0001U);
    if (manager == IntPtr.Zero) throw NativeError();
    try {
      IntPtr service = OpenService(manager, serviceName, 0x0001U);
      if (service == IntPtr.Zero) throw NativeError();
      try {
        return ReadTrustedServiceConfiguration(service, codeDir, serviceExe, out displayName);
      } finally { CloseServiceHandle(service); }
    } finally { CloseServiceHandle(manager); }
  }

  static uint ReadTrustedServiceConfiguration(IntPtr service, string codeDir, string serviceExe, out string displayName) {
    uint needed;
    // Size probe with no buffer: the call is expected to fail with 122 (insufficient buffer) and
    // put the needed byte count in needed. Any other last-error value is thrown as a
    // Win32Exception.
    QueryServiceConfig(service, IntPtr.Zero, 0, out needed);
    int error = Marshal.GetLastWin32Error();
    if (error != 122) throw new Win32Exception(error);
    // Caps the allocation at 64 KiB. A zero or larger size is reported with the same code as a
    // wrong registration.
    if (needed == 0 || needed > 65536U) throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
    IntPtr buffer = Marshal.AllocHGlobal((int)needed);
    try {
      if (!QueryServiceConfig(service, buffer, needed, out needed)) throw NativeError();
      // The string fields of the returned structure point into this same buffer, so every string
      // is read before the finally block frees it.
      ServiceConfig config = (ServiceConfig)Marshal.PtrToStructure(
        buffer,
        typeof(ServiceConfig));
      string binary = Marshal.PtrToStringUni(config.Binary);
      string account = Marshal.PtrToStringUni(config.Account);
      // Example: codeDir C:\A and serviceExe s.exe give "C:\A\s.exe" with the quotes included.
      // Matching is exact apart from case, so an unquoted path or added arguments are rejected.
      string expected = "\"" + Path.Combine(codeDir, serviceExe) + "\"";
      // 0x10 is the own-process service type, the same type that RegisterService creates.
      if (config.Type != 0x00000010U ||
          !String.Equals(binary, expected, StringComparison.OrdinalIgnoreCase) ||
          !String.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase)) {
        throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
      }
      displayName = Marshal.PtrToStringUni(config.DisplayName);
      // Returns the start type so RegisterService can compare it with the 2 or 3 it wants.
      return config.Start;
    } finally { Marshal.FreeHGlobal(buffer); }
  }

  public static void StartService() {
    RequireAdministrator();
    // A null lock means the lock could not be taken within the 15000 timeout, and that is reported
    // as busy rather than waited out.
    using (IDisposable deployLock = AcquireDeploymentLock(15000, false)) {
      if (deployLock == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
      string codeDir = ArkTunNativePaths.CodeDir;
      try {
        // Failures of the manifest or registration check are tagged verifyService. Start failures
        // are tagged startService inside StartRegisteredService.
        ArkTunNativeSecurity.AssertTrustedManifest(codeDir, ArkTunNativePaths.WorkDir);
        AssertServiceRegistration(codeDir);
      } catch (Exception ex) {
        ex.Data["ArkTunFailureOperation"] = "verifyService";
        throw;
      }
      StartVerifiedService();
    }
  }

  /// <summary>
  /// Takes the lock with a zero timeout and returns false instead of throwing when the lock is held
  /// or the installation is not idle. Verification failures after that still throw, and they carry
  /// no operation tag.
  /// </summary>
  public static bool TryStartIdleService() {
    RequireAdministrator();
    using (IDisposable deployLock = AcquireDeploymentLock(0, false)) {
      if (deployLock == null || !InstallationIdle(ArkTunNativePaths.WorkDir, new NativeInstallationIdleProbe())) return false;
      string codeDir = ArkTunNativePaths.CodeDir;
      ArkTunNativeSecurity.AssertTrustedManifest(codeDir, ArkTunNativePaths.WorkDir);
      AssertServiceRegistration(codeDir);
      StartVerifiedService();
      return true;
    }
  }

  /// <summary>
  /// Checks admin rights and the legacy condition again, so every start path runs these checks
  /// right before the start.
  /// </summary>
  static void StartVerifiedService() {
    RequireAdministrator();
    AssertLegacyCannotStart();
    StartRegisteredService(ServiceName);
  }

  static void StartRegisteredService(string serviceName) {
    // Each step runs under a named ArkTunDeploymentDetails.Run label, so a failure can be traced
    // to that step.
    ServiceController service = ArkTunDeploymentDetails.Run("controllerOpen", delegate { return new ServiceController(serviceName); });
    try {
      // Returns early when the service is already running, so no Start call is made.
      if (ArkTunDeploymentDetails.Run("initialStatus", delegate {
        service.Refresh();
        return service.Status == ServiceControllerStatus.Running;
      })) return;
      // A service that is still stopping is first waited on for up to 20 seconds, so Start is
      // issued against a stopped service. WaitForStatus throws if that time runs out.
      if (service.Status == ServiceControllerStatus.StopPending) {
        ArkTunDeploymentDetails.Run("waitStopped", delegate { service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); });
      }
      // When another caller has already put the service in StartPending, Start is skipped but the
      // wait for Running below still applies.
      if (ArkTunDeploymentDetails.Run("statusRefresh", delegate {
        service.Refresh();
        return service.Status != ServiceControllerStatus.StartPending;
      })) ArkTunDeploymentDetails.Run("startCall", delegate { service.Start(); });
      ArkTunDeploymentDetails.Run("waitRunning", delegate { service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20)); });
    } catch (Exception ex) {
      ex.Data["ArkTunFailureOperation"] = "startService";
      throw;
    } finally { ArkTunDeploymentDetails.Run("controllerCleanup", delegate { service.Dispose(); }); }
  }

  static void RemoveService() { RemoveService(ServiceName); }

  /// <summary>
  /// Opens the service with DELETE access. Error 1060 (service does not exist) returns at once
  /// without waiting, and 1072 (already marked for deletion) counts as success.
  /// </summary>
  static void RemoveService(string serviceName) {
    IntPtr manager = OpenSCManager(null, null, 0x0001U);
    if (manager == IntPtr.Zero) throw NativeError();
    try {
      IntPtr service = OpenService(manager, serviceName, 0x00010000U);
      if (service == IntPtr.Zero) {
        int error = Marshal.GetLastWin32Error();
        if (error == 1060) return;
        throw new Win32Exception(error);
      }
      try {
        if (!DeleteService(service)) {
          int error = Marshal.GetLastWin32Error();
          if (error != 1072) throw new Win32Exception(error);
        }
      } finally { CloseServiceHandle(service); }
    } finally { CloseServiceHandle(manager); }
    // DeleteService only marks the entry, so the code waits for it to disappear after both handles
    // have been closed.
    WaitForServiceRemoval(serviceName);
  }

  /// <summary>
  /// Polls every 100 ms for up to 10 seconds, then throws System.TimeoutException with
  /// TUN_SERVICE_REMOVAL_TIMEOUT.
  /// </summary>
  static void WaitForServiceRemoval(string serviceName) {
    DateTime deadline = DateTime.UtcNow.AddSeconds(10);
    while (ServiceInstalled(serviceName)) {
      if (DateTime.UtcNow >= deadline) throw new System.TimeoutException("TUN_SERVICE_REMOVAL_TIMEOUT");
      Thread.Sleep(100);
    }
  }

  static void RegisterService(string codeDir, bool requireMissing = false) {
    // The start type is 2 (automatic) when there is no legacy migration record, and 3 (demand)
    // when one exists.
    uint start = ArkTunNativeSecurity.ReadLegacyMigration(codeDir) == null ? 2U : 3U;
    // An existing registration is first checked for path, type and account. Only its start type is
    // then changed, or the call throws when requireMissing is set.
    if (ServiceInstalled(ServiceName)) {
      if (requireMissing) throw new IOException("TUN_INSTALL_PREPARATION_BUSY");
      uint currentStart = AssertServiceRegistration(codeDir, ServiceName, ServiceExe);
      if (currentStart != start) ConfigureService(ServiceName, start, null, codeDir, currentStart);
      return;
    }
    IntPtr manager = OpenSCManager(null, null, 0x0002U);
    if (manager == IntPtr.Zero) throw NativeError();
    try {
      // Creates an own-process service with normal error control, the quoted executable path and
      // LocalSystem, which are exactly the values ReadTrustedServiceConfiguration accepts later.
      // The handle is closed at once, because only the registration is needed.
      IntPtr service = CreateService(manager, ServiceName, "Melvania TUN 服务", 0x0001U, 0x10U, start, 0x0001U, "\"" + Path.Combine(codeDir, ServiceExe) + "\"", null, IntPtr.Zero, null, "LocalSystem", null);
      if (service == IntPtr.Zero) throw NativeError();
      CloseServiceHandle(service);
    } finally { CloseServiceHandle(manager); }
  }

  /// <summary>
  /// Retries only on Win32 error 32 (sharing violation). The delays run 100, 200, 400 and 800 ms,
  /// so there are at most five attempts; when the next delay would be 1600 the error is thrown. The
  /// recheck runs between attempts, and an exception from it ends the loop.
  /// </summary>
  internal static void ApplyRuntimeAclWithRetry(Action apply, Action recheck) {
    int delayMs = 100;
    while (true) {
      try { apply(); break; }
      catch (Exception ex) {
        if (ArkTunDeploymentDetails.Win32Code(ex) != 32 || delayMs > 800) throw;
      }
      ArkTunDeploymentDetails.Retry();
      ArkTunDeploymentDetails.Run("retryDelay", delegate { System.Threading.Thread.Sleep(delayMs); });
      using (ArkTunDeploymentDetails.RuntimeObject(null, "runtimeService")) ArkTunDeploymentDetails.Run("retryRecheck", recheck);
      delayMs *= 2;
    }
  }

  /// <summary>
  /// Returns null for a null dictionary, a missing key or a stored null alike.
  /// </summary>
  static object ResultValue(Dictionary<string, object> result, string key) { object value; return result != null && result.TryGetValue(key, out value) ? value : null; }
  internal static bool VerifiedForReuse(Dictionary<string, object> result, int protocol) {
    string[] changed = ResultValue(result, "changedFiles") as string[]; string[] mismatch = ResultValue(result, "mismatchReasons") as string[];
    // The boxed types must match exactly. For example, a schema stored as a long 1 fails the int
    // test, and "trusted" must be a boxed bool true. Lists of changed files or mismatch reasons
    // that are empty but present pass, while missing ones fail.
    return ResultValue(result, "schema") is int && (int)ResultValue(result, "schema") == 1 &&
      ResultValue(result, "expectedProtocol") is int && (int)ResultValue(result, "expectedProtocol") == protocol &&
      ResultValue(result, "actualProtocol") is int && (int)ResultValue(result, "actualProtocol") == protocol &&
      Object.Equals(ResultValue(result, "trusted"), true) && Object.Equals(ResultValue(result, "deploymentTrusted"), true) &&
      Object.Equals(ResultValue(result, "action"), "reuse") && changed != null && changed.Length == 0 &&
      mismatch != null && mismatch.Length == 0 && ResultValue(result, "failureCode") == null &&
      ResultValue(result, "failureStage") == null && ResultValue(result, "failureTarget") == null;
  }
  /// <summary>
  /// Builds a failure result in the verifier's shape, with every stage duration at zero.
  /// actualProtocol is null, so VerifiedForReuse always rejects it.
  /// </summary>
  internal static Dictionary<string, object> PostVerificationFailure(string codeDir, int protocol, string code) {
    Dictionary<string, object> durations = new Dictionary<string, object>();
    foreach (string stage in new string[] { "codeTree", "codeAcl", "manifest", "fileHashes", "runtimeTree", "runtimeAcl", "scm" }) durations[stage] = 0L;
    return new Dictionary<string, object> { { "schema", 1 }, { "trusted", false }, { "action", "fail" }, { "deploymentTrusted", false },
      { "changedFiles", new string[0] }, { "mismatchReasons", new string[0] }, { "actualProtocol", null }, { "expectedProtocol", protocol },
      { "failureCode", code }, { "failureStage", "postVerification" }, { "failureTarget", codeDir }, { "stageDurationsMs", durations } };
  }
  static Dictionary<string, object> VerifyPublishedDeployment(string action, string codeDir, string workDir, string userSid, int protocol,
      Dictionary<string, string> expected, IInstallOperations operations, out long durationMs) {
    Stopwatch stopwatch = Stopwatch.StartNew();
    Dictionary<string, object> result;
    try { result = operations.Verify(codeDir, workDir, userSid, protocol, expected); }
    catch (Exception) {
      // A verifier exception is replaced by a result with a fixed code. The original exception is
      // not attached.
      throw new PostVerificationException(action, PostVerificationFailure(codeDir, protocol, "TUN_DEPLOYMENT_POSTVERIFY_ERROR"), stopwatch.ElapsedMilliseconds);
    }
    durationMs = stopwatch.ElapsedMilliseconds;
    if (!VerifiedForReuse(result, protocol)) {
      // Keeps the verifier's own failure only when it reports trusted as false with a non-empty
      // failureCode string. Anything else, such as trusted true with action "update", becomes a
      // protocol failure.
      if (!(ResultValue(result, "trusted") is bool) || (bool)ResultValue(result, "trusted") || !(ResultValue(result, "failureCode") is string) || String.IsNullOrEmpty((string)ResultValue(result, "failureCode"))) {
        result = PostVerificationFailure(codeDir, protocol, "TUN_DEPLOYMENT_POSTVERIFY_PROTOCOL");
      }
      throw new PostVerificationException(action, result, durationMs);
    }
    return result;
  }
  static void RecordVerifiedDeployment(string action, string codeDir, string workDir, string userSid, int protocol,
      Dictionary<string, string> expected, Dictionary<string, object> verification, IInstallOperations operations, long durationMs) {
    try { operations.RecordVerified(codeDir, workDir, userSid, protocol, expected, verification); }
    catch (Exception) {
      Dictionary<string, object> failure = PostVerificationFailure(codeDir, protocol, "TUN_DEPLOYMENT_VERIFICATION_RECORD_FAILED");
      // Ties the failure to the manifest stage and the published trusted-files.json path, instead
      // of the post-verification defaults.
      failure["failureStage"] = "manifest";
      failure["failureTarget"] = Path.Combine(codeDir, "trusted-files.json");
      throw new PostVerificationException(action, failure, durationMs);
    }
  }
  static Dictionary<string, object> InstallationResult(string action, Dictionary<string, object> verification, long durationMs) {
    return new Dictionary<string, object> { { "schema", 1 }, { "deploymentAction", action }, { "postverified", true },
      { "postVerificationDurationMs", durationMs }, { "verification", verification } };
  }
  static void ReportPlan(string action, string[] changed) {
    Dictionary<string, object> plan = new Dictionary<string, object> { { "action", action }, { "changedFiles", changed } };
    // Writes one stdout line, for example
    // ARK_TUN_DEPLOYMENT_PLAN|{"action":"update","changedFiles":["a.dll"]}.
    Console.WriteLine("ARK_TUN_DEPLOYMENT_PLAN|" + new JavaScriptSerializer().Serialize(plan));
  }
  static void PublishManifest(string snapshot, string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, IInstallOperations operations) {
    // Every expected file already in the code directory must match its hash before the manifest is
    // written. The manifest is therefore the last thing published.
    foreach (KeyValuePair<string, string> entry in expected) {
      using (ArkTunDeploymentDetails.Target(entry.Key)) ArkTunDeploymentDetails.Run("publishedHashes", delegate { AssertHash(Path.Combine(codeDir, entry.Key), entry.Value); });
    }
    // An unexpected wintun.dll or a leftover legacy library makes publishing fail after the files
    // have been copied.
    if (!expected.ContainsKey("wintun.dll") && File.Exists(Path.Combine(codeDir, "wintun.dll"))) throw new IOException("TUN_UPDATE_OPTIONAL_LIBRARY_REMAINS");
    if (File.Exists(Path.Combine(codeDir, LegacyCoreLibrary))) throw new IOException("TUN_UPDATE_LEGACY_LIBRARY_REMAINS");
    using (ArkTunDeploymentDetails.Target("trusted-files.json")) {
      ArkTunDeploymentDetails.Run("manifestWrite", delegate {
        Dictionary<string, object> manifest = new Dictionary<string, object>();
        manifest["schema"] = 1;
        manifest["userSid"] = userSid;
        manifest["runtimePath"] = workDir;
        manifest["protocol"] = protocol;
        manifest["files"] = expected;
        // The manifest is written into the snapshot as UTF-8 without a byte order mark, then
        // copied into place through PublishFile like the other files.
        File.WriteAllText(Path.Combine(snapshot, "trusted-files.json"), new JavaScriptSerializer().Serialize(manifest), new UTF8Encoding(false));
      });
      operations.PublishFile(Path.Combine(snapshot, "trusted-files.json"), Path.Combine(codeDir, "trusted-files.json"));
    }
  }

  internal static Dictionary<string, object> InstallVerifiedSnapshot(string snapshot, string workDir, string codeDir, string userSid, int protocol,
      Dictionary<string, string> expected, IInstallOperations operations, bool startService = true, Action prePublishGuard = null) {
    DeploymentTimings timings = new DeploymentTimings();
    // Timings are written in the finally block, so a failed install still reports the stages it
    // reached.
    try {
      return InstallVerifiedSnapshotMeasured(snapshot, workDir, codeDir, userSid, protocol, expected,
        operations, timings, startService, prePublishGuard, null);
    } finally { timings.Write(); }
  }

  static Dictionary<string, object> InstallVerifiedSnapshotMeasured(string snapshot, string workDir, string codeDir, string userSid, int protocol,
      Dictionary<string, string> expected, IInstallOperations operations, DeploymentTimings timings,
      bool startService, Action prePublishGuard = null,
      Action<Dictionary<string, object>> beforeReinstall = null) {
    Stopwatch verificationStopwatch = Stopwatch.StartNew();
    // Checks the current code directory against the expected hashes. Its action value picks the
    // path taken below.
    Dictionary<string, object> result = timings.Run("existingVerification", delegate { return operations.Verify(codeDir, workDir, userSid, protocol, expected); });
    long verificationDurationMs = verificationStopwatch.ElapsedMilliseconds;
    string action = ResultValue(result, "action") as string;
    object trusted = ResultValue(result, "trusted"); object deploymentTrusted = ResultValue(result, "deploymentTrusted");
    string[] changed = ResultValue(result, "changedFiles") as string[];
    string[] mismatch = ResultValue(result, "mismatchReasons") as string[];
    // The result must have the expected shape before any of its values are used. The bool casts
    // further down rely on this check.
    if (!(ResultValue(result, "schema") is int) || (int)ResultValue(result, "schema") != 1 ||
        !(ResultValue(result, "expectedProtocol") is int) || (int)ResultValue(result, "expectedProtocol") != protocol ||
        !(trusted is bool) || !(deploymentTrusted is bool) || changed == null || mismatch == null) throw new IOException("TUN_INSTALL_VERIFICATION_PROTOCOL");
    if (action == "fail") {
      object nativeCode = ResultValue(result, "nativeOsErrorCode");
      // failureCode becomes the message. An int nativeOsErrorCode is attached as an inner
      // Win32Exception.
      IOException failure = new IOException(Convert.ToString(ResultValue(result, "failureCode")), nativeCode is int ? new Win32Exception((int)nativeCode) : null);
      failure.Data["ArkTunFailureOperation"] = "verifyService";
      throw failure;
    }
    // On the reuse path no files change: the result is recorded, the service is optionally
    // started, and the first verification's duration is returned.
    if (action == "reuse") {
      if (!VerifiedForReuse(result, protocol)) throw new IOException("TUN_INSTALL_VERIFICATION_PROTOCOL");
      ReportPlan(action, changed);
      timings.Run("verificationSeal", delegate { RecordVerifiedDeployment(action, codeDir, workDir, userSid, protocol, expected, result, operations, verificationDurationMs); });
      if (startService) timings.Run("serviceStart", operations.Start);
      return InstallationResult(action, result, verificationDurationMs);
    }
    if (action == "update") {
      // The update path needs the code directory to fail verification while the deployment itself
      // still passes, with no mismatch on user SID or runtime path. Any other combination is
      // rejected.
      if ((bool)trusted || !(bool)deploymentTrusted || Array.IndexOf(mismatch, "userSid") >= 0 || Array.IndexOf(mismatch, "runtimePath") >= 0) throw new IOException("TUN_UPDATE_REQUIRES_TRUSTED_DEPLOYMENT");
      timings.Run("updateValidation", delegate {
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        foreach (string item in changed) {
          // The legacy library may be listed only as a removal that goes with CoreLibrary
          // replacing it.
          bool legacyReplacement = item == LegacyCoreLibrary && expected.ContainsKey(CoreLibrary) && !expected.ContainsKey(item);
          // Rejects duplicates, and names that fail AllowedName or are neither expected nor
          // wintun.dll. Expected files are hash-checked in the snapshot before the service is
          // stopped.
          if (!names.Add(item) || (!legacyReplacement && (!AllowedName(item) || (!expected.ContainsKey(item) && item != "wintun.dll")))) throw new IOException("TUN_UPDATE_INVALID_CHANGED_FILE");
          if (expected.ContainsKey(item)) AssertHash(Path.Combine(snapshot, item), expected[item]);
        }
      });
      ReportPlan(action, changed);
      // Order matters here: the service stops, the guard rechecks, and only then is the deployment
      // marked pending and the files touched.
      timings.Run("serviceStop", operations.Stop);
      if (prePublishGuard != null) timings.Run("prePublishRecheck", prePublishGuard);
      timings.Run("deploymentPending", delegate { operations.BeginDeployment(codeDir); });
      timings.Run("publishFiles", delegate {
        foreach (string item in changed) {
          string target = Path.Combine(codeDir, item);
          // Expected names are copied from the snapshot. Other listed names, such as wintun.dll or
          // the legacy library, are deleted.
          if (expected.ContainsKey(item)) operations.PublishFile(Path.Combine(snapshot, item), target); else operations.DeleteFile(codeDir, target);
        }
      });
      timings.Run("manifest", delegate { PublishManifest(snapshot, codeDir, workDir, userSid, protocol, expected, operations); });
      timings.Run("transientCleanup", delegate { foreach (string item in Transient) operations.DeleteTransient(workDir, Path.Combine(workDir, item)); });
      // The out argument overwrites verificationDurationMs, so the returned result reports how
      // long post-verification took.
      Dictionary<string, object> postverified = timings.Run("postVerification", delegate {
        return VerifyPublishedDeployment(action, codeDir, workDir, userSid, protocol, expected, operations, out verificationDurationMs);
      });
      timings.Run("verificationSeal", delegate { RecordVerifiedDeployment(action, codeDir, workDir, userSid, protocol, expected, postverified, operations, verificationDurationMs); });
      if (startService) timings.Run("serviceStart", operations.Start);
      return InstallationResult(action, postverified, verificationDurationMs);
    }
    // Only "install" with trusted false gets past this point. Any other action string throws.
    if (action != "install" || (bool)trusted) throw new IOException("TUN_INSTALL_VERIFICATION_PROTOCOL");
    AssertNoUnexpectedCode(codeDir);
    // Receives the first verification result before anything is stopped or changed.
    if (beforeReinstall != null) beforeReinstall(result);
    ReportPlan(action, changed);
    timings.Run("serviceStop", operations.Stop);
    if (prePublishGuard != null) timings.Run("prePublishRecheck", prePublishGuard);
    timings.Run("deploymentPending", delegate { operations.BeginDeployment(codeDir); });
    // ACLs on the code root and runtime directory are set before any file is published.
    timings.Run("codeAcl", delegate { operations.CodeRootAcl(codeDir); });
    timings.Run("runtimeAcl", delegate { operations.RuntimeAcl(workDir, userSid); });
    timings.Run("publishFiles", delegate {
      // Walks every allowed name, not only the changed ones, so every allowed file missing from
      // expected is deleted. The legacy library is removed separately if it exists.
      foreach (string item in Allowed) { string target = Path.Combine(codeDir, item); if (expected.ContainsKey(item)) operations.PublishFile(Path.Combine(snapshot, item), target); else operations.DeleteFile(codeDir, target); }
      string retiredLibrary = Path.Combine(codeDir, LegacyCoreLibrary);
      if (File.Exists(retiredLibrary)) operations.DeleteFile(codeDir, retiredLibrary);
    });
    timings.Run("manifest", delegate { PublishManifest(snapshot, codeDir, workDir, userSid, protocol, expected, operations); });
    timings.Run("stateAcl", delegate { operations.StateAcl(Path.Combine(codeDir, "state"), userSid); });
    timings.Run("transientCleanup", delegate { foreach (string item in Transient) operations.DeleteTransient(workDir, Path.Combine(workDir, item)); });
    // Registration comes after the files and manifest and before post-verification. Its failures
    // are tagged registerService.
    timings.Run("scmRegister", delegate { try { operations.Register(codeDir); } catch (Exception ex) { ex.Data["ArkTunFailureOperation"] = "registerService"; throw; } });
    Dictionary<string, object> installed = timings.Run("postVerification", delegate {
      return VerifyPublishedDeployment(action, codeDir, workDir, userSid, protocol, expected, operations, out verificationDurationMs);
    });
    timings.Run("verificationSeal", delegate { RecordVerifiedDeployment(action, codeDir, workDir, userSid, protocol, expected, installed, operations, verificationDurationMs); });
    if (startService) timings.Run("serviceStart", operations.Start);
    return InstallationResult(action, installed, verificationDurationMs);
  }

  public static Dictionary<string, object> Install(string sourceDir, string workDir, string codeDir, string userSid, int protocol, Dictionary<string, string> expected) {
    // Passes false for both flags, with no baseline and no idle check.
    return InstallCore(sourceDir, workDir, codeDir, userSid, protocol, expected, false, false, null, null);
  }

  public static Dictionary<string, object> PrepareInstall(string sourceDir, string workDir, string codeDir, string userSid, int protocol, Dictionary<string, string> expected, bool retainLegacyForHealth = false, string protectedBaseline = null, Func<bool> cleanNetworkIdle = null) {
    // Passes true for the first flag and forwards the caller's legacy, baseline and idle options.
    return InstallCore(sourceDir, workDir, codeDir, userSid, protocol, expected, true, retainLegacyForHealth, protectedBaseline, cleanNetworkIdle);
  }
}
