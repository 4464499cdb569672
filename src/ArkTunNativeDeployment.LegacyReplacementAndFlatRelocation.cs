/*
 * Replaces a legacy service registration or relocates a flat deployment during installation, and
 * inventories legacy speed storage. NativeLegacyServiceReplacement and NativeFlatServiceRelocation
 * both start with Prepare. Prepare checks the existing registration and trust, then proves the
 * installation idle, using a controlled upgrade when the old service is running. It writes a
 * checkpoint before it changes any service start type. Restore later uses that checkpoint and the
 * fields recorded along the way to undo the change, while Retire or Commit finishes the migration.
 * FlatMigrationCheckpoint stores the relocation settings as strictly checked JSON, and
 * SpeedStorage walks legacy directories and files, recording pinned identities and file values
 * into a SpeedReceipt on a Describe visit and checking them on later visits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
  private sealed partial class NativeLegacyServiceReplacement : ILegacyServiceReplacement {
    /// <summary>
    /// When no legacy service name is passed, the default legacy name is used. The executable and
    /// code directory defaults then depend on whether that name equals the shared legacy service
    /// name, so passing only the shared name also selects the shared executable and shared code
    /// directory.
    /// </summary>
    internal NativeLegacyServiceReplacement(string workDir, string codeDir, string userSid, int protocol, DeploymentTimings timings, InstallationIdleDiagnostic idleDiagnostic, string legacyServiceName = null, string legacyServiceExe = null, string legacyCodeDir = null, bool retainLegacyForHealth = false) {
      this.workDir = workDir;
      this.codeDir = codeDir;
      this.userSid = userSid;
      this.protocol = protocol;
      this.timings = timings;
      this.idleDiagnostic = idleDiagnostic;
      this.retainLegacyForHealth = retainLegacyForHealth;
      this.legacyServiceName = legacyServiceName ?? ArkTunNativeDeployment.LegacyServiceName;
      this.legacyServiceExe = legacyServiceExe ?? (this.legacyServiceName == ArkTunNativeDeployment.LegacySharedServiceName ? ArkTunNativeDeployment.LegacySharedServiceExe : ArkTunNativeDeployment.LegacyServiceExe);
      this.legacyCodeDir = legacyCodeDir ?? (this.legacyServiceName == ArkTunNativeDeployment.LegacySharedServiceName ? ArkTunNativePaths.LegacySharedCodeDir : ArkTunNativePaths.LegacyCodeDir);
    }
    /// <summary>
    /// Runs under the "installationControlledUpgrade" timing. Any
    /// ControlledUpgradeDeferredException raised inside is rethrown as
    /// InstallPreparationDeferredException carrying the diagnostic details. The fields set here
    /// (startType, displayName, wasRunning, hadCurrentRegistration, preparationComplete) are read
    /// later by DisableLegacy and Restore.
    /// </summary>
    public void Prepare() {
      ControlledInstallUpgradeDiagnostic diagnostic = new ControlledInstallUpgradeDiagnostic();
      // Attaching the diagnostic lets the caller's idle diagnostic report the controlled-upgrade
      // steps recorded below.
      if (idleDiagnostic != null) { idleDiagnostic.ControlledUpgrade = diagnostic; }
      try {
      timings.Run("installationControlledUpgrade", delegate {
        // Without a legacy code directory there is no registration to trust, so preparation defers
        // instead of guessing a location.
        if (legacyCodeDir == null) { throw new ControlledUpgradeDeferredException("untrustedDeployment"); }
        startType = ArkTunNativeDeployment.ReadTrustedServiceRegistration(legacyCodeDir, legacyServiceName, legacyServiceExe, out displayName);
        // Only start types 2 through 4 with a non-blank display name pass. For example, a
        // registration reporting 1 or 5 defers as untrusted.
        if (startType < 2 || startType > 4 || String.IsNullOrWhiteSpace(displayName)) { throw new ControlledUpgradeDeferredException("untrustedDeployment"); }
        if (!ArkTunNativeDeployment.IsOwnedLegacyServiceDisplayName(displayName) && !String.Equals(displayName, legacyServiceName, StringComparison.OrdinalIgnoreCase)) { throw new ControlledUpgradeDeferredException("untrustedDeployment"); }
        hadCurrentRegistration = ArkTunNativeDeployment.ServiceInstalled(ArkTunNativeDeployment.ServiceName);
        var probe = new NativeInstallationIdleProbe("installationControlledUpgrade");
        // Defers in three cases: the current service is already registered while the legacy start
        // type is not 4, the current service is not stopped, or host candidates for it are still
        // present.
        if (hadCurrentRegistration && startType != 4
          || !ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(ArkTunNativeDeployment.ServiceName)
          || !probe.HostCandidatesAbsent(ArkTunNativeDeployment.ServiceName)) {
          throw new ControlledUpgradeDeferredException("serviceChanged");
        }
        // Recorded before anything is stopped, so Restore can tell whether the legacy service must
        // be started again.
        wasRunning = !ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(legacyServiceName);
        // The same dictionary is handed to Verify and to the upgrade operations below.
        Dictionary<string, string> expected = new Dictionary<string, string>();
        string oldUserSid = diagnostic.Run("trustedDeployment", "untrustedDeployment", () => ArkTunNativeSecurity.ReadTrustedManifestUserSid(legacyCodeDir, null));
        // In retain-for-health mode, only one case may proceed. There must be no current
        // registration, the legacy start type must not be 4, and the user SID must be unchanged.
        // The case must also be a protocol 48 speed migration that verifies for reuse at 48. Any
        // other combination defers.
        if (retainLegacyForHealth && (hadCurrentRegistration || startType == 4 || oldUserSid != userSid || !ArkTunNativeDeployment.IsProtocol48SpeedMigration(legacyServiceName, legacyCodeDir, ArkTunNativePaths.LegacySharedWorkDir, 48, protocol) || !ArkTunNativeDeployment.VerifiedForReuse(ArkTunNativeSecurity.Verify(legacyCodeDir, ArkTunNativePaths.LegacySharedWorkDir, userSid, 48, expected), 48))) { throw new ControlledUpgradeDeferredException("untrustedDeployment"); }
        diagnostic.Run("hostIdleProof", "proofUnavailable", delegate { ArkTunNativeDeployment.AssertLegacyRecoveryComplete(legacyCodeDir); });
        // scopedSpeed holds only when owned speed migration is enabled, the legacy name is the
        // shared one, and its code directory matches the shared legacy path. In that case the
        // shared legacy work directory replaces workDir for the upgrade.
        bool scopedSpeed = ArkTunNativePaths.OwnedSpeedMigrationEnabled && legacyServiceName == ArkTunNativeDeployment.LegacySharedServiceName && ArkTunNativeDeployment.SameMigrationPath(legacyCodeDir, ArkTunNativePaths.LegacySharedCodeDir);
        if (scopedSpeed && userSid != oldUserSid) { throw new ControlledUpgradeDeferredException("untrustedDeployment"); }
        // Running path: the controlled upgrade receives DisableLegacy as its stop action and
        // OpenShellFence as its fence factory. A non-null result means the service state changed
        // underneath, so preparation defers.
        if (wasRunning) {
          using (NativeControlledInstallUpgradeOperations operations = new NativeControlledInstallUpgradeOperations(
            scopedSpeed ? ArkTunNativePaths.LegacySharedWorkDir : workDir, legacyCodeDir, oldUserSid, protocol,
            expected, legacyServiceName, legacyServiceExe, DisableLegacy, scopedSpeed, false,
            (legacyProtocol, legacyWorkDir) => OpenShellFence(legacyProtocol, legacyWorkDir))) {
            if (ArkTunNativeDeployment.ControlledInstallUpgrade(operations, protocol, diagnostic, scopedSpeed, false) != null) { throw new ControlledUpgradeDeferredException("serviceChanged"); }
          }
        } else {
          // Stopped path: legacyProtocol is filled in by the candidate search below and later
          // passed to OpenShellFence.
          int legacyProtocol = 0;
          string legacyWorkDir = diagnostic.Run("trustedDeployment", "untrustedDeployment", delegate {
            // Candidates are tried in order: the shared legacy work directory, the legacy work
            // directory, then workDir. Null entries are skipped, and the first eligible one
            // supplies the actual protocol. If none qualifies, preparation defers.
            foreach (string candidate in new [] { ArkTunNativePaths.LegacySharedWorkDir, ArkTunNativePaths.LegacyWorkDir, workDir }) {
              if (candidate == null) { continue; }
              Dictionary<string, object> result = ArkTunNativeSecurity.Verify(legacyCodeDir, candidate, oldUserSid, protocol, expected);
              if (ArkTunNativeDeployment.StoppedLegacyDeploymentEligible(result, protocol)) {
                legacyProtocol = (int)ArkTunNativeDeployment.ResultValue(result, "actualProtocol");
                return candidate;
              }
            }
            throw new ControlledUpgradeDeferredException("untrustedDeployment");
          });
          diagnostic.Run("hostIdleProof", "proofUnavailable", delegate {
            if (ArkTunNativeDeployment.MayVerifyLegacySpeedWithFence(codeDir, protocol)) {
              ArkTunNativeDeployment.ShellCandidateObservation observation = ArkTunNativeDeployment.ObserveInstallationShells(new ArkTunNativeDeployment.NativeInstallationShellInspector(), "installationControlledUpgrade");
              // A fence is opened only when the observation reports SafeToContinue false and
              // SafeWithLegacyFence true.
              if (!observation.SafeToContinue && observation.SafeWithLegacyFence) { OpenShellFence(legacyProtocol, legacyWorkDir); }
            }
            // With no fence, shellsClosed stays null, so the idle checks get no way to exclude
            // fenced shells.
            Func<bool> shellsClosed = ShellFence == null ? (Func<bool>)null : delegate { return ShellFence.ExcludesShells("installationControlledUpgrade"); };
            if (scopedSpeed) {
              ArkTunNativeDeployment.AssertOwnedSpeedStopped(legacyWorkDir, true, shellsClosed);
            } else if (!ArkTunNativeDeployment.InstallationIdle(legacyWorkDir, probe, new InstallationIdleDiagnostic(), shellsClosed)) {
              throw new ControlledUpgradeDeferredException("postStopBusy");
            }
            // When the legacy workspace differs from workDir, both must be idle. If they are the
            // same path it is checked only once.
            if (legacyWorkDir != workDir && !ArkTunNativeDeployment.InstallationIdle(workDir, probe, new InstallationIdleDiagnostic(), shellsClosed)) { throw new ControlledUpgradeDeferredException("postStopBusy"); }
          });
          // DisableLegacy writes the checkpoint before it changes the registration, and this
          // completes the stopped path.
          diagnostic.Run("serviceStop", "stopFailed", DisableLegacy);
          diagnostic.Complete(true);
        }
        // Set only after every step has succeeded. Restore requires it before restoring the shared
        // runtime.
        preparationComplete = true;
      });
      } catch (ControlledUpgradeDeferredException) { throw new InstallPreparationDeferredException(diagnostic.Details()); }
    }
    /// <summary>
    /// Returns null without acquiring anything when fence verification is not allowed, or when any
    /// listed host marker exists in either the legacy work directory or workDir. Otherwise it
    /// stores the result of TryAcquire in ShellFence so CloseShellFence can release it.
    /// </summary>
    private ArkTunNativeDeployment.LegacySpeedShellFence OpenShellFence(int legacyProtocol, string legacyWorkDir) {
      if (!ArkTunNativeDeployment.MayVerifyLegacySpeedWithFence(codeDir, protocol)) { return null; }
      var probe = new NativeInstallationIdleProbe("installationControlledUpgrade");
      foreach (string candidate in new [] { legacyWorkDir, workDir }) {
        foreach (string marker in new [] { "host.owner.pid", "host.protect", "Melvania.running", "arknet.running", "host.command" }) {
          if (probe.MarkerExists(candidate, marker)) { return null; }
        }
      }
      ShellFence = ArkTunNativeDeployment.LegacySpeedShellFence.TryAcquire(legacyServiceName, legacyCodeDir, legacyWorkDir, legacyProtocol, protocol);
      return ShellFence;
    }
    /// <summary>
    /// Clearing the field makes repeated calls harmless and prevents a second Dispose.
    /// </summary>
    private void CloseShellFence() {
      if (ShellFence == null) { return; }
      ShellFence.Dispose();
      ShellFence = null;
    }
    /// <summary>
    /// The checkpoint is written and checkpointWritten set before any service change, so Restore
    /// can act on a failure from here on. rollbackArmed is set only when no current registration
    /// existed beforehand, so Restore removes only a service created after this point.
    /// </summary>
    private void DisableLegacy() {
      new LegacyMigrationCheckpoint(startType, displayName, wasRunning, hadCurrentRegistration,
        legacyServiceName, legacyCodeDir, retainLegacyForHealth).Write(codeDir, false);
      checkpointWritten = true;
      rollbackArmed = !hadCurrentRegistration;
      // A legacy service already at start type 4 whose display name equals its service name needs
      // no change. legacyChanged then stays false, and Restore leaves it alone.
      if (startType == 4 && displayName == legacyServiceName) { return; }
      if (legacyServiceName == ArkTunNativeDeployment.LegacySharedServiceName) { ArkTunNativeDeployment.RememberOwnedSpeed(legacyCodeDir); }
      legacyChanged = true;
      // Sets start type 4 and resets the display name to the service name. The original values
      // stay in startType and displayName for Restore.
      ArkTunNativeDeployment.ConfigureService(legacyServiceName, 4, legacyServiceName, null, 0, null, null);
    }
    /// <summary>
    /// Does nothing beyond closing the fence unless DisableLegacy wrote a checkpoint. Steps run in
    /// this order: remove the new service if it was created here, restore the shared runtime, put
    /// back the legacy start type and display name, restart the legacy service if needed, then
    /// clear the migration record.
    /// </summary>
    public void Restore() {
      CloseShellFence();
      if (!checkpointWritten) { return; }
      if (rollbackArmed && ArkTunNativeDeployment.ServiceInstalled(ArkTunNativeDeployment.ServiceName)) {
        // The current service's registration is asserted against codeDir before that service is
        // stopped and removed.
        ArkTunNativeDeployment.AssertServiceRegistration(codeDir);
        ArkTunNativeDeployment.StopService(ArkTunNativeDeployment.ServiceName);
        ArkTunNativeDeployment.RemoveService(ArkTunNativeDeployment.ServiceName);
      }
      if (rollbackArmed && preparationComplete) { ArkTunNativeDeployment.RestoreLegacySharedRuntime(legacyCodeDir, workDir, userSid); }
      if (legacyChanged) {
        ArkTunNativeDeployment.AssertServiceRegistration(legacyCodeDir, legacyServiceName, legacyServiceExe);
        ArkTunNativeDeployment.ConfigureService(legacyServiceName, startType, displayName, null, 0, null, null);
      }
      // The legacy service is restarted only if it was running before, its original start type was
      // not 4, and it is currently stopped or absent.
      if (rollbackArmed && wasRunning && startType != 4 && ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(legacyServiceName)) { ArkTunNativeDeployment.StartRegisteredService(legacyServiceName); }
      ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
    }
    public void Retire() {
      CloseShellFence();
      // With retainLegacyForHealth set, the legacy service is left in place. Otherwise completion
      // is told whether the current service was absent before preparation.
      if (retainLegacyForHealth) { return; }
      ArkTunNativeDeployment.CompleteLegacyMigration(codeDir, !hadCurrentRegistration, legacyServiceName, legacyServiceExe, legacyCodeDir);
    }
  }
  /// <summary>
  /// Immutable record of a flat relocation. Both the constructor and Read pass through the same
  /// range and SID checks.
  /// </summary>
  private sealed class FlatMigrationCheckpoint {
    internal readonly uint StartType;
    internal readonly int TargetProtocol;
    internal readonly string OriginalUserSid;
    internal readonly string TargetUserSid;
    internal readonly bool WasRunning;
    internal readonly bool StartNew;
    internal FlatMigrationCheckpoint(uint startType, int targetProtocol, string originalUserSid, string targetUserSid, bool wasRunning, bool startNew) {
      // Rejects start types outside 2..4, start type 4 combined with wasRunning, and target
      // protocols outside 46..52. For example, (4, 48, running) throws, while (3, 48, running)
      // passes.
      if (startType < 2 || startType > 4 || (startType == 4 && wasRunning) || targetProtocol < 46 || targetProtocol > 52) { throw new IOException("TUN_FLAT_MIGRATION_INVALID"); }
      ArkTunNativeDeployment.ValidateSid(originalUserSid);
      ArkTunNativeDeployment.ValidateSid(targetUserSid);
      StartType = startType;
      TargetProtocol = targetProtocol;
      OriginalUserSid = originalUserSid;
      TargetUserSid = targetUserSid;
      WasRunning = wasRunning;
      StartNew = startNew;
    }
    /// <summary>
    /// A new serializer on each call, capped at 4096 characters of JSON and a nesting depth of 4.
    /// </summary>
    private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 }; }
    internal void Write(string codeDir) {
      // Writes seven keys, including schema 1. Read accepts only exactly these seven.
      ArkTunNativeSecurity.WriteFlatMigration(codeDir, Serializer().Serialize(new Dictionary<string, object> { { "schema", 1 }, { "startType", StartType }, { "targetProtocol", TargetProtocol }, { "originalUserSid", OriginalUserSid }, { "targetUserSid", TargetUserSid }, { "wasRunning", WasRunning }, { "startNew", StartNew } }));
    }
    internal static FlatMigrationCheckpoint Read(string codeDir) {
      string text = ArkTunNativeSecurity.ReadFlatMigration(codeDir);
      // No stored text means there is no pending flat migration, which is reported as null.
      if (text == null) { return null; }
      Dictionary<string, object> parsed = Serializer().DeserializeObject(text) as Dictionary<string, object>;
      // Rejects anything other than exactly seven entries with schema 1 and the expected value
      // types. JavaScriptSerializer returns small whole numbers as int, so a stored startType of 3
      // reads back as int 3 and is cast to 3u before the constructor rechecks it.
      if (parsed == null || parsed.Count != 7 || !Equals(ArkTunNativeDeployment.ResultValue(parsed, "schema"), 1) || !(ArkTunNativeDeployment.ResultValue(parsed, "startType") is int) || !(ArkTunNativeDeployment.ResultValue(parsed, "targetProtocol") is int) || !(ArkTunNativeDeployment.ResultValue(parsed, "originalUserSid") is string) || !(ArkTunNativeDeployment.ResultValue(parsed, "targetUserSid") is string) || !(ArkTunNativeDeployment.ResultValue(parsed, "wasRunning") is bool) || !(ArkTunNativeDeployment.ResultValue(parsed, "startNew") is bool)) { throw new IOException("TUN_FLAT_MIGRATION_INVALID"); }
      return new FlatMigrationCheckpoint((uint)(int)parsed["startType"], (int)parsed["targetProtocol"], (string)parsed["originalUserSid"], (string)parsed["targetUserSid"], (bool)parsed["wasRunning"], (bool)parsed["startNew"]);
    }
  }
  /// <summary>
  /// checkpoint stays null until storeCheckpoint runs during Prepare. Register, AssertStopped and
  /// Restore all depend on it.
  /// </summary>
  private sealed class NativeFlatServiceRelocation : IFlatServiceRelocation {
    private readonly string workDir;
    private readonly string codeDir;
    private readonly string userSid;
    private readonly int protocol;
    private readonly bool startNew;
    private readonly bool retainForHealth;
    private readonly DeploymentTimings timings;
    private readonly InstallationIdleDiagnostic idleDiagnostic;
    private FlatMigrationCheckpoint checkpoint;
    private bool attemptedStartNew;
    internal bool Registered { get; private set; }
    internal NativeFlatServiceRelocation(string workDir, string codeDir, string userSid, int protocol, bool startNew, DeploymentTimings timings, InstallationIdleDiagnostic idleDiagnostic, bool retainForHealth = false) {
      this.workDir = workDir;
      this.codeDir = codeDir;
      this.userSid = userSid;
      this.protocol = protocol;
      this.startNew = startNew;
      this.timings = timings;
      this.idleDiagnostic = idleDiagnostic;
      this.retainForHealth = retainForHealth;
    }
    public void Prepare() {
      ControlledInstallUpgradeDiagnostic diagnostic = new ControlledInstallUpgradeDiagnostic();
      if (idleDiagnostic != null) { idleDiagnostic.ControlledUpgrade = diagnostic; }
      try {
      timings.Run("installationControlledUpgrade", delegate {
        // With a previous branded code directory present, preparation defers if the relocation
        // source still has a pending flat migration, a legacy migration checkpoint, or a pending
        // deployment.
        ArkTunNativeDeployment.AssertFlatMigrationExclusive();
        string flat = ArkTunNativePaths.RelocationSource;
        if (ArkTunNativePaths.PreviousBrandedCodeDir != null
          && (ArkTunNativeDeployment.HasPendingFlatMigration(flat) || ArkTunNativeDeployment.LegacyMigrationCheckpoint.Read(flat) != null || ArkTunNativeSecurity.DeploymentPending(flat))) {
          throw new ControlledUpgradeDeferredException("pendingCommand");
        }
        // The start type read here is the one stored in the checkpoint and later restored.
        uint startType = diagnostic.Run("serviceRegistration", "untrustedDeployment", () => ArkTunNativeDeployment.AssertServiceRegistration(flat, ArkTunNativeDeployment.ServiceName, ArkTunNativeDeployment.ServiceExe));
        bool wasRunning = !ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(ArkTunNativeDeployment.ServiceName);
        string oldSid = diagnostic.Run("trustedDeployment", "untrustedDeployment", () => ArkTunNativeSecurity.ReadTrustedManifestUserSid(flat, workDir));
        var expected = new Dictionary<string, string>();
        NativeInstallationIdleProbe flatProbe = new NativeInstallationIdleProbe("installationControlledUpgrade");
        // A conflict-recovery.json marker in the source's state folder defers preparation as a
        // pending command.
        if (flatProbe.MarkerExists(Path.Combine(flat, "state"), "conflict-recovery.json")) { throw new ControlledUpgradeDeferredException("pendingCommand"); }
        diagnostic.Run("trustedDeployment", "untrustedDeployment", delegate { if (!ArkTunNativeDeployment.FlatDeploymentEligible(ArkTunNativeSecurity.Verify(flat, workDir, oldSid, protocol, expected), protocol)) { throw new ControlledUpgradeDeferredException("untrustedDeployment"); } });
        // Writes the checkpoint first, then sets start type 4 only if the service is not already
        // at 4. The original start type is passed as a further argument to ConfigureService.
        Action storeCheckpoint = delegate {
          FlatMigrationCheckpoint value = new FlatMigrationCheckpoint(startType, protocol, oldSid, userSid, wasRunning, startNew);
          value.Write(codeDir);
          checkpoint = value;
          if (startType != 4) { ArkTunNativeDeployment.ConfigureService(ArkTunNativeDeployment.ServiceName, 4, null, flat, startType, null, null); }
        };
        if (wasRunning) {
          // Running path: storeCheckpoint serves as the stop action, and the scoped flag is true
          // whenever a previous branded code directory exists.
          using (NativeControlledInstallUpgradeOperations operations = new NativeControlledInstallUpgradeOperations(workDir, flat, oldSid, protocol, expected, null, null, storeCheckpoint, ArkTunNativePaths.PreviousBrandedCodeDir != null, false)) {
            if (ArkTunNativeDeployment.ControlledInstallUpgrade(operations, protocol, diagnostic, ArkTunNativePaths.PreviousBrandedCodeDir != null, false) != null) { throw new ControlledUpgradeDeferredException("serviceChanged"); }
          }
        } else {
          // Stopped path: the migration workspace must be proven idle before the checkpoint is
          // written.
          diagnostic.Run("hostIdleProof", "proofUnavailable", delegate { ArkTunNativeDeployment.AssertMigrationWorkspaceIdle(workDir, false); });
          diagnostic.Run("serviceStop", "stopFailed", storeCheckpoint);
          diagnostic.Complete(true);
        }
      });
      } catch (ControlledUpgradeDeferredException) { throw new InstallPreparationDeferredException(diagnostic.Details()); }
    }
    /// <summary>
    /// Allowed only after Prepare stored a checkpoint and only for this codeDir, compared
    /// case-insensitively. The workspace is checked for idleness again right before the
    /// registration is pointed at codeDir.
    /// </summary>
    internal void Register(string destination) {
      if (checkpoint == null || !String.Equals(destination, codeDir, StringComparison.OrdinalIgnoreCase)) { throw new IOException("TUN_FLAT_MIGRATION_INVALID"); }
      ArkTunNativeDeployment.AssertMigrationWorkspaceIdle(workDir, false);
      ArkTunNativeDeployment.ConfigureService(ArkTunNativeDeployment.ServiceName, 4, null, ArkTunNativePaths.RelocationSource, 4, codeDir, null);
      Registered = true;
    }
    internal void AssertStopped() {
      // Requires a checkpoint, a registration from the relocation source at start type 4, and the
      // service stopped or absent. Otherwise it throws the recovery-unconfirmed error.
      if (checkpoint == null || ArkTunNativeDeployment.AssertServiceRegistration(ArkTunNativePaths.RelocationSource, ArkTunNativeDeployment.ServiceName, ArkTunNativeDeployment.ServiceExe) != 4 || !ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(ArkTunNativeDeployment.ServiceName)) { throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED"); }
    }
    /// <summary>
    /// Does nothing when there is no previous branded code directory. Otherwise the service must be
    /// confirmed stopped before any state files are copied.
    /// </summary>
    internal void CopyBrandedState(string destination) {
      string source = ArkTunNativePaths.PreviousBrandedCodeDir;
      if (source == null) { return; }
      AssertStopped();
      ArkTunNativeDeployment.CopyBrandedStateFiles(source, destination);
    }
    /// <summary>
    /// The callback sets attemptedStartNew, so a later Restore knows whether starting the new
    /// service was tried.
    /// </summary>
    public void Commit() { ArkTunNativeDeployment.CompleteFlatMigration(codeDir, checkpoint, delegate { attemptedStartNew = true; }, retainForHealth); }
    public void Restore() {
      if (checkpoint != null) { ArkTunNativeDeployment.RestoreFlatMigration(workDir, codeDir, checkpoint, attemptedStartNew); }
    }
  }
  /// <summary>
  /// Directories maps group keys to pinned directory identities. Files maps "key/name" entries to
  /// the values VisitSpeedFile returns, and Image is compared against snapshot executable hashes.
  /// Both maps start empty.
  /// </summary>
  private sealed class SpeedReceipt {
    public string Sid { get; set; }
    public string Manifest { get; set; }
    public string Image { get; set; }
    public bool CacheOnly { get; set; }
    public Dictionary<string, string> Directories { get; set; }
    public Dictionary<string, string> Files { get; set; }
    public SpeedReceipt() { Directories = new Dictionary<string, string>(); Files = new Dictionary<string, string>(); }
  }
  private sealed partial class SpeedStorage {
    private readonly SpeedReceipt receipt;
    private readonly SpeedVisit visit;
    private readonly bool discover;
    /// <summary>
    /// old is the legacy code directory. Its parent, its "-Staging" sibling and the parent's
    /// TunBootstrap folder are all scanned.
    /// </summary>
    private readonly string sid, code, old, work, oldWork, elevated, oldElevated;
    private readonly List<KeyValuePair<string, string>> directories = new List<KeyValuePair<string, string>>();
    /// <summary>
    /// Found is set when a non-Describe visit matches a recorded file. RetryBeforeFallback is set
    /// when a required object fails or a recorded identity or value differs.
    /// </summary>
    internal bool Found, RetryBeforeFallback;
    internal SpeedStorage(SpeedReceipt receipt, SpeedVisit visit, string sid, string code, string old, string work, string oldWork, string elevated, string oldElevated, bool discover) { this.receipt = receipt; this.visit = visit; this.sid = sid; this.code = code; this.old = old; this.work = work; this.oldWork = oldWork; this.elevated = elevated; this.oldElevated = oldElevated; this.discover = discover; }
    /// <summary>
    /// IO, access and Win32 errors are swallowed. They mark RetryBeforeFallback only when
    /// requiredForCopy is true.
    /// </summary>
    private void TryObject(Action action, bool requiredForCopy = false) { try { action(); } catch (IOException) { if (requiredForCopy) { RetryBeforeFallback = true; } } catch (UnauthorizedAccessException) { if (requiredForCopy) { RetryBeforeFallback = true; } } catch (System.ComponentModel.Win32Exception) { if (requiredForCopy) { RetryBeforeFallback = true; } } }
    /// <summary>
    /// Keeps the directory pinned while validate and contents run. A known key must match the
    /// pinned identity, or a retry is flagged and contents are skipped. An unknown key is recorded
    /// only during a discovering Describe visit and is skipped otherwise. Failures count as
    /// required only when describing a cache-only receipt for a directory that exists.
    /// </summary>
    private void DirectoryGroup(string path, string key, Action contents, Action validate = null) {
      TryObject(delegate {
        string identity;
        using (ArkTunNativeSecurity.PinSpeedDirectory(path, out identity)) {
          if (validate != null) { validate(); }
          string expected;
          if (receipt.Directories.TryGetValue(key, out expected)) { if (expected != identity) { RetryBeforeFallback = true; return; } }
          else if (visit == SpeedVisit.Describe && discover) { receipt.Directories.Add(key, identity); }
          else { return; }
          directories.Add(new KeyValuePair<string, string>(path, identity));
          if (contents != null) { contents(); }
        }
      }, visit == SpeedVisit.Describe && receipt.CacheOnly && Directory.Exists(path));
    }
    private void FileEntry(string folder, string key, string name, string destination, bool copyMissing) {
      // A file is required only when describing a cache-only receipt, copying is requested, the
      // destination is missing and the source exists.
      bool required = visit == SpeedVisit.Describe && receipt.CacheOnly && copyMissing && !File.Exists(destination) && File.Exists(Path.Combine(folder, name));
      TryObject(delegate {
        string entryKey = key + "/" + name, expected;
        bool verified = receipt.Files.TryGetValue(entryKey, out expected);
        // Outside Describe, files never recorded in the receipt are ignored.
        if (!verified && visit != SpeedVisit.Describe) { return; }
        string ignored;
        using (destination == null ? null : ArkTunNativeSecurity.PinSpeedDirectory(Path.GetDirectoryName(destination), out ignored)) {
          // Copies only on a Migrate visit with copyMissing set. It checks against the recorded
          // value except during Describe and requests cleanup only on a Clean visit.
          string actual = ArkTunNativeSecurity.VisitSpeedFile(Path.Combine(folder, name), destination, visit == SpeedVisit.Migrate && copyMissing, visit == SpeedVisit.Describe ? null : expected, visit == SpeedVisit.Clean, false);
          if (actual == null || (verified && actual != expected)) { if (required) { RetryBeforeFallback = true; } return; }
          // Describe records the observed value, and later visits only note that a matching file
          // was found.
          if (visit == SpeedVisit.Describe) { receipt.Files[entryKey] = actual; } else { Found = true; }
        }
      }, required);
    }
    private void DataFiles(string from, string key, string to, string[] names) { foreach (string name in names) { FileEntry(from, key, name, Path.Combine(to, name), true); } }
    /// <summary>
    /// Skips a missing source. If the current file exists it is only compared, never copied.
    /// Otherwise the target is code-Staging/LegacySpeed-&lt;sid&gt;/&lt;archiveName&gt;.bak, and
    /// that folder is created only during Describe.
    /// </summary>
    private void InactiveFile(string from, string key, string name, string current, string archiveName) {
      if (!File.Exists(Path.Combine(from, name))) { return; }
      if (File.Exists(current)) { FileEntry(from, key, name, current, false); return; }
      string ignored;
      using (ArkTunNativeSecurity.PinSpeedDirectory(code + "-Staging", out ignored)) {
        string folder = Path.Combine(code + "-Staging", "LegacySpeed-" + sid);
        if (visit == SpeedVisit.Describe) { Directory.CreateDirectory(folder); }
        FileEntry(from, key, name, Path.Combine(folder, archiveName + ".bak"), true);
      }
    }
    private void CodeFiles(string from, string key, bool bootstrap) {
      foreach (string name in SpeedSnapshotFiles) {
        if (bootstrap && name != LegacySharedServiceExe) { continue; }
        // The shared legacy executable maps to ServiceExe, and either core library name maps to
        // CoreLibrary. For example, LegacyCoreLibrary is compared with code/CoreLibrary and
        // archived as "service-" plus its own name.
        string current = name == LegacySharedServiceExe ? ServiceExe : (name == LegacyCoreLibrary || name == CoreLibrary ? CoreLibrary : name);
        InactiveFile(from, key, name, Path.Combine(code, current), "service-" + name);
      }
    }
    private void Snapshots(string path, string key, bool bootstrap) {
      DirectoryGroup(path, key, delegate {
        ArkTunNativeSecurity.AssertRetiredDirectory(path);
        foreach (string child in Directory.GetDirectories(path)) {
          string name = Path.GetFileName(child), trusted = name;
          // ".bootstrap-" is 11 characters, so Substring(11) leaves just the remainder for the "N"
          // GUID check, which expects 32 hex digits with no hyphens.
          if (bootstrap && trusted.StartsWith(".bootstrap-", StringComparison.OrdinalIgnoreCase)) { trusted = trusted.Substring(11); }
          Guid ignored;
          if (!Guid.TryParseExact(trusted, "N", out ignored)) { continue; }
          DirectoryGroup(child, key + "/" + name, delegate {
            ArkTunNativeSecurity.AssertRetiredDirectory(child);
            string image = Path.Combine(child, LegacySharedServiceExe), archived;
            // A snapshot is visited only when its executable hashes to receipt.Image, or, if the
            // executable is gone, when its archived entry matches receipt.Image.
            if ((File.Exists(image) ? ArkTunNativeSecurity.Hash(image) != receipt.Image : (!receipt.Files.TryGetValue(key + "/" + name + "/SpeedTunService.exe", out archived) || archived != receipt.Image))) { return; }
            CodeFiles(child, key + "/" + name, bootstrap);
          });
        }
      }, null);
    }
    /// <summary>
    /// Nests groups as program, then code, then state, so each inner directory is pinned while its
    /// parent is still held. The staging and TunBootstrap snapshot folders are scanned inside the
    /// program group.
    /// </summary>
    private void ServiceFiles() {
      string parent = Path.GetDirectoryName(old);
      DirectoryGroup(parent, "program", delegate {
        DirectoryGroup(old, "code", delegate {
          CodeFiles(old, "code", false);
          string state = Path.Combine(old, "state");
          DirectoryGroup(state, "state", delegate { DataFiles(state, "state", Path.Combine(code, "state"), BrandedStateFiles()); }, delegate { ArkTunNativeSecurity.AssertRetiredDirectory(state); });
          FileEntry(old, "code", "trusted-files.json", Path.Combine(code, "trusted-files.json"), false);
        }, delegate { ArkTunNativeSecurity.AssertRetiredDirectory(old); });
        Snapshots(old + "-Staging", "staging", false);
        Snapshots(Path.Combine(parent, "TunBootstrap"), "bootstrap", true);
      }, delegate { ArkTunNativeSecurity.AssertRetiredDirectory(parent); });
    }
  }
}
