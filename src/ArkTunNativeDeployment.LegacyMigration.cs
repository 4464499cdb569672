/*
 * Moves a Windows service from its legacy deployments to the current one, recovers or rolls back a
 * migration that was interrupted, and removes leftover legacy files once it is safe. Recovery
 * reads a checkpoint from the current code directory, sorts the live service state into a recovery
 * case, and then either retires the legacy service or restores it. Each step first checks that the
 * services are stopped, that no host processes or shells run from the installation, and that no
 * workspace markers remain. Cleanup runs only while a deployment lease is held, and it logs
 * failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
    /// <summary>
    /// Undoes a migration and returns control to the legacy service recorded in the checkpoint. It
    /// returns false as soon as any check fails, and then leaves the checkpoint in place. It
    /// returns true only after the checkpoint is cleared.
    /// </summary>
    private static bool RollbackRetainedLegacy(
        LegacyMigrationCheckpoint checkpoint,
        string codeDir,
        string workDir,
        string userSid,
        int protocol,
        Dictionary<string, string> expected) {
        string actualDisplayName;
        // The legacy registration counts as intact only if both its start type and its display
        // name still match the checkpoint.
        bool targetLegacyTrusted = ReadTrustedServiceRegistration(
            checkpoint.TargetLegacyCodeDir, checkpoint.TargetLegacyServiceName,
            checkpoint.TargetLegacyServiceExe, out actualDisplayName) == checkpoint.StartType
            && actualDisplayName == checkpoint.DisplayName;
        bool arkInstalled = ServiceInstalled(ServiceName);
        NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe(
            "installationControlledUpgrade", false);
        // With the legacy registration intact, the current service must be absent and idle. In
        // that case the only work left is to restart the legacy service if it was running, and to
        // clear the checkpoint.
        if (targetLegacyTrusted) {
            if (arkInstalled || !probe.HostCandidatesAbsent(ServiceName)
                || !RepairWorkspaceMarkersClear(workDir, probe)) return false;
            if (checkpoint.WasRunning
                && ServiceIsStoppedOrAbsent(checkpoint.TargetLegacyServiceName)) {
                // The shared legacy workspace is checked before the restart, so the legacy host is
                // not started while another host or marker remains.
                if (!probe.HostCandidatesAbsent(checkpoint.TargetLegacyServiceName)
                    || !RepairWorkspaceMarkersClear(ArkTunNativePaths.LegacySharedWorkDir, probe)) return false;
                StartRegisteredService(checkpoint.TargetLegacyServiceName);
            }
            ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
            return true;
        }
        // Otherwise the legacy registration has to be rebuilt, which requires the legacy service
        // to be stopped and no conflict recovery to be pending.
        if (!RetainedLegacyStopped(checkpoint)) return false;
        AssertLegacyRecoveryComplete(checkpoint.TargetLegacyCodeDir);
        LegacySpeedShellFence shellFence = null;
        try {
            // The fence is acquired lazily, on the first call where shells are safe only behind a
            // fence, and it is reused after that. A failed acquisition leaves it null, so the next
            // call tries again. The finally block below releases whatever fence was taken.
            Func<bool> shellProof = () => {
                ShellCandidateObservation observation = ObserveInstallationShells(
                    new NativeInstallationShellInspector(), "installationControlledUpgrade");
                if (observation.SafeToContinue) return true;
                if (!observation.SafeWithLegacyFence) return false;
                if (shellFence == null)
                    shellFence = LegacySpeedShellFence.TryAcquire(
                        checkpoint.TargetLegacyServiceName,
                        checkpoint.TargetLegacyCodeDir,
                        ArkTunNativePaths.LegacySharedWorkDir, 48, protocol);
                return shellFence != null && shellFence.ExcludesShells(
                    "installationControlledUpgrade");
            };
            // A running current service is stopped through the controlled upgrade path. That path
            // is given the shell proof, and it receives the fence only when the proof succeeds.
            if (arkInstalled && !ServiceIsStoppedOrAbsent(ServiceName))
                using (NativeControlledInstallUpgradeOperations install = new NativeControlledInstallUpgradeOperations(
                    workDir, codeDir, userSid, protocol, expected,
                    null, null, null, true, false,
                    (ignoredProtocol, ignoredWorkDir) =>
                        shellProof() ? shellFence : null))
                    ControlledInstallUpgrade(install, protocol,
                        new ControlledInstallUpgradeDiagnostic(), true, false);
            if (!InstallationIdle(workDir, probe,
                new InstallationIdleDiagnostic(), shellProof)) return false;
        } finally {
            if (shellFence != null) shellFence.Dispose();
        }
        // The checks run again here because the upgrade and idle steps above take time, and the
        // services could have changed in the meantime.
        if (!VerifyRetainedLegacy(checkpoint, codeDir, userSid, protocol)
            || !RetainedLegacyStopped(checkpoint)) return false;
        if (arkInstalled) {
            AssertServiceRegistration(codeDir);
            if (!ServiceIsStoppedOrAbsent(ServiceName)
                || !probe.HostCandidatesAbsent(ServiceName)) return false;
            RemoveService(ServiceName);
        } else if (ServiceInstalled(ServiceName)) return false;
        ConfigureService(checkpoint.TargetLegacyServiceName, checkpoint.StartType,
            checkpoint.DisplayName, checkpoint.TargetLegacyCodeDir,
            4u, null, checkpoint.TargetLegacyServiceExe);
        // The service is started only if it was running before the migration and is not already
        // running.
        if (checkpoint.WasRunning
            && ServiceIsStoppedOrAbsent(checkpoint.TargetLegacyServiceName))
            StartRegisteredService(checkpoint.TargetLegacyServiceName);
        ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
        return true;
    }

    /// <summary>
    /// Gives the legacy shared workspace back to the user recorded in its trusted manifest. A
    /// deployment that still needs migration has no such owner, so it is left alone. Because
    /// targetUserSid defaults to null, any non-null manifest SID causes the ACL to be reset.
    /// </summary>
    private static void RestoreLegacySharedRuntime(
        string legacyCodeDir, string workDir,
        string targetUserSid = null) {
        string sharedSid;
        try { sharedSid = ArkTunNativeSecurity.ReadTrustedManifestUserSid(legacyCodeDir, workDir); }
        catch (IOException exception) {
            if (exception.Message == "TUN_DEPLOYMENT_MIGRATION_REQUIRED") return;
            throw;
        }
        // The workspace must be idle before its ACL changes, so a running host does not lose
        // access while it is in use.
        AssertMigrationWorkspaceIdle(workDir, true);
        if (sharedSid != targetUserSid) ArkTunNativeSecurity.SetRuntimeAcl(workDir, sharedSid);
    }

    /// <summary>
    /// Runs at startup to finish a legacy migration that was cut off. A checkpoint still waiting
    /// for health is skipped. A committed one is completed, and any other is either retired or
    /// restored according to the live service state.
    /// </summary>
    private static void RecoverInterruptedLegacyMigration(
        string workDir, string codeDir, string userSid, int protocol) {
        LegacyMigrationCheckpoint checkpoint = LegacyMigrationCheckpoint.Read(codeDir);
        if (checkpoint == null || checkpoint.PendingHealth) return;
        string targetServiceName = checkpoint.TargetLegacyServiceName;
        string targetServiceExe = checkpoint.TargetLegacyServiceExe;
        string targetCodeDir = checkpoint.TargetLegacyCodeDir;
        // When health was committed, the current deployment must verify before the legacy service
        // is retired. The current service is also promoted, which is why promoteCurrent is passed
        // as true.
        if (checkpoint.HealthCommitted) {
            if (!CurrentMigrationDeploymentVerified(ArkTunNativeSecurity.Verify(
                    codeDir, workDir, userSid, protocol, new Dictionary<string, string>()), protocol))
                throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");
            CompleteLegacyMigration(codeDir, true, targetServiceName, targetServiceExe, targetCodeDir);
            return;
        }
        // If the legacy service is gone, there is nothing left to restore or retire, so only the
        // checkpoint is removed.
        if (!ServiceInstalled(targetServiceName)) {
            ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
            return;
        }
        if (targetCodeDir == null) throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
        ArkTunNativeSecurity.AssertTrustedManifest(targetCodeDir, null);
        string actualDisplayName;
        uint registeredStartType = ReadTrustedServiceRegistration(
            targetCodeDir, targetServiceName, targetServiceExe,
            out actualDisplayName);
        bool targetTrusted = registeredStartType == checkpoint.StartType
            && actualDisplayName == checkpoint.DisplayName;
        // Retired means the legacy service was already disabled with start type 4, and its display
        // name was reset to the bare service name.
        bool targetRetired = registeredStartType == 4u
            && actualDisplayName == targetServiceName;
        bool arkInstalled = ServiceInstalled(ServiceName);
        NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe(
            "installationControlledUpgrade", false);
        bool arkDeploymentEligible = arkInstalled && CurrentMigrationDeploymentVerified(
            ArkTunNativeSecurity.Verify(codeDir, workDir, userSid, protocol,
                new Dictionary<string, string>()), protocol);
        bool legacyStopped = ServiceIsStoppedOrAbsent(targetServiceName)
            && probe.HostCandidatesAbsent(targetServiceName);
        // The last argument tells the classifier whether a current service existed before the
        // migration began. That affects whether removing it would lose an earlier installation.
        LegacyMigrationRecovery recovery = ClassifyLegacyMigration(
            targetTrusted, targetRetired, legacyStopped, arkInstalled,
            arkDeploymentEligible,
            ServiceIsStoppedOrAbsent(ServiceName)
                && probe.HostCandidatesAbsent(ServiceName),
            checkpoint.HadCurrentRegistration);
        switch (recovery) {
            case LegacyMigrationRecovery.Retire:
                CompleteLegacyMigration(codeDir, !checkpoint.HadCurrentRegistration,
                    targetServiceName, targetServiceExe, targetCodeDir);
                return;
            case LegacyMigrationRecovery.Restore:
                string currentDisplayName;
                // The registration is read again to confirm it has not changed since the
                // classification. A change aborts the restore instead of acting on stale facts.
                if (ReadTrustedServiceRegistration(targetCodeDir, targetServiceName,
                        targetServiceExe, out currentDisplayName)
                    != registeredStartType || currentDisplayName != actualDisplayName)
                    throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
                if (arkInstalled) {
                    AssertServiceRegistration(codeDir);
                    if (!ServiceIsStoppedOrAbsent(ServiceName)
                        || !probe.HostCandidatesAbsent(ServiceName))
                        throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
                    RemoveService(ServiceName);
                }
                // The shared runtime ACL is restored only when this migration itself retired a
                // stopped legacy service and no current registration existed before it.
                if (targetRetired && legacyStopped && !checkpoint.HadCurrentRegistration)
                    RestoreLegacySharedRuntime(targetCodeDir, workDir);
                if (!targetTrusted) ConfigureService(targetServiceName,
                    checkpoint.StartType, checkpoint.DisplayName);
                if (checkpoint.WasRunning && ServiceIsStoppedOrAbsent(
                        targetServiceName)) StartRegisteredService(targetServiceName);
                ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
                return;
        }
        throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
    }

    /// <summary>
    /// Retires the legacy service once the current deployment is trusted. Missing names default to
    /// the shared or per-user legacy layout, based on the service name. Any failure is reported as
    /// deferred and leaves the checkpoint in place, so a later call tries again.
    /// </summary>
    private static void CompleteLegacyMigration(
        string codeDir, bool promoteCurrent,
        string legacyServiceName = null, string legacyServiceExe = null,
        string legacyCodeDir = null) {
        try {
            string serviceName = legacyServiceName ?? LegacyServiceName;
            string serviceExe = legacyServiceExe ?? (serviceName == LegacySharedServiceName
                ? LegacySharedServiceExe : LegacyServiceExe);
            string retiredCodeDir = legacyCodeDir ?? (serviceName == LegacySharedServiceName
                ? ArkTunNativePaths.LegacySharedCodeDir : ArkTunNativePaths.LegacyCodeDir);
            AssertLegacyCannotStart();
            uint currentStartType = AssertServiceRegistration(
                codeDir, ServiceName, ServiceExe);
            // With promoteCurrent set, a current service on demand start (3) is switched to
            // automatic start (2). Start types 2 and 3 are accepted, and any other start type is
            // rejected.
            if (currentStartType == 3u && promoteCurrent)
                ConfigureService(ServiceName, 2u, null);
            else if (currentStartType != 3u
                && currentStartType != 2u)
                throw new IOException("TUN_UNTRUSTED_SERVICE_START");
            if (OwnedLegacyServiceInstalled(serviceName, codeDir, true)) {
                if (retiredCodeDir == null) throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
                AssertServiceRegistration(retiredCodeDir, serviceName, serviceExe);
                ArkTunNativeSecurity.AssertTrustedManifest(retiredCodeDir);
                // For the shared service, the code directory is recorded through
                // RememberOwnedSpeed before the service is removed.
                if (serviceName == LegacySharedServiceName) RememberOwnedSpeed(retiredCodeDir);
                RemoveService(serviceName);
            }
            ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
        } catch (Exception) {
            Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED");
        }
    }

    /// <summary>
    /// Requires the installation to be idle, and throws a deferral with the reason "postStopBusy"
    /// if it is not. When asked, it first clears a stop command that no live host will ever
    /// process.
    /// </summary>
    private static void AssertOwnedSpeedStopped(string workDir,
            bool recoverOrphanedStopCommand, Func<bool> fencedShellCheck = null) {
        NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe(
            "installationControlledUpgrade", true);
        if (recoverOrphanedStopCommand) ClearOrphanedCommandUnderDeploymentLock(
            workDir, probe, new OrphanedCommandDiagnostic(), fencedShellCheck);
        if (!InstallationIdle(workDir, probe, new InstallationIdleDiagnostic(),
                fencedShellCheck))
            throw new ControlledUpgradeDeferredException("postStopBusy");
    }

    /// <summary>
    /// A conflict-recovery.json marker under the state folder means a legacy recovery is still
    /// pending, so any retirement is deferred.
    /// </summary>
    private static void AssertLegacyRecoveryComplete(string codeDir) {
        NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe(
            "installationControlledUpgrade", false);
        if (probe.MarkerExists(Path.Combine(codeDir, "state"), "conflict-recovery.json"))
            throw new ControlledUpgradeDeferredException("pendingCommand");
    }

    /// <summary>
    /// Retires the shared legacy service when it is running alongside the current installation.
    /// This happens only under a deployment lease, once the installation has verified for reuse,
    /// and only if the legacy deployment belongs to the same user SID. Failures are logged with the
    /// deferral reason, when there is one.
    /// </summary>
    private static void TryRetireCoexistingOwnedSpeed(
        Dictionary<string, object> installation, int protocol, string userSid) {
        if (deploymentLeaseDepth <= 0
            || !VerifiedForReuse(ResultValue(installation, "verification") as Dictionary<string, object>,
                protocol)) return;
        try {
            if (!OwnedLegacyServiceInstalled(LegacySharedServiceName)) return;
            string codeDir = ArkTunNativePaths.LegacySharedCodeDir;
            string workDir = ArkTunNativePaths.LegacySharedWorkDir;
            uint startType = AssertServiceRegistration(
                codeDir, LegacySharedServiceName, LegacySharedServiceExe);
            string deploymentSid = ArkTunNativeSecurity.ReadTrustedManifestUserSid(codeDir, workDir);
            if (deploymentSid != userSid) return;
            AssertLegacyRecoveryComplete(codeDir);
            Dictionary<string, string> expected = new Dictionary<string, string>();
            // A running legacy service is stopped through the controlled upgrade. A stopped one
            // must instead verify as an eligible stopped deployment before it is retired.
            if (!ServiceIsStoppedOrAbsent(LegacySharedServiceName))
                using (NativeControlledInstallUpgradeOperations install = new NativeControlledInstallUpgradeOperations(
                    workDir, codeDir, deploymentSid, protocol, expected,
                    LegacySharedServiceName, LegacySharedServiceExe, null, true, true, null))
                    ControlledInstallUpgrade(install, protocol,
                        new ControlledInstallUpgradeDiagnostic(), true, false);
            else if (!StoppedLegacyDeploymentEligible(ArkTunNativeSecurity.Verify(
                    codeDir, workDir, deploymentSid, protocol, expected), protocol))
                throw new ControlledUpgradeDeferredException("untrustedDeployment");
            RetireStoppedOwnedSpeed(codeDir, workDir, startType);
        } catch (ControlledUpgradeDeferredException exception) {
            Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED:" + exception.Reason);
        } catch (Exception) {
            Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED");
        }
    }

    /// <summary>
    /// Disables and deletes the stopped shared legacy service using raw SCM calls. The start type
    /// passed in is the one read earlier, and a mismatch with the current configuration means the
    /// service changed, so the retirement is deferred.
    /// </summary>
    private static void RetireStoppedOwnedSpeed(
        string codeDir, string workDir, uint startType) {
        AssertOwnedSpeedStopped(workDir, true);
        AssertLegacyRecoveryComplete(codeDir);
        ArkTunNativeSecurity.AssertTrustedManifest(codeDir, workDir);
        // The access masks are the standard Win32 values: 1 is SC_MANAGER_CONNECT, and 0x00010003
        // is DELETE together with SERVICE_QUERY_CONFIG and SERVICE_CHANGE_CONFIG.
        IntPtr scm = OpenSCManager(null, null, 1u);
        if (scm == IntPtr.Zero) throw NativeError();
        try {
            IntPtr service = OpenService(scm, LegacySharedServiceName, 0x00010003u);
            if (service == IntPtr.Zero) throw NativeError();
            try {
                string actualDisplayName;
                uint registeredStartType = ReadTrustedServiceConfiguration(
                    service, codeDir, LegacySharedServiceExe,
                    out actualDisplayName);
                if (registeredStartType != startType || startType < 2u
                    || startType > 4u
                    || !IsOwnedLegacyServiceDisplayName(actualDisplayName))
                    throw new ControlledUpgradeDeferredException("serviceChanged");
                // Start type 4 disables the service, and uint.MaxValue is SERVICE_NO_CHANGE for
                // every other field. Disabling before the second idle check closes the gap in
                // which the service could be started again.
                if (startType != 4u && !ChangeServiceConfig(service,
                        uint.MaxValue, 4u, uint.MaxValue, null,
                        null, IntPtr.Zero, null, null, null, null))
                    throw NativeError();
                AssertOwnedSpeedStopped(workDir, false);
                RememberOwnedSpeed(codeDir);
                // Error 1072 means the service is already marked for deletion, which is treated as
                // success.
                if (!DeleteService(service)
                    && Marshal.GetLastWin32Error() != 1072)
                    throw NativeError();
            } finally { CloseServiceHandle(service); }
        } finally { CloseServiceHandle(scm); }
    }

    /// <summary>
    /// Retires legacy services after the current deployment has verified. A pending repair defers
    /// everything. A checkpoint takes priority over a scan for installed services. Without a
    /// checkpoint, both the shared and the per-user legacy services are retired, and the current
    /// service is never promoted.
    /// </summary>
    internal static void RetireVerifiedLegacyMigration(string codeDir) {
        try {
            BrandedRepair repair = BrandedRepair.Read(codeDir);
            if (repair != null) return;
            LegacyMigrationCheckpoint checkpoint = LegacyMigrationCheckpoint.Read(codeDir);
            if (checkpoint != null) {
                if (checkpoint.PendingHealth) return;
                CompleteLegacyMigration(codeDir,
                    !checkpoint.HadCurrentRegistration,
                    checkpoint.TargetLegacyServiceName,
                    checkpoint.TargetLegacyServiceExe,
                    checkpoint.TargetLegacyCodeDir);
                return;
            }
            if (OwnedLegacyServiceInstalled(LegacySharedServiceName, codeDir, false)) {
                string sharedCodeDir = ResolveOwnedLegacySharedCodeDir();
                // The shared service is kept while it still has to run alongside the current one.
                if (!DeferCoexistingSpeed(sharedCodeDir))
                    CompleteLegacyMigration(codeDir, false,
                        LegacySharedServiceName, LegacySharedServiceExe,
                        sharedCodeDir);
            }
            if (OwnedLegacyServiceInstalled(LegacyServiceName, codeDir, false))
                CompleteLegacyMigration(codeDir, false, LegacyServiceName,
                    LegacyServiceExe, ArkTunNativePaths.LegacyCodeDir);
        } catch (Exception) {
            Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED");
        }
    }

    /// <summary>
    /// Removes files left behind by retired deployments, only under a lease with shared migration
    /// enabled, and never while a repair or a health check is pending. The three cleanups catch
    /// their own errors, so a failure in one does not stop the others.
    /// </summary>
    internal static void TryCleanupRetiredLegacyArtifacts() {
        if (deploymentLeaseDepth <= 0) return;
        if (!LegacySharedMigrationEnabled) return;
        try {
            BrandedRepair repair = BrandedRepair.Read(ArkTunNativePaths.CodeDir);
            if (repair != null) return;
            LegacyMigrationCheckpoint checkpoint =
                LegacyMigrationCheckpoint.Read(ArkTunNativePaths.CodeDir);
            // A checkpoint that cannot be read blocks cleanup, because its state is unknown.
            if (checkpoint != null && checkpoint.PendingHealth) return;
        } catch (Exception) {
            Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:checkpointUnavailable");
            return;
        }
        if (ArkTunNativePaths.OwnedSpeedMigrationEnabled) return;
        TryCleanupRetiredArknetArtifacts();
        TryCleanupRetiredLegacySharedArtifacts();
        TryCleanupRetiredFlatArtifacts();
    }

    private static void TryCleanupRetiredArknetArtifacts() {
        string legacyWorkDir = ArkTunNativePaths.LegacyWorkDir;
        string legacyCodeDir = ArkTunNativePaths.LegacyCodeDir;
        string legacyBootstrapDir = ArkTunNativePaths.LegacyBootstrapDir;
        try {
            // The data counts as present when the parent of the work directory exists.
            // RemoveLegacyWorkspace deletes that parent once it is empty.
            bool hasLegacyData = legacyWorkDir != null
                && Directory.Exists(Path.GetDirectoryName(legacyWorkDir));
            bool hasLegacyProgramFiles = RetiredProgramFilesExist(
                legacyCodeDir, legacyBootstrapDir);
            // Nothing is removed while the legacy service is still registered.
            if ((!hasLegacyData && !hasLegacyProgramFiles) || ServiceInstalled(LegacyServiceName))
                return;
            NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe(
                "legacyArtifactCleanup", false);
            if (!LegacyArtifactsIdle(legacyWorkDir, probe)) return;
            if (hasLegacyData) TryRemoveLegacyArtifact("workspace",
                removal => RemoveLegacyWorkspace(
                    ArkTunNativePaths.WorkDir, legacyWorkDir, probe, removal));
            if (hasLegacyProgramFiles) RemoveLegacyProgramFiles(
                legacyCodeDir, legacyBootstrapDir);
        } catch (Exception) {
            Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:idleProof");
        }
    }

    private static void TryCleanupRetiredLegacySharedArtifacts() {
        string legacyWorkDir = ArkTunNativePaths.LegacySharedWorkDir;
        string legacyCodeDir = ArkTunNativePaths.LegacySharedCodeDir;
        string legacyBootstrapDir = ArkTunNativePaths.LegacySharedBootstrapDir;
        string legacyProductDir = ArkTunNativePaths.LegacySharedProductDir;
        try {
            bool hasLegacyData = legacyWorkDir != null
                && Directory.Exists(Path.GetDirectoryName(legacyWorkDir));
            bool hasLegacyProgramFiles = RetiredProgramFilesExist(legacyCodeDir, legacyBootstrapDir);
            // Both legacy services must be unregistered, since either one could still use the
            // shared files.
            if ((!hasLegacyData && !hasLegacyProgramFiles)
                || ServiceInstalled(LegacySharedServiceName) || ServiceInstalled(LegacyServiceName)) return;
            NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe(
                "legacySharedArtifactCleanup", false);
            if (!LegacyServiceArtifactsIdle(legacyWorkDir, LegacySharedServiceName, probe)) return;
            if (hasLegacyData) TryRemoveLegacyArtifact("legacySharedWorkspace",
                removal => RemoveLegacyWorkspace(ArkTunNativePaths.WorkDir, legacyWorkDir, probe, removal));
            if (hasLegacyProgramFiles) RemoveRetiredProgramFiles(
                legacyCodeDir, LegacySharedServiceExe, legacyBootstrapDir);
            // The product folder is removed only if it is empty.
            if (legacyProductDir != null) TryRemoveLegacyArtifact("legacySharedProductDir",
                removal => removal.DeleteEmptyDirectory(legacyProductDir));
        } catch (Exception) {
            Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:sharedIdleProof");
        }
    }

    /// <summary>
    /// Checks for the code folder, its sibling "-Staging" folder, and the bootstrap folder. For
    /// example, with codeDir null, only the bootstrap folder is checked.
    /// </summary>
    private static bool RetiredProgramFilesExist(string codeDir, string bootstrapDir) {
        return (codeDir != null && (Directory.Exists(codeDir)
            || Directory.Exists(codeDir + "-Staging"))) || Directory.Exists(bootstrapDir);
    }

    private static void TryCleanupRetiredFlatArtifacts() {
        string flatCodeDir = ArkTunNativePaths.FlatCodeDir;
        string flatBootstrapDir = ArkTunNativePaths.FlatBootstrapDir;
        string nestedCodeDir = ArkTunNativePaths.CodeDir;
        try {
            // The flat layout is cleaned up only when no service, pending flat migration, or
            // legacy checkpoint refers to it. The current service must also be registered in the
            // nested location.
            if (flatCodeDir == null || !RetiredProgramFilesExist(flatCodeDir, flatBootstrapDir)) return;
            if (ServiceInstalled(LegacySharedServiceName)
                || HasPendingFlatMigration(nestedCodeDir)
                || ArkTunNativeSecurity.ReadLegacyMigration(flatCodeDir) != null) return;
            AssertServiceRegistration(nestedCodeDir);
            NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe(
                "flatArtifactCleanup", false);
            if (!ServiceImagesAbsent(LegacySharedServiceName, flatCodeDir,
                    flatCodeDir + "-Staging", flatBootstrapDir)
                || !InstallationShellCandidatesExcluded(probe)) return;
            RemoveRetiredFlatProgramFiles(flatCodeDir, flatBootstrapDir);
        } catch (Exception) {
            Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:flatIdleProof");
        }
    }

    /// <summary>
    /// Returns false if any process with the given name runs an image under one of the roots. Each
    /// root is followed by a separator, so a root "C:\A" does not match "C:\AB\x.exe".
    /// </summary>
    private static bool ServiceImagesAbsent(string processName, params string[] roots) {
        Process[] processes = Process.GetProcessesByName(processName);
        try {
            foreach (Process process in processes) {
                // 4096 is PROCESS_QUERY_LIMITED_INFORMATION. Error 87 usually means the process
                // exited after it was listed, so it is skipped, and any other error is thrown.
                IntPtr handle = OpenProcess(4096u, false, process.Id);
                if (handle == IntPtr.Zero) {
                    Win32Exception exception = NativeError();
                    if (exception.NativeErrorCode != 87) throw exception;
                    continue;
                }
                try {
                    string image = ShellImagePath(handle);
                    foreach (string root in roots)
                        if (root != null && image.StartsWith(Full(root) + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase)) return false;
                } finally { CloseHandle(handle); }
            }
            return true;
        } finally {
            // All Process objects are released, including after an early return or an exception.
            foreach (Process process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Idle means there are no host processes, shells are excluded, and none of the host marker
    /// files remain. A null work directory relies only on the process checks.
    /// </summary>
    private static bool LegacyServiceArtifactsIdle(
        string legacyWorkDir, string processName, IInstallationIdleProbe probe) {
        if (!probe.HostCandidatesAbsent(processName)
            || !InstallationShellCandidatesExcluded(probe)) return false;
        if (legacyWorkDir == null) return true;
        foreach (string file in new[] { "host.lock", "host.pid",
            "host.owner.pid", "host.protect", "Melvania.running",
            "arknet.running", "host.command" })
            if (probe.MarkerExists(legacyWorkDir, file)) return false;
        return true;
    }

    internal static bool LegacyArtifactsIdle(
        string legacyWorkDir, IInstallationIdleProbe probe) {
        return LegacyServiceArtifactsIdle(legacyWorkDir, LegacyServiceName, probe);
    }

    internal static void RemoveLegacyWorkspace(
        string workDir, string legacyWorkDir,
        IInstallationIdleProbe probe,
        ArkUninstallProductData.Removal removal = null) {
        // A legacy cache.db without the migrated marker in the current workspace means the data
        // has not been migrated yet, so it is kept.
        if (probe.MarkerExists(legacyWorkDir, "cache.db")
            && !probe.MarkerExists(workDir, ".work-directory-migrated")) return;
        if (removal == null) removal = new ArkUninstallProductData.Removal(0, 1000);
        removal.DeleteTree(legacyWorkDir);
        removal.DeleteEmptyDirectory(Path.GetDirectoryName(legacyWorkDir));
    }

    /// <summary>
    /// Each attempt gets its own Removal. A failure is logged with the target name and is not
    /// thrown, so the later targets still run.
    /// </summary>
    private static void TryRemoveLegacyArtifact(string target, Action<ArkUninstallProductData.Removal> remove) {
        try { remove(new ArkUninstallProductData.Removal(0, 1000)); return; }
        catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:" + target); }
    }

    internal static void RemoveLegacyProgramFiles(
        string legacyCodeDir, string legacyBootstrapDir) {
        RemoveRetiredProgramFiles(legacyCodeDir, LegacyServiceExe, legacyBootstrapDir);
    }

    internal static void RemoveRetiredFlatProgramFiles(
        string flatCodeDir, string flatBootstrapDir) {
        RemoveRetiredProgramFiles(flatCodeDir, LegacySharedServiceExe, flatBootstrapDir);
    }

    /// <summary>
    /// Code, staging and bootstrap folders are removed in three separate attempts. Only names made
    /// of exactly 32 hex digits, with an optional ".bootstrap-" prefix in the bootstrap folder, are
    /// deleted, so other folders stay.
    /// </summary>
    private static void RemoveRetiredProgramFiles(
        string codeDir, string serviceExe, string bootstrapDir) {
        if (codeDir != null) TryRemoveLegacyArtifact("service",
            removal => {
                string state = Path.Combine(codeDir, "state");
                // A pending conflict recovery keeps the code folder and its state, because the
                // recovery still needs them.
                if (new NativeInstallationIdleProbe().MarkerExists(state,
                        "conflict-recovery.json")) return;
                DeleteTunCodeFiles(codeDir, serviceExe, removal.DeleteFile);
                foreach (string file in new[] { "arknet.log", "arknet-callback.log",
                        "blocklist.json", "bypass.json", "nodelist.json", "cache.db" })
                    removal.DeleteFile(Path.Combine(state, file));
                // The state and code folders are deleted only when empty, so files not listed here
                // keep them.
                removal.DeleteEmptyDirectory(state);
                removal.DeleteEmptyDirectory(codeDir);
            });
        if (codeDir != null) TryRemoveLegacyArtifact("staging",
            removal => {
                string parent = codeDir + "-Staging";
                removal.DeleteFile(Path.Combine(parent, "deployment.pending"));
                removal.DeleteMatchingDirectories(parent, new Regex(@"\A[0-9a-fA-F]{32}\z"));
            });
        if (bootstrapDir != null) TryRemoveLegacyArtifact("bootstrap",
            removal => removal.DeleteMatchingDirectories(bootstrapDir,
                new Regex(@"\A(?:\.bootstrap-)?[0-9a-fA-F]{32}\z")));
    }

    /// <summary>
    /// Runs an install that replaces a legacy service. Prepare and install run first. If either
    /// fails, Restore runs and the first exception is rethrown with its stack intact. If Restore
    /// also fails, both exceptions are wrapped in TUN_LEGACY_SERVICE_ROLLBACK_FAILED. Retire runs
    /// only after a successful install, and an exception from Retire is not rolled back.
    /// </summary>
    internal static T InstallReplacingLegacy<T>(
        ILegacyServiceReplacement legacy, Func<T> install) {
        if (legacy == null) return install();
        T result;
        try { legacy.Prepare(); result = install(); }
        catch (Exception primaryException) {
            try { legacy.Restore(); }
            catch (Exception rollbackException) {
                throw new IOException("TUN_LEGACY_SERVICE_ROLLBACK_FAILED",
                    new AggregateException(
                        primaryException, rollbackException));
            }
            throw;
        }
        legacy.Retire();
        return result;
    }

    /// <summary>
    /// Reports where the current service is registered: Missing, Nested under CodeDir, or Flat
    /// under the relocation source. startType stays 0 when the service is missing.
    /// </summary>
    private static SpeedRegistration ReadSpeedRegistration(out uint startType) {
        startType = 0;
        if (!ServiceInstalled(ServiceName)) return SpeedRegistration.Missing;
        try {
            startType = AssertServiceRegistration(ArkTunNativePaths.CodeDir, ServiceName, ServiceExe);
            return SpeedRegistration.Nested;
        } catch (IOException exception) {
            // The fallback to the relocation source applies only to an untrusted-path error, only
            // when a relocation source exists, and only with a previous branded folder or the
            // shared service name. Every other error is rethrown.
            if (ArkTunNativePaths.RelocationSource == null
                || exception.Message != "TUN_UNTRUSTED_SERVICE_PATH"
                || (ArkTunNativePaths.PreviousBrandedCodeDir == null
                    && !string.Equals(ServiceName, LegacySharedServiceName,
                        StringComparison.OrdinalIgnoreCase))) throw;
            startType = AssertServiceRegistration(ArkTunNativePaths.RelocationSource, ServiceName, ServiceExe);
            return SpeedRegistration.Flat;
        }
    }

    internal static bool HasPendingFlatMigration(string codeDir) {
        return FlatMigrationCheckpoint.Read(codeDir) != null;
    }

    /// <summary>
    /// Sorts a flat migration recovery by where the service points. For example, if both locations
    /// match or neither does, the result is Uncertain. The flat location alone gives Restore. The
    /// nested location gives Commit when sealed, Restore when unsealed but stopped, and Uncertain
    /// when unsealed and running.
    /// </summary>
    internal static FlatMigrationRecovery ClassifyFlatMigration(
        bool atFlat, bool atNested, bool nestedSealed, bool serviceStopped) {
        if (atFlat == atNested) return FlatMigrationRecovery.Uncertain;
        if (atFlat) return FlatMigrationRecovery.Restore;
        if (nestedSealed) return FlatMigrationRecovery.Commit;
        if (!serviceStopped) return FlatMigrationRecovery.Uncertain;
        return FlatMigrationRecovery.Restore;
    }

    /// <summary>
    /// Flat recovery requires a lease and a relocation source. It is refused if the legacy service
    /// is still installed and no previous branded folder exists.
    /// </summary>
    private static void AssertFlatMigrationExclusive() {
        if (deploymentLeaseDepth <= 0 || ArkTunNativePaths.RelocationSource == null
            || (ArkTunNativePaths.PreviousBrandedCodeDir == null && ServiceInstalled(LegacyServiceName)))
            throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
        AssertLegacyCannotStart();
    }

    /// <summary>
    /// The observed start type must be either disabled (4) or the type saved in the checkpoint.
    /// </summary>
    private static void AssertFlatMigrationStartup(
        uint observed, FlatMigrationCheckpoint checkpoint) {
        if (observed != 4u
            && observed != checkpoint.StartType)
            throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
    }

    /// <summary>
    /// With a previous branded folder, the controlled deployment rules apply. Otherwise the
    /// deployment must be a stopped legacy deployment that reports protocol 45, with "protocol" as
    /// its only mismatch reason.
    /// </summary>
    private static bool FlatDeploymentEligible(
        Dictionary<string, object> result, int targetProtocol) {
        string[] reasons = ResultValue(result, "mismatchReasons") as string[];
        if (ArkTunNativePaths.PreviousBrandedCodeDir != null)
            return ControlledDeploymentEligible(result, targetProtocol);
        return StoppedLegacyDeploymentEligible(result, targetProtocol)
            && Equals(ResultValue(result, "actualProtocol"), 45)
            && reasons.Length == 1 && reasons[0] == "protocol";
    }
}
