/*
 * Recovers or finishes an interrupted move of the native service between a nested and a flat
 * registration, wraps flat installs in a prepare, commit and restore relocation, and retires
 * storage left under a previous branded code root. Recovery reads a checkpoint, classifies the
 * live registration, and either commits through CompleteFlatMigration or rolls back through
 * RestoreFlatMigration, keeping both errors when the rollback also fails. Retired-file handling is
 * receipt-driven: RecordRetiredBrandedFiles saves hashes of old files under the code directory,
 * and CleanVerifiedBrandedDirectories later passes each recorded hash along with its file and then
 * removes directories left empty. Speed-cache helpers pin directories, check ACLs and consult
 * Restart Manager and the System event log before treating old images or caches as idle or owned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment
{
    /// <summary>
    /// Rolls the service back to RelocationSource. The old manifest must still name the original
    /// user. A nested registration is first set to start type 4 (disabled in the Windows service
    /// start types) and stopped, which is allowed only if it is already closed or mayStopNew
    /// permits it. The workspace ACL is then returned to the original user and the registration is
    /// pointed back at the source. After the source verifies, the original start type and running
    /// state are restored and the checkpoint is cleared.
    /// </summary>
    private static void RestoreFlatMigration(string workDir, string codeDir,
        FlatMigrationCheckpoint checkpoint, bool mayStopNew)
    {
        // Exclusivity is checked before any service, ACL or registration state changes.
        AssertFlatMigrationExclusive();
        string source = ArkTunNativePaths.RelocationSource;
        // If the source manifest no longer names the pre-migration user, a rollback would reopen a
        // different deployment, so recovery stops unconfirmed.
        if (ArkTunNativeSecurity.ReadTrustedManifestUserSid(source, workDir)
                != checkpoint.OriginalUserSid)
            throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
        uint start;
        SpeedRegistration registration = ReadSpeedRegistration(out start);
        // The observed start type is checked against the checkpoint before anything is
        // reconfigured.
        AssertFlatMigrationStartup(start, checkpoint);
        // Sampled once, before any stop below, so later branches know whether the service was
        // already closed on entry.
        bool startupClosed = ServiceIsStoppedOrAbsent(ServiceName);

        if (registration == SpeedRegistration.Nested)
        {
            // A running nested service is stopped only with permission; the commit path grants it
            // only when it started the service itself.
            if (!startupClosed && !mayStopNew)
                throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
            // The start type is changed to 4 before stopping so the service stays down while its
            // registration is rewritten; the current start is passed as the prior value.
            if (start != 4u)
                ConfigureService(ServiceName, 4u, null, codeDir, start, null, null);
            if (!startupClosed)
                StopService(ServiceName);
            // The local start now mirrors the configured value, so the next block treats the
            // service as closed.
            start = 4u;
        }
        else if (registration != SpeedRegistration.Flat)
            throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");

        // Entered for every nested registration, or for a flat one already stopped with start 4; a
        // flat service that is running or startable skips the ACL and repoint steps and is only
        // verified.
        if ((registration == SpeedRegistration.Nested ||
             (startupClosed && start == 4u)))
        {
            // The workspace must be idle before its ACL is handed back.
            AssertMigrationWorkspaceIdle(workDir, true);
            // The ACL changes only when the migration switched users.
            if (checkpoint.OriginalUserSid != checkpoint.TargetUserSid)
                ArkTunNativeSecurity.SetRuntimeAcl(workDir, checkpoint.OriginalUserSid);
            // Only the nested registration is repointed at the source root here.
            if (registration == SpeedRegistration.Nested)
                ConfigureService(ServiceName, 4u, null, codeDir,
                    start, source, null);
            start = 4u;
        }
        // The restored source must pass full verification for the checkpoint's protocol with an
        // empty expectation map before the service is reopened.
        if (!FlatDeploymentEligible(ArkTunNativeSecurity.Verify(source, workDir,
                checkpoint.OriginalUserSid, checkpoint.TargetProtocol, new Dictionary<string, string>()),
                checkpoint.TargetProtocol))
            throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
        // For a nested case start is 4 here, so the original start type replaces it unless that
        // was 4 as well.
        if (start != checkpoint.StartType)
            ConfigureService(ServiceName, checkpoint.StartType, null, source, start, null, null);
        // Only a service that was running when the checkpoint was written is restarted.
        if (checkpoint.WasRunning)
            StartRegisteredService(ServiceName);
        // Clearing the checkpoint comes last, so any earlier failure leaves it for another
        // recovery attempt.
        ArkTunNativeSecurity.ClearFlatMigration(codeDir);
    }
    /// <summary>
    /// Finishes the forward move. It confirms the registration names codeDir and restores the
    /// checkpointed start type. When the checkpoint asks for a start and the type is not 4, it
    /// starts the service, calling beforeStart first. It then records retired branded files and
    /// clears the checkpoint. With retainForHealth it returns right after the start step and keeps
    /// the checkpoint.
    /// </summary>
    private static void CompleteFlatMigration(string codeDir,
        FlatMigrationCheckpoint checkpoint, Action beforeStart,
        bool retainForHealth = false)
    {
        AssertFlatMigrationExclusive();
        // Returns the registered start type after confirming the registration names codeDir and
        // the service executable.
        uint start = AssertServiceRegistration(codeDir, ServiceName, ServiceExe);
        AssertFlatMigrationStartup(start, checkpoint);
        if (start != checkpoint.StartType)
            ConfigureService(ServiceName, checkpoint.StartType, null, codeDir, start, null, null);
        if (checkpoint.StartNew && checkpoint.StartType != 4u)
        {
            // Runs before the start, so a caller learns that a start was attempted even when
            // StartVerifiedService throws.
            if (beforeStart != null)
                beforeStart();
            StartVerifiedService();
        }
        // Leaves the checkpoint in place so a later health step can still commit or roll back.
        if (retainForHealth)
            return;
        // The retirement receipt is written before the checkpoint is cleared; if writing it
        // throws, the checkpoint remains.
        if (ArkTunNativePaths.PreviousBrandedCodeDir != null)
            RecordRetiredBrandedFiles(codeDir);
        // By now the service runs from the new root, so a failed checkpoint clear is reported and
        // left for a later run instead of being thrown.
        try
        {
            ArkTunNativeSecurity.ClearFlatMigration(codeDir);
        }
        catch (Exception)
        {
            Console.Error.WriteLine("TUN_FLAT_MIGRATION_RETIREMENT_DEFERRED");
        }
    }
    /// <summary>
    /// Resumes a flat migration found on disk. It returns quietly when there is no checkpoint or a
    /// branded repair is pending. It refuses when the checkpoint needs a newer protocol than the
    /// caller offers or a legacy migration checkpoint exists in either root. Otherwise
    /// ClassifyFlatMigration chooses commit or restore from the registration shape, whether the
    /// nested target verifies and whether the service is closed.
    /// </summary>
    internal static void RecoverInterruptedFlatMigration(string workDir,
        string codeDir, string userSid, int protocol)
    {
        FlatMigrationCheckpoint checkpoint = FlatMigrationCheckpoint.Read(codeDir);
        // A pending branded repair takes precedence, so recovery defers to it.
        if (checkpoint == null || BrandedRepair.Read(codeDir) != null)
            return;
        AssertFlatMigrationExclusive();
        ValidateSid(userSid);
        // Example: a checkpoint with TargetProtocol 53 read by a caller offering protocol 52 is
        // refused rather than interpreted.
        if (checkpoint.TargetProtocol > protocol ||
            LegacyMigrationCheckpoint.Read(codeDir) != null ||
            LegacyMigrationCheckpoint.Read(ArkTunNativePaths.RelocationSource) != null)
            throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
        uint start;
        SpeedRegistration registration = ReadSpeedRegistration(out start);
        AssertFlatMigrationStartup(start, checkpoint);
        // Only a nested registration can prove the target current; flat or unknown registrations
        // classify with false.
        bool targetCurrent = false;
        if (registration == SpeedRegistration.Nested)
        {
            // One empty map is passed to both checks, so readiness and full verification use the
            // same expectations.
            Dictionary<string, string> expected =
                new Dictionary<string, string>();
            // Both readiness and full verification of codeDir for the target user and protocol
            // must pass; && skips full verification when readiness fails.
            targetCurrent = VerifiedForReuse(
                    ArkTunNativeSecurity.VerifyReadiness(codeDir, workDir,
                    checkpoint.TargetUserSid, checkpoint.TargetProtocol,
                    expected, false), checkpoint.TargetProtocol) &&
                VerifiedForReuse(
                    ArkTunNativeSecurity.Verify(codeDir, workDir,
                    checkpoint.TargetUserSid, checkpoint.TargetProtocol,
                    expected), checkpoint.TargetProtocol);
        }
        // Sampled once and used both by the classifier and, on failure, in the rollback's stop
        // permission.
        bool startupClosed = ServiceIsStoppedOrAbsent(ServiceName);
        switch (ClassifyFlatMigration(
                registration == SpeedRegistration.Flat,
                registration == SpeedRegistration.Nested,
                targetCurrent, startupClosed))
        {
        case FlatMigrationRecovery.Commit:
            // Set by the beforeStart callback, so it is true only if the commit got as far as
            // starting the service.
            bool attemptedStart = false;
            try
            {
                CompleteFlatMigration(codeDir, checkpoint,
                    delegate { attemptedStart = true; });
            }
            catch (Exception first)
            {
                try
                {
                    // Rollback may stop the new service only if it was closed on entry and this
                    // attempt started it; a service that was already running is left alone.
                    RestoreFlatMigration(workDir, codeDir, checkpoint,
                        startupClosed && attemptedStart);
                }
                catch (Exception second)
                {
                    // Both the commit error and the rollback error are kept, so neither is lost.
                    throw new IOException("TUN_FLAT_MIGRATION_ROLLBACK_FAILED",
                        new AggregateException(first, second));
                }
                // After a successful rollback the original commit error is rethrown with its
                // stack.
                throw;
            }
            break;
        case FlatMigrationRecovery.Restore:
            RestoreFlatMigration(workDir, codeDir, checkpoint, false);
            break;
        // Any other classification is reported as unconfirmed without changing service state.
        default:
            throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
        }
    }

    /// <summary>
    /// Runs install between relocation.Prepare and relocation.Commit. Any failure in Prepare,
    /// install or Commit triggers Restore, including a failure of Prepare itself. A failing Restore
    /// raises TUN_FLAT_MIGRATION_ROLLBACK_FAILED carrying both exceptions; otherwise the first
    /// error is rethrown.
    /// </summary>
    internal static T InstallRelocatingFlat<T>(IFlatServiceRelocation relocation,
        Func<T> install)
    {
        try
        {
            relocation.Prepare();
            T result = install();
            relocation.Commit();
            return result;
        }
        catch (Exception first)
        {
            try
            {
                relocation.Restore();
            }
            catch (Exception second)
            {
                throw new IOException("TUN_FLAT_MIGRATION_ROLLBACK_FAILED",
                    new AggregateException(first, second));
            }
            throw;
        }
    }
    /// <summary>
    /// State file names under the old root's state folder; the same list drives copying and the
    /// retirement receipt.
    /// </summary>
    private static string[] BrandedStateFiles()
    {
        return new string[] { "blocklist.json", "bypass.json", "nodelist.json",
            "cache.db", "Melvania-callback.log", "arknet-callback.log",
            "arknet.log", "host.crash.Melvanialog", "host.crash.arklog" };
    }
    // A malformed or hostile old root is never adoptable state; only a valid
    // manifest of this exact user can open the migration checkpoint.
    private static bool HasRetiredManifestForUser(string work, string sid)
    {
        string old = ArkTunNativePaths.PreviousBrandedCodeDir;
        if (old == null || !File.Exists(Path.Combine(old, "trusted-files.json")))
            return false;
        // Read or permission failures mean not adoptable rather than an error.
        try
        {
            // A pending flat, legacy or deployment checkpoint, or a conflict-recovery marker,
            // disqualifies the old root before its manifest user is compared with sid.
            return !HasPendingFlatMigration(old) &&
                   LegacyMigrationCheckpoint.Read(old) == null &&
                   !ArkTunNativeSecurity.DeploymentPending(old) &&
                   !new NativeInstallationIdleProbe().MarkerExists(
                       Path.Combine(old, "state"), "conflict-recovery.json") &&
                   ArkTunNativeSecurity.ReadTrustedManifestUserSid(old, work) == sid;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
    // Copy only absent files; users may already have generated replacements in
    // the official root.
    private static void CopyBrandedStateFiles(string old, string destination)
    {
        foreach (string name in BrandedStateFiles())
        {
            string sourcePath = Path.Combine(old, "state", name);
            string destinationPath = Path.Combine(destination, name);
            if (File.Exists(sourcePath) && !File.Exists(destinationPath))
            {
                // A source that is a reparse point is rejected before it is read.
                ArkTunNativeSecurity.AssertNoReparse(sourcePath);
                // A random temporary name beside the destination keeps the final move inside one
                // directory.
                string temporary =
                    destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // With overwrite false, a colliding temporary name fails instead of replacing
                    // a file.
                    File.Copy(sourcePath, temporary, false);
                    // Comparing the hashes of source and copy catches a source that changed during
                    // the copy.
                    if (ArkTunNativeSecurity.Hash(sourcePath) !=
                        ArkTunNativeSecurity.Hash(temporary))
                        throw new IOException("TUN_STATE_COPY_CHANGED");
                    // File.Move throws if the destination appeared in the meantime, so a user's
                    // file is never replaced.
                    File.Move(temporary, destinationPath);
                }
                finally
                {
                    // Removes the temporary copy after any failure; after a successful move it no
                    // longer exists.
                    if (File.Exists(temporary))
                        File.Delete(temporary);
                }
            }
        }
    }
    /// <summary>
    /// Receipt keys: the Allowed code files, the manifest, and each state file as a path relative
    /// to the old root, such as state\cache.db.
    /// </summary>
    private static string[] RetiredFileNames()
    {
        List<string> names = new List<string>(Allowed);
        names.Add("trusted-files.json");
        foreach (string name in BrandedStateFiles())
            names.Add(Path.Combine("state", name));
        return names.ToArray();
    }
    /// <summary>
    /// Writes a missing retirement receipt when the old root holds an eligible manifest for this
    /// user; I/O, access and Win32 failures are reported and deferred rather than thrown.
    /// </summary>
    private static void TryRecoverRetiredReceipt(string codeDir, string work,
        string sid)
    {
        if (ArkTunNativePaths.PreviousBrandedCodeDir == null)
            return;
        try
        {
            if (ArkTunNativeSecurity.ReadBrandedCleanup(codeDir) == null &&
                HasRetiredManifestForUser(work, sid))
                RecordRetiredBrandedFiles(codeDir);
        }
        catch (IOException) { Console.Error.WriteLine("TUN_RETIRED_STORAGE_DEFERRED"); }
        catch (UnauthorizedAccessException) { Console.Error.WriteLine("TUN_RETIRED_STORAGE_DEFERRED"); }
        catch (System.ComponentModel.Win32Exception) { Console.Error.WriteLine("TUN_RETIRED_STORAGE_DEFERRED"); }
    }
    /// <summary>
    /// Builds the retirement receipt. After the old manifest is asserted trusted for the current
    /// work directory, it hashes each retired file present in the old root. Top-level files are
    /// keyed by name. State files are keyed by VerifyRetiredCopyPrefix plus their relative path,
    /// and only once a copy exists under codeDir.
    /// </summary>
    private static void RecordRetiredBrandedFiles(string codeDir)
    {
        var old = ArkTunNativePaths.PreviousBrandedCodeDir;
        ArkTunNativeSecurity.AssertTrustedManifest(old,
            ArkTunNativePaths.WorkDir);
        var hashes = new Dictionary<string, string>();
        foreach (string name in RetiredFileNames())
        {
            string path = Path.Combine(old, name);
            if (File.Exists(path))
            {
                // state\cache.db has the directory name state, so nested is true;
                // trusted-files.json has an empty directory name.
                bool nested = Path.GetDirectoryName(name).Length != 0;
                // A state copy is ready only after the official code snapshot
                // exists; retire here rather than wedging official startup.
                if (!nested || File.Exists(Path.Combine(codeDir, name)))
                    hashes.Add(nested ? VerifyRetiredCopyPrefix + name : name,
                        ArkTunNativeSecurity.Hash(path));
            }
        }
        // Saved as a JSON object mapping key to hash, which CleanVerifiedBrandedDirectories
        // deserializes later.
        ArkTunNativeSecurity.SaveBrandedCleanup(codeDir, new JavaScriptSerializer().Serialize(hashes));
    }
    /// <summary>
    /// Returns false for a missing or non-empty directory; otherwise asserts it is a retired
    /// directory and returns the removal helper's inspect-or-delete result for the given clean
    /// flag.
    /// </summary>
    private static bool EmptyRetiredDirectory(string path, bool clean,
        ArkUninstallProductData.Removal removal)
    {
        if (!Directory.Exists(path))
            return false;
        ArkTunNativeSecurity.AssertRetiredDirectory(path);
        if (Directory.GetFileSystemEntries(path).Length != 0)
            return false;
        return removal.InspectOrDeleteEmptyDirectory(path, clean);
    }
    // Only clean snapshots inside a bootstrap this native service owns; a
    // foreign one is only inspected or removed once it is empty.
    private static bool CleanRetiredBootstrap(string oldRoot, bool clean,
        Dictionary<string, string> hashes, ArkUninstallProductData.Removal removal)
    {
        string bootstrap = Path.Combine(oldRoot, "TunBootstrap");
        if (!Directory.Exists(bootstrap))
            return false;
        ArkTunNativeSecurity.AssertRetiredDirectory(oldRoot);
        // A bootstrap that is a reparse point is left untouched.
        if ((File.GetAttributes(bootstrap) & FileAttributes.ReparsePoint) != 0)
            return false;
        bool owned = true;
        // Only the untrusted-permissions failure tagged ArkAclFailure marks the bootstrap as
        // foreign; any other ACL error propagates.
        try { ArkTunNativeSecurity.AssertAcl(bootstrap, false, null); }
        catch (IOException exception)
        {
            if (exception.Message != "TUN_UNTRUSTED_PERMISSIONS" ||
                !exception.Data.Contains("ArkAclFailure"))
                throw;
            owned = false;
        }
        // Snapshots are cleaned only in an owned bootstrap with a receipt; the empty-directory
        // step below runs in every case.
        bool changed = owned && hashes != null &&
            CleanRetiredSnapshots(bootstrap, true, clean, hashes, removal);
        return removal.InspectOrDeleteEmptyDirectory(bootstrap, clean) || changed;
    }
    /// <summary>
    /// Walks GUID-named snapshot folders under root and offers each known file, with its expected
    /// hash, to RetiredFileAvailable, then tries to remove the folder if it is empty. Inside a
    /// bootstrap the names may carry a .bootstrap- prefix. Returns whether anything was found or
    /// changed. When registeredExe is given, a snapshot whose executable fails its hash check is
    /// skipped.
    /// </summary>
    private static bool CleanRetiredSnapshots(string root, bool bootstrap,
        bool clean, Dictionary<string, string> hashes,
        ArkUninstallProductData.Removal removal, string registeredExe = null)
    {
        if (!Directory.Exists(root))
            return false;
        ArkTunNativeSecurity.AssertRetiredDirectory(root);
        bool changed = false;
        foreach (string directory in Directory.GetDirectories(root))
        {
            string stagedName = Path.GetFileName(directory);
            // .bootstrap- is 11 characters, so .bootstrap- followed by 32 hex digits leaves the
            // bare GUID for the N-format parse.
            if (bootstrap &&
                stagedName.StartsWith(".bootstrap-", StringComparison.OrdinalIgnoreCase))
                stagedName = stagedName.Substring(11);
            Guid snapshot;
            // Folders whose names are not 32-digit GUIDs are ignored.
            if (!Guid.TryParseExact(stagedName, "N", out snapshot))
                continue;
            ArkTunNativeSecurity.AssertRetiredDirectory(directory);
            string sourceExe = registeredExe ?? ServiceExe;
            // Indexing hashes requires registeredExe to be a key, which CleanUninstallSnapshots
            // checks first; this probe passes clean as false, so it only inspects.
            if (registeredExe != null &&
                !RetiredFileAvailable(Path.Combine(directory, sourceExe), null,
                hashes[sourceExe], false))
                continue;
            foreach (string name in new string[] { sourceExe,
                "tun_elevated_host.ps1", CoreLibrary,
                LegacyCoreLibrary, "wintun.dll" })
            {
                // A bootstrap copied only the current host.
                if (bootstrap && name != sourceExe)
                    continue;
                string path = Path.Combine(directory, name);
                string expected;
                // Files without an expected hash are never offered.
                if (hashes.TryGetValue(name, out expected) &&
                    RetiredFileAvailable(path, null, expected, clean))
                    changed = true;
            }
            if (EmptyRetiredDirectory(directory, clean, removal))
                changed = true;
        }
        return changed;
    }
    /// <summary>
    /// Cleans the code root's staging folder and the bootstrap folder at uninstall. Hashes of the
    /// live code files serve as the expected values, so only snapshot files identical to the
    /// current deployment are offered for removal.
    /// </summary>
    private static void CleanUninstallSnapshots(string code, string executable,
        string bootstrap, ArkUninstallProductData.Removal removal)
    {
        if (code == null || bootstrap == null)
            return;
        // For example, a code root C:\X gives the staging folder C:\X-Staging.
        string staging = code + "-Staging";
        if (!Directory.Exists(staging) && !Directory.Exists(bootstrap))
            return;
        Dictionary<string, string> hashes = new Dictionary<string, string>();
        foreach (string name in new string[] { executable,
            "tun_elevated_host.ps1", CoreLibrary,
            LegacyCoreLibrary, "wintun.dll" })
        {
            string path = Path.Combine(code, name);
            if (File.Exists(path))
                hashes.Add(name, ArkTunNativeSecurity.Hash(path));
        }
        foreach (string root in new string[] { staging, bootstrap })
        {
            // Snapshots are walked only when the live executable exists, because the walk indexes
            // its hash; empty roots are still removed either way.
            if (hashes.ContainsKey(executable))
                TryRetiredItem(delegate {
                    return CleanRetiredSnapshots(root, root == bootstrap, true,
                        hashes, removal, executable);
                });
            TryRetiredItem(delegate {
                return EmptyRetiredDirectory(root, true, removal);
            });
        }
    }
    // Pin the source directory before resolving its final leaf, so a junction
    // cannot substitute another file for the hashed one.
    private static bool RetiredFileAvailable(string path, string target,
        string hash, bool clean)
    {
        // Any I/O, access or Win32 failure, including a failed pin, reports the file as
        // unavailable.
        return TryRetiredItem(delegate {
            string diagnostic;
            // When target is set, its directory is pinned as well, so both ends stay fixed while
            // VisitSpeedFile compares them; a null using resource is allowed in C#.
            using (ArkTunNativeSecurity.PinSpeedDirectory(Path.GetDirectoryName(path),
                       out diagnostic))
            using (target == null ? null : ArkTunNativeSecurity.PinSpeedDirectory(
                       Path.GetDirectoryName(target), out diagnostic))
                return ArkTunNativeSecurity.VisitSpeedFile(path, target, false,
                    hash, clean, true) != null;
        });
    }
    /// <summary>
    /// Turns I/O, access and Win32 failures into false so one stuck item does not halt the rest;
    /// other exceptions still propagate.
    /// </summary>
    private static bool TryRetiredItem(Func<bool> inspectOrClean)
    {
        try { return inspectOrClean(); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
    /// <summary>
    /// Inspects, cleans or, with migrateSpeed, migrates storage of the previous branded root while
    /// holding the deployment lock. It refuses while a repair, migration or deployment is pending
    /// in either root, or while the official deployment fails verification. It then visits speed
    /// storage and, unless migrating, the verified branded directories, returning whether anything
    /// was found or changed.
    /// </summary>
    internal static bool RetiredBrandedStorage(string sid, bool clean,
        Dictionary<string, string> expected, bool migrateSpeed = false)
    {
        string old = ArkTunNativePaths.PreviousBrandedCodeDir;
        if (old == null)
            return false;
        ValidateExpected(expected, 52);
        // A null lock means it could not be obtained within the 15000 timeout value.
        using (IDisposable deploymentLock = AcquireDeploymentLock(
            15000, true))
        {
            if (deploymentLock == null)
                throw new IOException("TUN_DEPLOYMENT_BUSY");
            string code = ArkTunNativePaths.CodeDir;
            string work = ArkTunNativePaths.WorkDir;
            if (BrandedRepair.Read(code) != null || HasPendingFlatMigration(code) ||
                LegacyMigrationCheckpoint.Read(code) != null ||
                HasPendingFlatMigration(old) ||
                LegacyMigrationCheckpoint.Read(old) != null ||
                ArkTunNativeSecurity.DeploymentPending(old) ||
                ArkTunNativeSecurity.DeploymentPending(code))
            {
                throw new IOException("TUN_RETIRED_STORAGE_BUSY");
            }
            // The official deployment is verified before any old branded
            // storage is touched.
            if (!VerifiedForReuse(ArkTunNativeSecurity.Verify(code, work, sid, 52,
                    expected), 52))
                throw new IOException("TUN_RETIRED_STORAGE_UNVERIFIED");

            bool changed = false;
            try
            {
                // Migration treats an unproved legacy speed capture as a retry
                // boundary; terminal cleanup still returns diagnostic-only state.
                changed = VisitRetiredSpeed(code, sid, migrateSpeed ? SpeedVisit.Migrate :
                    clean ? SpeedVisit.Clean : SpeedVisit.Inspect);
            }
            catch (Exception exception)
            {
                // Outside migration a speed-storage failure is only reported, and the directory
                // pass still runs.
                Console.Error.WriteLine("TUN_SPEED_STORAGE_DEFERRED:" +
                    exception.GetType().Name);
                if (migrateSpeed)
                    throw;
            }
            // Migration stops after speed storage and leaves branded directories for a later
            // inspect or clean.
            if (migrateSpeed)
                return changed;
            bool directories = TryRetiredItem(delegate {
                return CleanVerifiedBrandedDirectories(old,
                    ArkTunNativePaths.PreviousBrandedWorkRoot, code, clean);
            });
            // The non-short-circuit | keeps both results.
            return directories | changed;
        }
    }
    /// <summary>
    /// Works in order: bootstrap and staging snapshots, then receipt-listed files in the old root,
    /// then the empty state, old, staging and old work directories, then the old root's parent. The
    /// receipt is cleared only when a clean run leaves old, its staging folder and the bootstrap
    /// all gone. Without a receipt only the bootstrap's empty-directory step and the empty
    /// directories are handled.
    /// </summary>
    private static bool CleanVerifiedBrandedDirectories(string old,
        string oldWork, string code, bool clean)
    {
        // oldRoot is the parent of old; the bootstrap sits beside old in it.
        string oldRoot = Path.GetDirectoryName(old);
        string receipt = ArkTunNativeSecurity.ReadBrandedCleanup(code);
        bool changed = false;
        ArkUninstallProductData.Removal removal =
            new ArkUninstallProductData.Removal(200, 10000);
        string oldBootstrap = Path.Combine(oldRoot, "TunBootstrap");
        Dictionary<string, string> receiptHashes = receipt == null
            ? null
            : new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                receipt);
        if (TryRetiredItem(delegate {
            return CleanRetiredBootstrap(oldRoot, clean,
                receiptHashes, removal);
        }))
            changed = true;
        // Staging snapshots need a receipt because their expected hashes come from it.
        if (receipt != null && TryRetiredItem(delegate {
            return CleanRetiredSnapshots(old + "-Staging", false, clean,
                receiptHashes, removal);
        }))
            changed = true;

        // If AssertRetiredDirectory throws, the wrapper returns false and every file in the old
        // root is skipped.
        if (receipt != null && Directory.Exists(old) &&
            TryRetiredItem(delegate {
                ArkTunNativeSecurity.AssertRetiredDirectory(old);
                return true;
            }))
        {
            foreach (string name in RetiredFileNames())
            {
                // A nested state file gets its migrated copy as target, so the old file is
                // compared with it; top-level files have no target.
                string target = Path.GetDirectoryName(name).Length == 0
                    ? null : Path.Combine(code, name);
                string hash;
                // Tries the plain key first, then for state files the prefixed key
                // RecordRetiredBrandedFiles writes; names found under neither are skipped.
                if (!receiptHashes.TryGetValue(name, out hash) &&
                    (target == null || !receiptHashes.TryGetValue(
                        VerifyRetiredCopyPrefix + name, out hash)))
                    continue;
                string source = Path.Combine(old, name);
                if (File.Exists(source) &&
                    RetiredFileAvailable(source, target, hash, clean))
                    changed = true;
            }
        }

        // Child before parent: state is emptied before old, so old can become empty in the same
        // pass.
        string[] directories = new string[] {
            Path.Combine(old, "state"), old, old + "-Staging", oldWork };
        foreach (string directory in directories)
            if (TryRetiredItem(delegate {
                return EmptyRetiredDirectory(directory, clean, removal);
            }))
                changed = true;
        // The common parent is tried only when this run has a receipt or has already changed
        // something.
        if ((receipt != null || changed) &&
            TryRetiredItem(delegate {
                return EmptyRetiredDirectory(oldRoot, clean, removal);
            }))
            changed = true;
        // The receipt is still needed while any of these folders remain, so it is kept for the
        // next run.
        if (clean && receipt != null && !Directory.Exists(old) &&
            !Directory.Exists(oldBootstrap) &&
            !Directory.Exists(old + "-Staging"))
            ArkTunNativeSecurity.ClearBrandedCleanup(code);
        return changed;
    }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of a fixed UTF-8 string, 64 characters, used as the
    /// innermost folder name in every cache layout.
    /// </summary>
    private static string SpeedCacheScope()
    {
        using (System.Security.Cryptography.SHA256 h =
            System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(
                Encoding.UTF8.GetBytes("windows:086f052f")))
                .Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Layout folder names are tried in this order; the first one that exists decides.
    /// </summary>
    private static string[] SpeedCacheLayouts()
    {
        return new string[] { "Melvania-updates-v1", "melvania-updates-v1",
            "speed-updates-v1", "ark-updates-v1" };
    }
    /// <summary>
    /// Returns true when some layout under update-cache-&lt;sid&gt; contains the scope folder and
    /// the root, broker and source each pass the ACL check for sid; ACL failures propagate, and
    /// false means no layout exists.
    /// </summary>
    private static bool HasOwnedSpeedCache(string root, string sid)
    {
        string broker = Path.Combine(root, "update-cache-" + sid);
        // Any one historical layout proves this historically named user cache
        // only when the complete ancestry is a canonical controlled directory
        // and, after pinning the final broker, no child was redirected.
        foreach (string layout in SpeedCacheLayouts())
        {
            string source = Path.Combine(broker, layout, SpeedCacheScope());
            if (!Directory.Exists(source))
                continue;
            string final;
            // The ACLs are checked while the pin is held, so the path cannot be swapped between
            // pinning and checking.
            using (ArkTunNativeSecurity.PinSpeedDirectory(source, out final))
            {
                ArkTunNativeSecurity.AssertAcl(root, false, sid);
                ArkTunNativeSecurity.AssertAcl(broker, false, sid);
                ArkTunNativeSecurity.AssertAcl(source, false, sid);
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Asks Restart Manager whether any process holds the old executable, core libraries or host
    /// script. Returns true when none of those files exist, false when a session cannot start or a
    /// call fails, and otherwise true only when no process is reported.
    /// </summary>
    private static bool SpeedImagesUnused(string code)
    {
        List<string> images = new List<string>();
        foreach (string name in new string[] { LegacySharedServiceExe,
            LegacyCoreLibrary, CoreLibrary, "tun_elevated_host.ps1" })
        {
            string path = Path.Combine(code, name);
            if (File.Exists(path))
            {
                // A reparse point among the images aborts the check with an exception.
                ArkTunNativeSecurity.AssertNoReparse(path);
                images.Add(path);
            }
        }
        if (images.Count == 0)
            return true;
        uint session;
        // The buffer of 33 characters holds the Restart Manager session key plus its terminator.
        if (RmStartSession(out session, 0, new StringBuilder(33)) != 0)
            return false;
        try
        {
            uint needed;
            // A count of 0 with no buffer makes RmGetList only report through needed how many
            // processes are affected.
            uint count = 0;
            uint reasons;
            return RmRegisterResources(session, (uint)images.Count,
                    images.ToArray(), 0, IntPtr.Zero, 0, IntPtr.Zero) == 0 &&
                RmGetList(session, out needed, ref count, IntPtr.Zero,
                    out reasons) == 0 && needed == 0;
        }
        finally
        {
            // The session is ended on every path, including failed registration.
            RmEndSession(session);
        }
    }
    // IRestartManager identifies a process, not a service instance.  Only the
    // SCM creation record can attribute that image to one exact display name.
    private static bool? HistoricalSpeedOwner(string image)
    {
        // Reads Service Control Manager records with ID 7045 from the System log, newest first,
        // taking property 0 as the display name and property 1 as the image path. Returns null
        // when records run out, a record has no time or predates the image, or the match has an
        // empty or shared legacy display name. Otherwise the ownership test on the display name
        // decides.
        EventLogQuery query = new EventLogQuery("System", PathType.LogName,
            "*[System[Provider[@Name='Service Control Manager'] and " +
            "EventID=7045]]");
        query.ReverseDirection = true;
        // The later of creation and last write is the cutoff; only records at or after it are
        // considered.
        DateTime observedAfter = File.GetCreationTimeUtc(image);
        DateTime writtenAfter = File.GetLastWriteTimeUtc(image);
        if (writtenAfter > observedAfter)
            observedAfter = writtenAfter;
        using (EventLogReader reader = new EventLogReader(query))
            for (;;)
            {
                using (EventRecord record = reader.ReadEvent())
                {
                    if (record == null)
                        return null;
                    // A destroyed log record cannot reveal whether an even
                    // older record contains the exact creation; incomplete
                    // provenance is UNKNOWN, never a fallback claim.
                    if (record.TimeCreated == null ||
                        record.TimeCreated.Value.ToUniversalTime() < observedAfter)
                        return null;
                    System.Collections.Generic.IList<EventProperty> fields =
                        record.Properties;
                    // Records with fewer than two properties cannot be matched and are skipped.
                    if (fields.Count < 2)
                        continue;
                    string imagePath = fields[1].Value as string;
                    // Image paths are compared after trimming spaces and surrounding quotes,
                    // ignoring case.
                    if (imagePath == null || !string.Equals(
                            imagePath.Trim().Trim('"'), image,
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    string displayName = fields[0].Value as string;
                    if (string.IsNullOrWhiteSpace(displayName) ||
                        string.Equals(displayName, LegacySharedServiceName,
                            StringComparison.OrdinalIgnoreCase))
                        return null;
                    return IsOwnedLegacyServiceDisplayName(displayName);
                }
            }
    }

    /// <summary>
    /// Returns true only when the legacy shared service is not installed, old has no pending
    /// checkpoint or deployment, no host candidates remain, no process uses the old images, there
    /// is no conflict-recovery marker, and work holds none of the listed runtime markers.
    /// </summary>
    private static bool SpeedStorageIdle(string old, string work)
    {
        if (ServiceInstalled(LegacySharedServiceName) ||
            HasPendingFlatMigration(old) ||
            LegacyMigrationCheckpoint.Read(old) != null ||
            ArkTunNativeSecurity.DeploymentPending(old))
            return false;
        NativeInstallationIdleProbe probe =
            new NativeInstallationIdleProbe("retiredSpeedStorage", true);
        if (!probe.HostCandidatesAbsent(LegacySharedServiceName) ||
            !SpeedImagesUnused(old) ||
            probe.MarkerExists(Path.Combine(old, "state"),
                "conflict-recovery.json"))
            return false;
        // Any single lock, pid, running or command marker means a host may still be active.
        foreach (string name in new string[] { "host.lock", "host.pid",
            "host.owner.pid", "host.protect", "Melvania.running",
            "arknet.running", "host.command", "host.core-state.command" })
            if (probe.MarkerExists(work, name))
                return false;
        return true;
    }

    /// <summary>
    /// Pins old and records the user, hashes of its manifest and legacy executable, and the pinned
    /// path as the code directory.
    /// </summary>
    private static SpeedReceipt NewSpeedReceipt(string old, string sid)
    {
        string pinnedPath;
        // The hashes are taken while old is pinned, and the stored path is the one the pin
        // resolved.
        using (ArkTunNativeSecurity.PinSpeedDirectory(old, out pinnedPath))
            return new SpeedReceipt { Sid = sid, Manifest = ArkTunNativeSecurity.Hash(
                    Path.Combine(old, "trusted-files.json")), Image = ArkTunNativeSecurity.Hash(
                    Path.Combine(old, LegacySharedServiceExe)),
                Directories = { { "code", pinnedPath } } };
    }
    /// <summary>
    /// Saves a speed cleanup receipt for the legacy shared root when owned migration is enabled,
    /// old is that root, and the shared service's display name is an owned one; any difference from
    /// the saved receipt overwrites it.
    /// </summary>
    private static void RememberOwnedSpeed(string old)
    {
        if (!ArkTunNativePaths.OwnedSpeedMigrationEnabled ||
            !SameMigrationPath(old, ArkTunNativePaths.LegacySharedCodeDir))
            return;
        string name;
        if (!TryReadServiceDisplayName(LegacySharedServiceName, out name) ||
            !IsOwnedLegacyServiceDisplayName(name))
            return;
        // The receipt's user comes from the old root's manifest, read against the legacy shared
        // work directory.
        string sid = ArkTunNativeSecurity.ReadTrustedManifestUserSid(old,
            ArkTunNativePaths.LegacySharedWorkDir);
        SpeedReceipt receipt = NewSpeedReceipt(old, sid);
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        string existing = ArkTunNativeSecurity.ReadSpeedCleanup(
            ArkTunNativePaths.CodeDir);
        if (existing != null)
        {
            SpeedReceipt recorded = serializer.Deserialize<SpeedReceipt>(existing);
            // An identical receipt is already recorded.
            if (recorded.Sid == sid &&
                recorded.Manifest == receipt.Manifest &&
                recorded.Image == receipt.Image &&
                recorded.Directories["code"] == receipt.Directories["code"])
                return;
        }
        ArkTunNativeSecurity.SaveSpeedCleanup(ArkTunNativePaths.CodeDir,
            serializer.Serialize(receipt));
    }
    /// <summary>
    /// For example, slot shared and sid S-1-5-21-1-2-3-1001 give
    /// retired-cache-shared-086f052f-S-1-5-21-1-2-3-1001.json; the sid is validated because it
    /// becomes part of a file name.
    /// </summary>
    private static string ScopedCacheReceiptName(string slot, string sid)
    {
        ValidateSid(sid);
        return "retired-cache-" + slot + "-086f052f-" + sid + ".json";
    }
    /// <summary>
    /// Clears the speed receipt only when it belongs to sid and, when legacy shared migration is
    /// enabled, the branded, previous and shared cache receipts for sid.
    /// </summary>
    private static void ClearUserSpeedReceipts(string code, string sid)
    {
        string value = ArkTunNativeSecurity.ReadSpeedCleanup(code);
        if (value != null && new JavaScriptSerializer().Deserialize
                <SpeedReceipt>(value)
                .Sid == sid)
            ArkTunNativeSecurity.ClearSpeedCleanup(code);
        if (ArkTunNativePaths.LegacySharedMigrationEnabled)
            foreach (string slot in new string[] { "branded", "previous", "shared" })
                ArkTunNativeSecurity.ClearCacheReceipt(code,
                    ScopedCacheReceiptName(slot, sid));
    }
    // Collection of foreign historically named cache scopes stays native-only
    // and receipt-gated.
    private static bool VisitScopedUpdateCache(string code, string sid,
        string source, string elevated, string slot, SpeedVisit visit)
    {
        if (!Directory.Exists(source))
            // Migration may continue without a cache, but terminal cleanup must
            // never report an absent/unclaimed cache scope as complete.
            return visit == SpeedVisit.Migrate;
        // Each slot and sid pair has its own receipt file.
        string name = ScopedCacheReceiptName(slot, sid);
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        string value = ArkTunNativeSecurity.ReadCacheReceipt(code, name);
        SpeedReceipt receipt = value == null ? null :
            serializer.Deserialize<SpeedReceipt>(value);
        // With no saved receipt, inspect or clean may only remove empty leftovers and never
        // touches the shared slot; migrate claims the cache when HasOwnedSpeedCache proves
        // ownership and otherwise reports success with nothing claimed.
        if (receipt == null)
        {
            if (visit != SpeedVisit.Migrate)
            {
                if (slot == "shared")
                    // Without a trusted receipt this could be cache data of a
                    // concurrently running historical host; leave it retryable.
                    return false;
                // Without a receipt only empty residual directories go.
                ArkTunNativeSecurity.AssertRetiredDirectory(source);
                ArkUninstallProductData.Removal removal =
                    new ArkUninstallProductData.Removal(200, 10000);
                // The inner update-cache-<sid> folder goes first, so the outer source can become
                // empty in the same pass.
                bool program = EmptyRetiredDirectory(Path.Combine(source,
                    "update-cache-" + sid), visit == SpeedVisit.Clean, removal);
                bool user = EmptyRetiredDirectory(source,
                    visit == SpeedVisit.Clean, removal);
                return user || program;
            }
            // Migration claims an owned cache with a cache-only receipt.
            if (!HasOwnedSpeedCache(source, sid))
                return true;
            receipt = new SpeedReceipt { Sid = sid, CacheOnly = true };
        }
        // Only cache-only receipts for this sid are acted on; any other receipt under this name is
        // refused.
        if (!receipt.CacheOnly || receipt.Sid != sid)
            return false;
        SpeedStorage storage = new SpeedStorage(receipt,
            visit, sid, code, null, null, null, elevated, source,
            visit == SpeedVisit.Migrate);
        storage.Run(true);
        // The receipt is saved only after Run returns, so a throw leaves no claim recorded.
        if (visit == SpeedVisit.Migrate)
            ArkTunNativeSecurity.SaveCacheReceipt(code, name,
                serializer.Serialize(receipt));
        // The receipt is dropped only once the owned cache is gone.
        if (visit == SpeedVisit.Clean && !HasOwnedSpeedCache(source, sid))
            ArkTunNativeSecurity.ClearCacheReceipt(code, name);
        // Inspect and clean report whether storage found data; migrate reports success unless
        // storage asked for a retry before fallback.
        return visit != SpeedVisit.Migrate ? storage.Found : !storage.RetryBeforeFallback;
    }
}
