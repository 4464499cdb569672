using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
  private static bool shellHistoryTruncated;
  private static int shellHistoryCandidateCount;
  private static AuxiliaryDiagnostic auxiliaryDiagnostic;
  /// <summary>
  /// This process's own image hash, computed on first use by IsOwnedReadOnlyAuxiliary.
  /// </summary>
  private static string auxiliarySelfHash;

  /// <summary>
  /// A plan without changed files, as a reuse reports it.
  /// </summary>
  static void ReportPlan(string action) { ReportPlan(action, new string[0]); }

  /// <summary>
  /// Runs the stages of ControlledInstallUpgradeDiagnostic.Stages in order. A deployment that
  /// verifies for reuse is returned untouched unless stopVerifiedReuse asks to go on; proofOnly ends
  /// after the idle proof. Null means the host proved idle and, without proofOnly, the service was
  /// stopped and the workspace found idle afterwards.
  /// </summary>
  internal static Dictionary<string, object> ControlledInstallUpgrade(IControlledInstallUpgradeOperations ops, int protocol, ControlledInstallUpgradeDiagnostic diagnostic, bool stopVerifiedReuse, bool proofOnly) {
    Dictionary<string, object> verification = diagnostic.Run("trustedDeployment", "untrustedDeployment", delegate {
      Dictionary<string, object> result = ops.VerifyDeployment();
      if (!ControlledDeploymentEligible(result, protocol)) throw new ControlledUpgradeDeferredException("untrustedDeployment");
      return result;
    });
    if (!stopVerifiedReuse && VerifiedForReuse(verification, protocol)) { diagnostic.Complete(false); return verification; }
    diagnostic.Run("serviceRegistration", "untrustedDeployment", ops.AssertRegistration);
    // Eligibility guarantees an int actual protocol.
    diagnostic.Run("serviceIdentity", "identityMismatch", delegate { ops.BindIdentity((int)ResultValue(verification, "actualProtocol")); });
    diagnostic.Run("hostIdleProof", "proofUnavailable", delegate { RequireIdleProof(ops.IdleProof()); });
    if (proofOnly) { diagnostic.Complete(false); return null; }
    diagnostic.Run("preStopRecheck", "serviceChanged", ops.RecheckBeforeStop);
    diagnostic.Run("serviceStop", "stopFailed", ops.Stop);
    diagnostic.Run("postStopRecheck", "postStopBusy", ops.AssertStopped);
    diagnostic.Complete(true);
    return null;
  }

  /// <summary>
  /// Any host reason other than "idle" is a pending command seen by the host itself.
  /// </summary>
  private static void RequireIdleProof(string reason) { if (reason != "idle") throw new ControlledUpgradeDeferredException("pendingCommand", ControlledUpgradePendingSource.hostIdleProof); }

  /// <summary>
  /// Accepts exactly the reply the host writes: every field with its exact boxed type, the nonce
  /// sent, the host's pid, creation time and protocol, and an idle flag that agrees with the reason.
  /// The serializer reads the start ticks back as long and the small numbers as int. Anything else,
  /// including no object at all, leaves the proof unavailable. Returns the host's reason.
  /// </summary>
  internal static string ValidateControlledIdleProof(Dictionary<string, object> reply, string nonce, int pid, long creationTicks, int protocol) {
    string reason = ResultValue(reply, "reason") as string;
    if (reason == null || !Equals(ResultValue(reply, "schema"), 1) || !Equals(ResultValue(reply, "nonce"), nonce) || !Equals(ResultValue(reply, "hostPid"), pid)
      || !Equals(ResultValue(reply, "processStartedUtcTicks"), creationTicks) || !Equals(ResultValue(reply, "protocol"), protocol)
      || !Equals(ResultValue(reply, "capability"), "deployment-lock-v1") || !Equals(ResultValue(reply, "installIdleProof"), 1)
      || !Equals(ResultValue(reply, "allMutationsDeploymentLocked"), true) || !Equals(ResultValue(reply, "idle"), reason == "idle")) throw new ControlledUpgradeDeferredException("proofUnavailable");
    return reason;
  }

  /// <summary>
  /// As for a stopped legacy deployment, except that the manifest user must match: a running
  /// service may differ only in protocol. Protocols below the supported host range pass here and
  /// are refused by BindIdentity as unsupportedHost.
  /// </summary>
  internal static bool ControlledDeploymentEligible(Dictionary<string, object> result, int protocol) {
    return StoppedLegacyDeploymentEligible(result, protocol) && Array.IndexOf((string[])ResultValue(result, "mismatchReasons"), "userSid") < 0;
  }

  /// <summary>
  /// Only the shared speed service moving from protocol 48 to a newer one, out of the shared code
  /// and work directories, counts.
  /// </summary>
  private static bool IsProtocol48SpeedMigration(string service, string code, string work, int from, int to) {
    return from == 48 && to > 48 && service == LegacySharedServiceName
      && SameMigrationPath(code, ArkTunNativePaths.LegacySharedCodeDir) && SameMigrationPath(work, ArkTunNativePaths.LegacySharedWorkDir);
  }

  /// <summary>
  /// A workspace changes hands only while the installation is idle. The rollback paths pass true to
  /// clear an orphaned stop command first.
  /// </summary>
  private static void AssertMigrationWorkspaceIdle(string workDir, bool recoverOrphanedCommand) {
    NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe("installationControlledUpgrade");
    if (recoverOrphanedCommand) ClearOrphanedCommandUnderDeploymentLock(workDir, probe, new OrphanedCommandDiagnostic());
    if (!InstallationIdle(workDir, probe)) throw new IOException("TUN_DEPLOYMENT_BUSY");
  }

  /// <summary>
  /// Runs the InstallationIdleDiagnostic stages in order and stops at the first that blocks. A
  /// supplied shellCheck replaces the default shell-candidate check. Each marker stage names the
  /// marker it found.
  /// </summary>
  internal static bool InstallationIdle(string workDir, IInstallationIdleProbe probe, InstallationIdleDiagnostic diagnostic = null, Func<bool> shellCheck = null) {
    if (diagnostic == null) diagnostic = new InstallationIdleDiagnostic();
    if (!diagnostic.Check("serviceState", InstallationIdleReason.serviceNotStopped, null, probe.ServiceStoppedOrAbsent)
      || !diagnostic.Check("nativeHostCandidates", InstallationIdleReason.nativeHostCandidate, null, () => InstallationNativeCandidatesAbsent(probe))
      || !diagnostic.Check("legacyShellCandidates", InstallationIdleReason.legacyShellCandidate, null, shellCheck ?? (() => InstallationShellCandidatesExcluded(probe)))) return false;
    string[] markers = { "host.lock", "host.pid", "host.owner.pid", "host.protect", "Melvania.running", "arknet.running", "host.command" };
    for (int index = 0; index < markers.Length; index++) {
      // The markers follow Stages from its fourth entry on; both running markers share markerRunning.
      string marker = markers[index];
      if (!diagnostic.Check(InstallationIdleDiagnostic.Stages[index < 5 ? index + 3 : index + 2], InstallationIdleReason.markerPresent, marker, () => !probe.MarkerExists(workDir, marker))) return false;
    }
    diagnostic.Complete();
    return true;
  }

  /// <summary>
  /// No current or legacy host process may run. A legacy-speed-only probe looks at the shared
  /// legacy service alone, as its service state does, so a running current service is allowed.
  /// </summary>
  internal static bool InstallationNativeCandidatesAbsent(IInstallationIdleProbe probe) {
    NativeInstallationIdleProbe native = probe as NativeInstallationIdleProbe;
    return (native != null && native.LegacySpeedOnly || probe.HostCandidatesAbsent(ServiceName) && probe.HostCandidatesAbsent(LegacyServiceName))
      && probe.HostCandidatesAbsent(LegacySharedServiceName);
  }

  /// <summary>
  /// The native probe answers either shell name with one full shell observation, so it is asked
  /// once.
  /// </summary>
  internal static bool InstallationShellCandidatesExcluded(IInstallationIdleProbe probe) {
    return probe.HostCandidatesAbsent("powershell") && (probe is NativeInstallationIdleProbe || probe.HostCandidatesAbsent("pwsh"));
  }

  private sealed partial class NativeControlledInstallUpgradeOperations {
    /// <summary>
    /// The registration and the service pid must be unchanged since the proof, and no command may
    /// be waiting. Shells that are safe only behind the legacy fence open it once through the
    /// provider, which keeps ownership of it. The host then proves idle again.
    /// </summary>
    public void RecheckBeforeStop() {
      AssertRegistration();
      if (ControlledServicePid(serviceName) != serviceProcess.Id) throw new ControlledUpgradeDeferredException("serviceChanged");
      if (new NativeInstallationIdleProbe("installationControlledUpgrade").MarkerExists(verifiedWorkDir, "host.command")) throw new ControlledUpgradeDeferredException("pendingCommand", ControlledUpgradePendingSource.hostCommandMarker);
      ShellCandidateObservation shells = ObserveInstallationShells(new NativeInstallationShellInspector(), "installationControlledUpgrade");
      if (!shells.SafeToContinue) {
        if (shells.SafeWithLegacyFence && legacyShellFence == null && openLegacyShellFence != null) legacyShellFence = openLegacyShellFence(deployedProtocol, verifiedWorkDir);
        if (legacyShellFence == null || !legacyShellFence.ExcludesShells("installationControlledUpgrade")) throw new ControlledUpgradeDeferredException("pendingCommand", ControlledUpgradePendingSource.shellCandidates);
      }
      RequireIdleProof(IdleProof());
    }
    /// <summary>
    /// beforeStop runs just before the stop, so a checkpoint or a disabled legacy service follows
    /// the idle proof.
    /// </summary>
    public void Stop() {
      if (beforeStop != null) beforeStop();
      StopService(serviceName);
    }
    /// <summary>
    /// Both bound processes must have exited and the service must be stopped before the verified
    /// workspace is proven idle, through the fence when one was opened.
    /// </summary>
    public void AssertStopped() {
      serviceProcess.WaitExited(); hostProcess.WaitExited();
      Func<bool> fenced = legacyShellFence == null ? (Func<bool>)null : () => legacyShellFence.ExcludesShells("installationControlledUpgrade");
      if (!ServiceIsStoppedOrAbsent(serviceName) || !InstallationIdle(verifiedWorkDir, new NativeInstallationIdleProbe("installationControlledUpgrade", allowCurrentRunning), new InstallationIdleDiagnostic(), fenced)) throw new ControlledUpgradeDeferredException("postStopBusy");
    }
    /// <summary>
    /// The fence belongs to its provider and is left open.
    /// </summary>
    public void Dispose() {
      if (serviceProcess != null) serviceProcess.Dispose();
      if (hostProcess != null) hostProcess.Dispose();
    }
  }

  private sealed partial class NativeLegacyServiceReplacement {
    private readonly string workDir, codeDir, userSid, legacyServiceName, legacyServiceExe, legacyCodeDir;
    private readonly int protocol;
    private readonly DeploymentTimings timings;
    private readonly InstallationIdleDiagnostic idleDiagnostic;
    private readonly bool retainLegacyForHealth;
    private uint startType;
    private string displayName;
    private bool wasRunning, hadCurrentRegistration, checkpointWritten, rollbackArmed, legacyChanged, preparationComplete;
    internal LegacySpeedShellFence ShellFence { get; private set; }
  }

  /// <summary>
  /// The record of a legacy service being replaced, kept until the migration is completed or
  /// rolled back.
  /// </summary>
  private sealed class LegacyMigrationCheckpoint {
    internal readonly uint StartType;
    internal readonly string DisplayName;
    internal readonly bool WasRunning;
    internal readonly bool HadCurrentRegistration;
    internal readonly string TargetLegacyServiceName;
    internal readonly string TargetLegacyCodeDir;
    internal readonly bool PendingHealth;
    internal readonly bool HealthCommitted;
    internal LegacyMigrationCheckpoint(uint startType, string displayName, bool wasRunning, bool hadCurrentRegistration, string targetLegacyServiceName, string targetLegacyCodeDir, bool pendingHealth, bool healthCommitted = false) {
      // Start types lie in 2..4 and the target is one of the two legacy services. Health cannot be
      // both pending and committed. A disabled service that was running stays valid: Restore
      // handles it.
      if (startType < 2 || startType > 4 || (targetLegacyServiceName != LegacySharedServiceName && targetLegacyServiceName != LegacyServiceName) || (pendingHealth && healthCommitted)) { throw new IOException("TUN_LEGACY_MIGRATION_INVALID"); }
      StartType = startType;
      DisplayName = displayName;
      WasRunning = wasRunning;
      HadCurrentRegistration = hadCurrentRegistration;
      TargetLegacyServiceName = targetLegacyServiceName;
      TargetLegacyCodeDir = targetLegacyCodeDir;
      PendingHealth = pendingHealth;
      HealthCommitted = healthCommitted;
    }
    /// <summary>
    /// Derived from the target name, by the same rule as the service replacement.
    /// </summary>
    internal string TargetLegacyServiceExe { get { return TargetLegacyServiceName == LegacySharedServiceName ? LegacySharedServiceExe : LegacyServiceExe; } }
    private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 }; }
    internal void Write(string codeDir, bool replace) {
      ArkTunNativeSecurity.WriteLegacyMigration(codeDir, Serializer().Serialize(new Dictionary<string, object> { { "schema", 1 }, { "startType", StartType }, { "displayName", DisplayName }, { "wasRunning", WasRunning }, { "hadCurrentRegistration", HadCurrentRegistration }, { "targetLegacyServiceName", TargetLegacyServiceName }, { "targetLegacyCodeDir", TargetLegacyCodeDir }, { "pendingHealth", PendingHealth }, { "healthCommitted", HealthCommitted } }), replace);
    }
    /// <summary>
    /// Null when no record exists. The document must have exactly the 9 written keys with schema 1;
    /// the target code directory may be null. Anything else throws, so an unreadable record defers.
    /// </summary>
    internal static LegacyMigrationCheckpoint Read(string codeDir) {
      string text = ArkTunNativeSecurity.ReadLegacyMigration(codeDir);
      if (text == null) { return null; }
      Dictionary<string, object> parsed = Serializer().DeserializeObject(text) as Dictionary<string, object>;
      object target = ResultValue(parsed, "targetLegacyCodeDir");
      if (parsed == null || parsed.Count != 9 || !Equals(ResultValue(parsed, "schema"), 1) || !(ResultValue(parsed, "startType") is int) || !(ResultValue(parsed, "displayName") is string) || !(ResultValue(parsed, "wasRunning") is bool) || !(ResultValue(parsed, "hadCurrentRegistration") is bool) || !(ResultValue(parsed, "targetLegacyServiceName") is string) || !(target == null || target is string) || !(ResultValue(parsed, "pendingHealth") is bool) || !(ResultValue(parsed, "healthCommitted") is bool)) { throw new IOException("TUN_LEGACY_MIGRATION_INVALID"); }
      return new LegacyMigrationCheckpoint((uint)(int)parsed["startType"], (string)parsed["displayName"], (bool)parsed["wasRunning"], (bool)parsed["hadCurrentRegistration"], (string)parsed["targetLegacyServiceName"], (string)target, (bool)parsed["pendingHealth"], (bool)parsed["healthCommitted"]);
    }
  }

  /// <summary>
  /// Lets an idle-only install go on past privileged shells that only a clean-install origin
  /// explains, while the network stack shows no guard and no adapter. On a machine where the
  /// service or any expected file already exists, the clean path may only reuse.
  /// </summary>
  private sealed class CleanInstallShellScope : IDisposable {
    private readonly Func<bool> cleanNetworkIdle;
    internal readonly bool ReuseOnly;
    /// <summary>
    /// Set once BeginDeployment has marked the deployment pending for this scope.
    /// </summary>
    internal bool OwnsPendingDeployment { get; set; }
    internal CleanInstallShellScope(Dictionary<string, string> expected, Func<bool> cleanNetworkIdle) {
      this.cleanNetworkIdle = cleanNetworkIdle;
      ReuseOnly = ServiceInstalled(ServiceName) || expected.Keys.Any(name => File.Exists(Path.Combine(ArkTunNativePaths.CodeDir, name)));
    }
    internal bool Check(ShellCandidateObservation observation) { return observation.SafeWithCleanInstall && cleanNetworkIdle(); }
    /// <summary>
    /// Observes the shells again with clean origins verified. Shells that have gone pass outright.
    /// </summary>
    internal bool Recheck(string parentStage) {
      ShellCandidateObservation observation = ObserveInstallationShells(new NativeInstallationShellInspector(true), parentStage);
      return observation.SafeToContinue || Check(observation);
    }
    /// <summary>
    /// Runs under the deployment lock. A deployment this scope began and left pending failed after
    /// it started, so the registration it may have created on the clean machine is removed again
    /// rather than left to start at boot.
    /// </summary>
    public void Dispose() {
      if (OwnsPendingDeployment && ArkTunNativeSecurity.DeploymentPending(ArkTunNativePaths.CodeDir)) RemoveService();
    }
  }
}
