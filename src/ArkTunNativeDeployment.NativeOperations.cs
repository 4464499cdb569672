/*
 * Handles the native Windows side of a TUN deployment: idle diagnostics, idle probes, install and
 * uninstall service control, controlled upgrades and a legacy shell fence. The idle probes check
 * services, host processes, shells and marker files, and InstallationIdleDiagnostic records each
 * probe's status and duration. NativeInstallOperations passes install steps to
 * ArkTunNativeSecurity, or to a relocation or clean-install scope when one is given.
 * NativeControlledInstallUpgradeOperations must run VerifyDeployment and BindIdentity before
 * IdleProof, because IdleProof uses the service and host processes that BindIdentity opens.
 * LegacySpeedShellFence keeps open file handles on legacy paths while it is held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

public static partial class ArkTunNativeDeployment {
  /// <summary>
  /// Carries the deployment action, the verification result and its duration; the message is always
  /// the fixed code TUN_DEPLOYMENT_POSTVERIFY_FAILED.
  /// </summary>
  public sealed class PostVerificationException : IOException {
    public readonly string DeploymentAction;
    public readonly Dictionary<string, object> Verification;
    public readonly long PostVerificationDurationMs;
    public PostVerificationException(string action, Dictionary<string, object> verification, long durationMs) : base("TUN_DEPLOYMENT_POSTVERIFY_FAILED") {
      DeploymentAction = action; Verification = verification; PostVerificationDurationMs = durationMs;
    }
  }

  internal sealed partial class InstallationIdleDiagnostic {
    internal static readonly string[] Stages = new[] { "serviceState", "nativeHostCandidates", "legacyShellCandidates", "markerHostLock", "markerHostPid", "markerHostOwnerPid", "markerHostProtect", "markerRunning", "markerHostCommand" };
    /// <summary>
    /// Runs one probe and records "success" or "failed" and its elapsed milliseconds under the
    /// given name. A false result blocks with the caller's reason. An exception is swallowed and
    /// blocks with probeFailed instead, so the caller only ever sees false.
    /// </summary>
    internal bool Check(string name, InstallationIdleReason blockedReason, string markerName, Func<bool> probe) {
      observed = true; Stopwatch timer = Stopwatch.StartNew();
      try {
        if (!probe()) {
          statuses[name] = "failed"; Block(blockedReason, name, markerName); return false;
        }
        statuses[name] = "success"; return true;
      } catch (Exception) {
        statuses[name] = "failed"; Block(InstallationIdleReason.probeFailed, name, markerName); return false;
      } finally { durations[name] = timer.ElapsedMilliseconds; }
    }
    /// <summary>
    /// Clearing marker here means Details leaves out idleMarker once the check has completed.
    /// </summary>
    internal void Complete() { reason = InstallationIdleReason.idle; stage = "completed"; marker = null; }
    /// <summary>
    /// The idle keys appear only after at least one Check has run. Upgrade and preflight entries
    /// are merged into the same flat dictionary, so a shared key takes the later value. The
    /// duration and status maps are copied, so later Checks do not change a snapshot that was
    /// already returned.
    /// </summary>
    internal Dictionary<string, object> Details() {
      var details = new Dictionary<string, object>();
      if (observed) {
        details = new Dictionary<string, object> {
          {"idleReason", reason.ToString()}, {"idleStage", stage}, {"idleParentStage", "installationIdleCheck"},
          {"idleDurationScope", "leaf"}, {"idleStageDurationsMs", new Dictionary<string, long>(durations)}, {"idleStageStatuses", new Dictionary<string, string>(statuses)}
        };
        if (marker != null) details["idleMarker"] = marker;
      }
      if (ControlledUpgrade != null) foreach (var item in ControlledUpgrade.Details()) details[item.Key] = item.Value;
      if (Preflight != null) foreach (var item in Preflight.Details()) details[item.Key] = item.Value;
      if (OrphanedCommand != null) details["orphanedCommand"] = OrphanedCommand.Details();
      if (auxiliaryDiagnostic != null) details["ownedAuxiliaries"] = auxiliaryDiagnostic.Details();
      // Always set last, so it replaces any shellInspectionHistory that a merged sub-diagnostic
      // added.
      details["shellInspectionHistory"] = ShellInspectionHistory();
      return details;
    }
    internal void Write() {
      // Writes a single console line: the ARK_TUN_INSTALL_IDLE| prefix, then JSON of schema 1. Any
      // failure while building or writing it is swallowed, so diagnostics cannot abort the caller.
      try { Console.WriteLine("ARK_TUN_INSTALL_IDLE|" + new JavaScriptSerializer().Serialize(new Dictionary<string, object>{{"schema", 1}, {"details", Details()}})); }
      catch (Exception) {}
    }
  }

  private sealed class NativeInstallationIdleProbe : IInstallationIdleProbe {
    /// <summary>
    /// When set, ServiceStoppedOrAbsent looks only at the legacy shared service and ignores the
    /// current one.
    /// </summary>
    internal readonly bool LegacySpeedOnly;
    private readonly string auxiliaryParentStage;
    internal NativeInstallationIdleProbe() : this("installationIdleCheck") {}
    internal NativeInstallationIdleProbe(string parentStage, bool legacySpeedOnly = false) { auxiliaryParentStage = parentStage; LegacySpeedOnly = legacySpeedOnly; }
    /// <summary>
    /// The current service must be stopped or absent. A legacy service counts only if it is
    /// installed and owned by CodeDir. Example: an owned legacy shared service that is running
    /// gives false, while an unowned one that is running is ignored.
    /// </summary>
    public bool ServiceStoppedOrAbsent() {
      if (LegacySpeedOnly) return ServiceIsStoppedOrAbsent(LegacySharedServiceName);
      if (!ServiceIsStoppedOrAbsent(ServiceName)) return false;
      return (!OwnedLegacyServiceInstalled(LegacySharedServiceName, ArkTunNativePaths.CodeDir, false) || ServiceIsStoppedOrAbsent(LegacySharedServiceName))
        && (!OwnedLegacyServiceInstalled(LegacyServiceName, ArkTunNativePaths.CodeDir, false) || ServiceIsStoppedOrAbsent(LegacyServiceName));
    }
    /// <summary>
    /// PowerShell names go to shell inspection instead of a process count. For any other name, one
    /// matching process makes the result false, unless it is this process or, for ServiceName only,
    /// an owned read-only auxiliary under the parent stage.
    /// </summary>
    public bool HostCandidatesAbsent(string processName) {
      if (processName == "powershell" || processName == "pwsh") return ShellCandidatesExcluded();
      int current;
      using (Process self = Process.GetCurrentProcess()) current = self.Id;
      Process[] processes = Process.GetProcessesByName(processName);
      try {
        foreach (Process item in processes) if (item.Id != current && !(processName == ServiceName && IsOwnedReadOnlyAuxiliary(item.Id, auxiliaryParentStage))) return false;
      } finally { foreach (Process item in processes) item.Dispose(); }
      return true;
    }
    internal bool ShellCandidatesExcluded() { return ObserveInstallationShells(new NativeInstallationShellInspector(), auxiliaryParentStage).SafeToContinue; }
    /// <summary>
    /// The reparse assertion runs before any attribute read. A missing file or directory gives
    /// false, and any other I/O error propagates.
    /// </summary>
    public bool MarkerExists(string workDir, string name) {
      string path = Path.Combine(workDir, name);
      ArkTunNativeSecurity.AssertNoReparse(path);
      try { File.GetAttributes(path); return true; }
      catch (FileNotFoundException) { return false; }
      catch (DirectoryNotFoundException) { return false; }
    }
  }

  private sealed class NativeInstallOperations : IInstallOperations {
    /// <summary>
    /// When set, this replaces plain service stop, start-state checks and registration with the
    /// relocation's own versions.
    /// </summary>
    private readonly NativeFlatServiceRelocation relocation;
    private readonly Action recheckIdle;
    private readonly CleanInstallShellScope clean;
    internal NativeInstallOperations(NativeFlatServiceRelocation relocation, Action recheckIdle, CleanInstallShellScope clean = null) {
      this.relocation = relocation; this.recheckIdle = recheckIdle; this.clean = clean;
    }

    /// <summary>
    /// If the relocation is not yet registered, verification failed at the serviceBinary stage and
    /// the trusted manifest SID equals userSid, the result's action is rewritten to "install". This
    /// happens only after the relocation is confirmed to be stopped.
    /// </summary>
    public Dictionary<string, object> Verify(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected) {
      var result = ArkTunNativeSecurity.Verify(codeDir, workDir, userSid, protocol, expected);
      if (relocation != null && !relocation.Registered && object.Equals(ResultValue(result, "nativeFailureStage"), "serviceBinary")
          && ArkTunNativeSecurity.ReadTrustedManifestUserSid(codeDir, workDir) == userSid) {
        relocation.AssertStopped();
        result["action"] = "install";
      }
      return result;
    }
    public void RecordVerified(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, Dictionary<string, object> verifiedResult) {
      ArkTunNativeSecurity.MarkVerifiedManifest(codeDir, workDir, userSid, protocol, expected, verifiedResult);
    }
    /// <summary>
    /// In a clean-install scope nothing is stopped: it throws busy if the scope is reuse-only or
    /// the service is already installed, and otherwise returns.
    /// </summary>
    public void Stop() {
      if (clean != null) {
        if (clean.ReuseOnly || ServiceInstalled(ServiceName)) throw new IOException("TUN_INSTALL_PREPARATION_BUSY");
        return;
      }
      if (relocation == null) StopService(); else relocation.AssertStopped();
    }
    /// <summary>
    /// A clean scope refuses a deployment that is already pending. It marks OwnsPendingDeployment
    /// only after BeginDeployment succeeds, so the flag never claims a deployment this call did not
    /// start.
    /// </summary>
    public void BeginDeployment(string codeDir) {
      if (clean != null && ArkTunNativeSecurity.DeploymentPending(codeDir)) throw new IOException("TUN_INSTALL_PREPARATION_BUSY");
      ArkTunNativeSecurity.BeginDeployment(codeDir);
      if (clean != null) clean.OwnsPendingDeployment = true;
    }
    public void Start() { StartVerifiedService(); }
    public void PublishFile(string source, string destination) {
      // The destination is attached to the error, then the original exception is rethrown
      // unchanged.
      try { Publish(source, destination); } catch (Exception error) { TagDeploymentFile(error, destination); throw; }
    }
    public void DeleteFile(string codeDir, string path) { DeleteCodeFile(codeDir, path); }
    public void CodeRootAcl(string path) { ArkTunNativeSecurity.SetCodeRootAcl(path); }
    public void RuntimeAcl(string path, string sid) {
      ApplyRuntimeAclWithRetry(
        () => ArkTunNativeSecurity.SetRuntimeAcl(path, sid),
        () => {
          // Recheck is part of the balanced state transition. A host created
          // during the ACL quiescence window must win before migration.
          if (!new NativeInstallationIdleProbe().ServiceStoppedOrAbsent()) throw new IOException("TUN_DEPLOYMENT_BUSY");
          // Runs after the service probe, so a relocation that restarted in the window is also
          // caught before the caller's own idle recheck.
          if (relocation != null) relocation.AssertStopped();
          if (recheckIdle != null) recheckIdle();
        });
    }
    /// <summary>
    /// The ACL is always applied first. Without a relocation, state is copied from the previous
    /// branded code dir only when that dir exists, the service is not installed and WorkDir holds a
    /// retired manifest for this SID. Idleness is asserted (non-clean) or rechecked (clean) just
    /// before the copy.
    /// </summary>
    public void StateAcl(string path, string sid) {
      ArkTunNativeSecurity.SetStateAcl(path, sid);
      if (relocation != null) relocation.CopyBrandedState(path);
      else if (ArkTunNativePaths.PreviousBrandedCodeDir != null && !ServiceInstalled(ServiceName) && HasRetiredManifestForUser(ArkTunNativePaths.WorkDir, sid)) {
        if (clean == null) AssertMigrationWorkspaceIdle(ArkTunNativePaths.WorkDir, false);
        else recheckIdle();
        CopyBrandedStateFiles(ArkTunNativePaths.PreviousBrandedCodeDir, path);
      }
    }
    public void DeleteTransient(string root, string path) { ArkTunRuntimeIO.Delete(root, path); }
    /// <summary>
    /// The clean flag is passed through, so registration knows a clean install is in progress.
    /// </summary>
    public void Register(string codeDir) { if (relocation == null) RegisterService(codeDir, clean != null); else relocation.Register(codeDir); }
  }

  /// <summary>
  /// Wraps an already opened service handle. Each Try method returns 0 on success or the Win32
  /// error code, and QueryState throws instead.
  /// </summary>
  private sealed class NativeUninstallServiceControl : IUninstallServiceControl {
    private const uint ServiceControlStop = 1;
    private readonly IntPtr service;
    internal NativeUninstallServiceControl(IntPtr handle) { service = handle; }
    public uint QueryState() {
      ControlledServiceStatus status; uint needed;
      // Info level 0 asks QueryServiceStatusEx for the SERVICE_STATUS_PROCESS layout.
      if (!QueryServiceStatusEx(service, 0, out status, (uint)Marshal.SizeOf(typeof(ControlledServiceStatus)), out needed)) throw NativeError();
      return status.State;
    }
    public int TryStop(out uint state) {
      ServiceStatus status;
      if (ControlService(service, ServiceControlStop, out status)) { state = status.State; return 0; }
      // On failure the reported state is 0 and only the error code is meaningful.
      state = 0; return Marshal.GetLastWin32Error();
    }
    public int TryDelete() { return DeleteService(service) ? 0 : Marshal.GetLastWin32Error(); }
  }

  /// <summary>
  /// Each field holds the verification result for one service. Apply changes only the services
  /// whose field is non-null.
  /// </summary>
  private sealed class UninstallServices {
    internal readonly string Current, Speed, Arknet;
    internal UninstallServices() {
      // Which fallback directory is checked depends on the current service name: FlatCodeDir when
      // it equals the legacy shared name (case-insensitive), otherwise PreviousBrandedCodeDir.
      Current = VerifyServiceForUninstall(ServiceName, ServiceExe, ArkTunNativePaths.CodeDir, string.Equals(ServiceName, LegacySharedServiceName, StringComparison.OrdinalIgnoreCase) ? ArkTunNativePaths.FlatCodeDir : ArkTunNativePaths.PreviousBrandedCodeDir, false);
      Speed = VerifyServiceForUninstall(LegacySharedServiceName, LegacySharedServiceExe, ArkTunNativePaths.LegacySharedCodeDir, ArkTunNativePaths.FlatCodeDir, true);
      Arknet = VerifyServiceForUninstall(LegacyServiceName, LegacyServiceExe, ArkTunNativePaths.LegacyCodeDir, ArkTunNativePaths.LegacyWorkDir, true);
    }
    internal void Apply(bool remove) {
      if (Current != null) ChangeUninstallService(ServiceName, ServiceExe, Current, remove);
      if (Speed != null) ChangeUninstallService(LegacySharedServiceName, LegacySharedServiceExe, Speed, remove);
      if (Arknet != null) ChangeUninstallService(LegacyServiceName, LegacyServiceExe, Arknet, remove);
    }
    internal void Remove() {
      // Verify all current targets immediately before mutation.
      var verified = new UninstallServices();
      // The string operators compare by value, so any change in a verification result since
      // construction aborts before anything is mutated.
      if (Current != verified.Current || Speed != verified.Speed || Arknet != verified.Arknet) throw new IOException("TUN_UNINSTALL_SERVICE_CHANGED");
      Apply(true);
      var after = new UninstallServices();
      // Fails if any service still verifies after removal, or if a legacy service that was
      // targeted is still installed under its name.
      if (after.Current != null || after.Speed != null || after.Arknet != null || (Speed != null && ServiceInstalled(LegacySharedServiceName)) || (Arknet != null && ServiceInstalled(LegacyServiceName))) throw new IOException("TUN_UNINSTALL_SERVICE_RETAINED");
    }
  }

  internal sealed class ControlledUpgradeDeferredException : IOException {
    internal readonly string Reason;
    internal readonly ControlledUpgradePendingSource? PendingSource;
    /// <summary>
    /// Reason is the diagnostic cause, while the message stays the fixed busy code that callers
    /// report.
    /// </summary>
    internal ControlledUpgradeDeferredException(string reason, ControlledUpgradePendingSource? pendingSource = null) : base("TUN_INSTALL_PREPARATION_BUSY") { Reason = reason; PendingSource = pendingSource; }
  }

  /// <summary>
  /// Every stage starts as "notExecuted", and reason stays "probeFailed" until Complete or a
  /// failure sets it.
  /// </summary>
  internal sealed class ControlledInstallUpgradeDiagnostic {
    internal static readonly string[] Stages = new[] { "trustedDeployment", "serviceRegistration", "serviceIdentity", "hostIdleProof", "preStopRecheck", "serviceStop", "postStopRecheck" };
    private readonly Dictionary<string, long> durations = new Dictionary<string, long>();
    private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
    private string reason = "probeFailed";
    private string stage = "trustedDeployment";
    private ControlledUpgradePendingSource? pendingSource;
    internal ControlledInstallUpgradeDiagnostic() { foreach (string item in Stages) statuses[item] = "notExecuted"; }
    /// <summary>
    /// stage is set before the operation runs, so a failure leaves it naming the failed stage. A
    /// deferred exception keeps its own reason and is rethrown. Any other exception is replaced by
    /// one carrying the failure reason, and the original is dropped. The duration is recorded
    /// either way.
    /// </summary>
    internal T Run<T>(string name, string failure, Func<T> operation) {
      stage = name; Stopwatch timer = Stopwatch.StartNew();
      try {
        T result = operation();
        statuses[name] = "success"; return result;
      } catch (ControlledUpgradeDeferredException error) {
        // The pending source is kept only for a pendingCommand deferral at preStopRecheck.
        statuses[name] = "failed"; reason = error.Reason; if (name == "preStopRecheck" && reason == "pendingCommand") pendingSource = error.PendingSource; throw;
      } catch (Exception) {
        statuses[name] = "failed"; reason = failure;
        throw new ControlledUpgradeDeferredException(failure);
      } finally { durations[name] = timer.ElapsedMilliseconds; }
    }
    internal void Run(string name, string failure, Action operation) { Run<int>(name, failure, delegate { operation(); return 0; }); }
    internal void Complete(bool required) { reason = required ? "completed" : "notRequired"; stage = "completed"; }
    /// <summary>
    /// The duration of the trustedDeployment stage, clamped to int.MaxValue, or 0 if that stage
    /// never ran.
    /// </summary>
    internal int VerificationDurationMs { get { long value; return durations.TryGetValue(Stages[0], out value) ? (int)Math.Min(value, int.MaxValue) : 0; } }
    internal Dictionary<string, object> Details() {
      var details = new Dictionary<string, object> {
        {"controlledUpgradeAttempted", true}, {"controlledUpgradeReason", reason}, {"controlledUpgradeStage", stage},
        {"controlledUpgradeStageDurationsMs", new Dictionary<string, long>(durations)}, {"controlledUpgradeStageStatuses", new Dictionary<string, string>(statuses)}
      };
      if (pendingSource.HasValue) {
        details["controlledUpgradePendingSource"] = pendingSource.Value.ToString();
        // Shell history is attached only when a pending command was the cause.
        details["shellInspectionHistory"] = ShellInspectionHistory();
      }
      return details;
    }
  }

  private sealed partial class NativeControlledInstallUpgradeOperations : IControlledInstallUpgradeOperations, IDisposable {
    private readonly string workDir, codeDir, userSid, serviceName, serviceExe;
    private readonly int protocol;
    private readonly Action beforeStop;
    private readonly Func<int, string, LegacySpeedShellFence> openLegacyShellFence;
    private readonly bool stopVerifiedReuse;
    private readonly bool allowCurrentRunning;
    private int deployedProtocol;
    /// <summary>
    /// Null until the first VerifyDeployment; after that it fixes which workspace every later
    /// verification uses.
    /// </summary>
    private string verifiedWorkDir;
    private readonly Dictionary<string, string> expected;
    private ControlledProcess serviceProcess, hostProcess;
    private LegacySpeedShellFence legacyShellFence;
    internal NativeControlledInstallUpgradeOperations(string work, string code, string sid, int protocol, Dictionary<string, string> hashes, string targetService = null, string targetExe = null, Action beforeStop = null, bool stopVerifiedReuse = false, bool allowCurrentRunning = false, Func<int, string, LegacySpeedShellFence> openLegacyShellFence = null) {
      this.workDir = work; this.codeDir = code; this.userSid = sid; this.protocol = protocol; this.expected = hashes; this.serviceName = targetService ?? ServiceName; this.serviceExe = targetExe ?? ServiceExe; this.beforeStop = beforeStop; this.stopVerifiedReuse = stopVerifiedReuse; this.allowCurrentRunning = allowCurrentRunning; this.openLegacyShellFence = openLegacyShellFence;
    }
    /// <summary>
    /// After the first call, only the chosen workspace is verified again. On the first call, a
    /// result that needs runtime migration makes it try the legacy shared and then the legacy
    /// workspace. The first one reporting "update" that is eligible for a controlled deployment is
    /// chosen; otherwise the current workDir is kept.
    /// </summary>
    public Dictionary<string, object> VerifyDeployment() {
      if (verifiedWorkDir != null) return ArkTunNativeSecurity.Verify(codeDir, verifiedWorkDir, userSid, protocol, expected);
      var current = ArkTunNativeSecurity.Verify(codeDir, workDir, userSid, protocol, expected);
      // Only after the current boot image reports a payload migration are the
      // legacy workspaces re-evaluated.
      if (NeedsRuntimeMigration(current)) foreach (string candidate in new[]{ArkTunNativePaths.LegacySharedWorkDir, ArkTunNativePaths.LegacyWorkDir}) {
        if (candidate == null) continue;
        var result = ArkTunNativeSecurity.Verify(codeDir, candidate, userSid, protocol, expected);
        if (object.Equals(ResultValue(result, "action"), "update") && ControlledDeploymentEligible(result, protocol)) { verifiedWorkDir = candidate; return result; }
      }
      verifiedWorkDir = workDir;
      return current;
    }
    public void AssertRegistration() {
      string registrationName;
      uint registration = ReadTrustedServiceRegistration(codeDir, serviceName, serviceExe, out registrationName);
      // Only checked for verified reuse: the registration value must be 2 or 3 and its display
      // name must be an owned legacy one.
      if (stopVerifiedReuse && (registration < 2 || registration >= 4 || !IsOwnedLegacyServiceDisplayName(registrationName))) throw new ControlledUpgradeDeferredException("serviceChanged");
    }
    /// <summary>
    /// Accepts installed protocols from 30 up to this deployment's protocol. Example: with protocol
    /// 48, an installed 29 or 49 defers as unsupportedHost.
    /// </summary>
    public void BindIdentity(int installedProtocol) {
      if (installedProtocol < 30 || installedProtocol > protocol) throw new ControlledUpgradeDeferredException("unsupportedHost");
      deployedProtocol = installedProtocol; serviceProcess = new ControlledProcess(ControlledServicePid(serviceName), Path.Combine(codeDir, serviceExe));
      int currentProcessId;
      using (Process self = Process.GetCurrentProcess()) currentProcessId = self.Id;
      Process[] processes = Process.GetProcessesByName(serviceName);
      try {
        foreach (Process item in processes) {
          // && binds tighter than ||, so the auxiliary exclusion applies only when the target is
          // ServiceName.
          if (item.Id == currentProcessId || item.Id == serviceProcess.Id || serviceName == ServiceName && IsOwnedReadOnlyAuxiliary(item.Id, "installationControlledUpgrade")) continue;
          ControlledProcess candidate = new ControlledProcess(item.Id, Path.Combine(codeDir, serviceExe));
          // Every other same-named process must be a child of the service created no earlier than
          // it, and only one is allowed. A second candidate or an older one defers as
          // identityMismatch.
          if (candidate.ParentId != serviceProcess.Id || candidate.CreationTicks < serviceProcess.CreationTicks || hostProcess != null) { candidate.Dispose(); throw new ControlledUpgradeDeferredException("identityMismatch"); }
          hostProcess = candidate;
        }
      } finally { foreach (Process item in processes) item.Dispose(); }
      // A controlled upgrade is defined by the trusted service-to-host parent
      // edge.
      if (hostProcess == null) throw new ControlledUpgradeDeferredException("proofUnavailable");
    }
    /// <summary>
    /// 32 random bytes rendered as 64 lowercase hex characters.
    /// </summary>
    private static string Nonce() { byte[] nonceBytes = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(nonceBytes); } return BitConverter.ToString(nonceBytes).Replace("-", "").ToLowerInvariant(); }
    public string IdleProof() {
      // Liveness is checked on both sides of the exchange, so a service or host that exits during
      // the proof defers as serviceChanged.
      serviceProcess.AssertAlive(); hostProcess.AssertAlive();
      string result = ExchangeControlledIdleProof(hostProcess.Id, hostProcess.CreationTicks, deployedProtocol, Nonce());
      serviceProcess.AssertAlive(); hostProcess.AssertAlive(); return result;
    }
  }

  private sealed class ControlledProcess : IDisposable {
    private const uint ProcessQueryInformation = 0x0400, Synchronize = 0x00100000, WaitTimeout = 258;
    internal readonly int Id, ParentId; internal readonly long CreationTicks;
    private readonly IntPtr handle;
    /// <summary>
    /// Opens the process for query and wait, then requires its image path to equal the expected
    /// executable after normalisation. It also reads the creation time and parent PID, and asserts
    /// a SYSTEM token and liveness. The handle is closed on any failure.
    /// </summary>
    internal ControlledProcess(int id, string expectedImage) {
      Id = id; handle = OpenProcess(ProcessQueryInformation | Synchronize, false, id);
      if (handle == IntPtr.Zero) throw NativeError();
      try {
        // The 32768-character buffer allows long paths; length goes in as the capacity and comes
        // back as the characters written.
        StringBuilder image = new StringBuilder(32768); uint length = (uint)image.Capacity;
        if (!QueryFullProcessImageName(handle, 0, image, ref length) || !string.Equals(Full(image.ToString()), Full(expectedImage), StringComparison.OrdinalIgnoreCase)) throw new ControlledUpgradeDeferredException("identityMismatch");
        long created, exited, kernel, user; if (!GetProcessTimes(handle, out created, out exited, out kernel, out user)) throw NativeError();
        // Creation time as UTC ticks. BindIdentity compares it to reject a host created before the
        // service.
        CreationTicks = DateTime.FromFileTimeUtc(created).Ticks;
        // Class 0 is basic information, and the PID it reports must match the one that was opened.
        ControlledProcessBasic basic; uint ignored; if (NtQueryInformationProcess(handle, 0, out basic, (uint)Marshal.SizeOf(typeof(ControlledProcessBasic)), out ignored) != 0 || basic.ProcessId.ToInt64() != id) throw new ControlledUpgradeDeferredException("identityMismatch");
        // checked makes a parent ID outside the int range throw rather than wrap around.
        ParentId = checked((int)basic.ParentId.ToInt64());
        AssertSystemToken(handle);
        AssertAlive();
      } catch { CloseHandle(handle); throw; }
    }
    /// <summary>
    /// With a zero timeout, WaitTimeout means the process is still running; an exited process or a
    /// failed wait defers as serviceChanged.
    /// </summary>
    internal void AssertAlive() { if (WaitForSingleObject(handle, 0) != WaitTimeout) throw new ControlledUpgradeDeferredException("serviceChanged"); }
    /// <summary>
    /// Waits up to 5 seconds, and only a signalled result (0) counts as exited.
    /// </summary>
    internal void WaitExited() { if (WaitForSingleObject(handle, 5000u) != 0) throw new ControlledUpgradeDeferredException("postStopBusy"); }
    public void Dispose() { CloseHandle(handle); }
  }

  internal sealed class LegacySpeedShellFence : IDisposable {
    private const uint FileReadAttributes = 0x80, GenericRead = 0x80000000, OpenExisting = 3;
    private const uint FileAttributeNormal = 0x80, FileFlagOpenReparsePoint = 0x00200000, FileFlagBackupSemantics = 0x02000000;
    private const uint FileShareRead = 1, FileShareWrite = 2;
    /// <summary>
    /// Every opened handle is added here before it is validated, so Dispose closes handles that
    /// failed validation too.
    /// </summary>
    private readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();
    private bool acquired;
    /// <summary>
    /// Reparse points are opened as themselves rather than followed. Directories need backup
    /// semantics and only attribute access. A file is accepted only if it has exactly one hard
    /// link.
    /// </summary>
    private SafeFileHandle Pin(string path, bool directory, uint share) {
      SafeFileHandle handle = OrphanOpen(path, directory ? FileReadAttributes : GenericRead | FileReadAttributes, share, IntPtr.Zero, OpenExisting, directory ? FileFlagBackupSemantics | FileFlagOpenReparsePoint | FileAttributeNormal : FileFlagOpenReparsePoint | FileAttributeNormal, IntPtr.Zero);
      handles.Add(handle); AssertShellHandle(handle, path, directory);
      if (!directory) { OrphanFileInfo info; if (!OrphanInfo(handle, out info) || info.Links != 1) throw new IOException("TUN_LEGACY_SHELL_FENCE_UNAVAILABLE"); }
      return handle;
    }
    /// <summary>
    /// The parent chain is pushed from the leaf upward and popped from the root down, so
    /// directories are pinned from the root toward the leaf.
    /// </summary>
    private void PinDirectories(string path) { var chain = new Stack<string>(); for (var item = new DirectoryInfo(path); item != null; item = item.Parent) chain.Push(item.FullName); while (chain.Count > 0) Pin(chain.Pop(), true, FileShareRead | FileShareWrite); }
    /// <summary>
    /// Returns null, with nothing pinned, unless this is the protocol-48 speed migration.
    /// </summary>
    internal static LegacySpeedShellFence TryAcquire(string service, string code, string work, int from, int to) { return IsProtocol48SpeedMigration(service, code, work, from, to) ? TryPinLegacyFiles(code, work) : null; }
    internal static LegacySpeedShellFence TryPinLegacyFiles(string code, string work) {
      var result = new LegacySpeedShellFence();
      try {
        result.PinDirectories(code); result.PinDirectories(work);
        // Sharing read only, so other processes can read host.protocol but cannot write or delete
        // it while the fence holds it.
        SafeFileHandle protocol = result.Pin(Path.Combine(work, "host.protocol"), false, FileShareRead);
        // Share mode 0 opens the core library exclusively for as long as the fence lasts.
        result.Pin(Path.Combine(code, LegacyCoreLibrary), false, 0);
        byte[] present = new byte[3]; uint readCount;
        // The 3-byte buffer lets a longer file show up as readCount 3. Only exactly the two bytes
        // "48" are accepted; any mismatch or exception disposes the fence and returns null.
        if (!OrphanRead(protocol, present, (uint)present.Length, out readCount, IntPtr.Zero) || readCount != 2 || present[0] != '4' || present[1] != '8') { result.Dispose(); return null; }
        result.acquired = true; return result;
      } catch (Exception) { result.Dispose(); return null; }
    }
    internal bool ExcludesShells(string parentStage) {
      // Needs a fence that was acquired, an active deployment lease and a shell observation that
      // is safe with the fence in place.
      return acquired && deploymentLeaseDepth > 0 && ObserveInstallationShells(new NativeInstallationShellInspector(), parentStage).SafeWithLegacyFence;
    }
    /// <summary>
    /// Handles are closed in reverse order: files first, then directories from the deepest back to
    /// the root.
    /// </summary>
    public void Dispose() { acquired = false; for (int index = handles.Count - 1; index >= 0; index--) handles[index].Dispose(); handles.Clear(); }
  }

}
