/*
 * Installs the native deployment and supports uninstalling its services. InstallCore validates
 * inputs and takes the deployment lock. It then chooses between reusing a verified deployment,
 * completing a branded or legacy repair, recovering an interrupted migration, or installing a
 * freshly staged, hash-checked snapshot that replaces or relocates any legacy service. Timings and
 * idle diagnostics are written on every exit. The uninstall helpers confirm that a service's
 * registration and display name belong to this deployment before stopping or deleting it, then
 * poll the Service Control Manager until the change takes effect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
public static partial class ArkTunNativeDeployment {
  /// <summary>
  /// Returns a result dictionary. With idleOnly, blocking conditions throw
  /// InstallPreparationDeferredException carrying the idle diagnostic details instead of waiting or
  /// failing. The outer finally deletes the snapshot, disposes the clean scope and then the lock,
  /// and writes timings and diagnostics, even when an earlier step throws.
  /// </summary>
  static Dictionary<string,object> InstallCore(string sourceDir,string workDir,string codeDir,string userSid,int protocol,Dictionary<string,string> expected,bool idleOnly,bool retainLegacyForHealth=false,string protectedBaseline=null,Func<bool> cleanNetworkIdle=null) {
    DeploymentTimings timings=new DeploymentTimings();
    string snapshot=null;IDisposable deploymentLock=null;InstallationIdleDiagnostic idleDiagnostic=null;
    CleanInstallShellScope clean=null;
    try {
      timings.Run("inputValidation",()=>{RequireAdministrator();FixedPaths(workDir,codeDir);ValidateSid(userSid);ValidateExpected(expected,protocol);
      // With retainLegacyForHealth the baseline must be "shared48" or a branded baseline; without
      // it no baseline may be given. For example, retainLegacyForHealth=false with
      // protectedBaseline="shared48" throws.
      if(retainLegacyForHealth?(protectedBaseline!="shared48"&&!IsBrandedBaseline(protectedBaseline)):protectedBaseline!=null)throw new IOException("TUN_PROTECTED_REPAIR_INPUT_INVALID");
      sourceDir=Full(sourceDir);workDir=Full(workDir);codeDir=Full(codeDir);
      // Source and code directories must not be equal or nested. Appending a backslash keeps C:\A
      // and C:\AB from counting as nested, and the comparison ignores case.
      if(string.Equals(sourceDir,codeDir,StringComparison.OrdinalIgnoreCase)||sourceDir.StartsWith(codeDir+"\\",StringComparison.OrdinalIgnoreCase)||codeDir.StartsWith(sourceDir+"\\",StringComparison.OrdinalIgnoreCase))throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_PATH");});
      if(idleOnly)idleDiagnostic=new InstallationIdleDiagnostic();
      // In idle mode the lock is tried with a 0 ms wait and a busy lock defers; otherwise it waits
      // up to 15000 ms and a busy lock throws. In idle mode any other acquisition error is
      // recorded as probeFailed and also deferred.
      try{deploymentLock=timings.Run("deploymentLock",()=>{var l=AcquireDeploymentLock(idleOnly?0:15000,true);if(l==null){if(idleOnly){idleDiagnostic.Block(InstallationIdleReason.deploymentLock,"deploymentLock");throw new InstallPreparationDeferredException(idleDiagnostic.Details());}throw new IOException("TUN_DEPLOYMENT_BUSY");}return l;});}
      catch(InstallPreparationDeferredException){throw;}catch(Exception){if(!idleOnly)throw;idleDiagnostic.Block(InstallationIdleReason.probeFailed,"deploymentLock");throw new InstallPreparationDeferredException(idleDiagnostic.Details());}
      // Read only after the lock is held, so no other deployment can change the checkpoint
      // underneath.
      var checkpoint=LegacyMigrationCheckpoint.Read(codeDir);
      // The clean-shell path applies only to idle installs that have a network-idle callback and
      // ask for no repair or legacy retention.
      if(idleOnly&&cleanNetworkIdle!=null&&!retainLegacyForHealth&&protectedBaseline==null){
        var cleanObservation=ObserveInstallationShells(new NativeInstallationShellInspector(true),"installationPreflight");
        if(!cleanObservation.SafeToContinue){
          clean=new CleanInstallShellScope(expected,cleanNetworkIdle);
          Func<InstallPreparationDeferredException> cleanSettleDeferred=()=>{idleDiagnostic.Block(InstallationIdleReason.legacyShellCandidate,"legacyShellCandidates");return new InstallPreparationDeferredException(idleDiagnostic.Details());};
          // Unsafe shells must be accepted by the clean scope. In reuse-only mode the existing
          // deployment is verified unchanged, rechecked just before publishing, and returned
          // untouched; failing any of these checks defers.
          if(!clean.Check(cleanObservation))throw cleanSettleDeferred();if(clean.ReuseOnly){if(!VerifyUnchangedBrandedRepairBaseline(codeDir,workDir,userSid,protocol,expected))throw cleanSettleDeferred();
          var cleanReuse=VerifyWithoutChangingDeployment(codeDir,workDir,userSid,protocol,expected,timings);if(!clean.Recheck("prePublishRecheck"))throw cleanSettleDeferred();return cleanReuse;
          }
          }
        }
      bool protectedRepair=IsBrandedBaseline(protectedBaseline);var repair=BrandedRepair.Read(codeDir);
      // A clean-shell install defers while a migration checkpoint, a branded repair record or a
      // flat migration is still pending.
      if(clean!=null&&(checkpoint!=null||repair!=null||HasPendingFlatMigration(codeDir)))throw new InstallPreparationDeferredException(idleDiagnostic.Details());
      // A branded repair needs protocol support and, if a checkpoint exists, one whose health is
      // committed.
      if(repair!=null||protectedRepair){if(!SupportsProtectedRepair(codeDir,protocol)||(checkpoint!=null&&!checkpoint.HealthCommitted))throw UnconfirmedRepair();
        // A stored repair record is matched against the requested or recorded baseline and its
        // backup verified. If the target is already ready, the repair is enabled and the
        // deployment reused, starting the service only outside idle mode.
        if(repair!=null){repair.Match(retainLegacyForHealth?protectedBaseline:repair.Baseline,userSid,expected);repair.VerifyBackup(codeDir,workDir);var repaired=BrandedTargetReady(codeDir,workDir,userSid,protocol,expected);
          if(repaired){repair.Enable(codeDir);var continued=VerifyWithoutChangingDeployment(codeDir,workDir,userSid,protocol,expected,timings);if(!idleOnly)StartVerifiedService();return continued;}
          // An unready target may only be rolled back under a protected repair. Clearing repair
          // makes a new capture happen further down.
          if(!protectedRepair)throw UnconfirmedRepair();repair.Restore(codeDir,workDir,protocol);repair=null;
        }
        // The baseline observed on the machine must equal the requested one.
        if(ObservedBrandedBaseline(userSid,protocol)!=protectedBaseline)throw UnconfirmedRepair();
        // An unchanged baseline is reused; otherwise the method goes on to reinstall, capturing a
        // new repair record.
        if(VerifyUnchangedBrandedRepairBaseline(codeDir,workDir,userSid,protocol,expected))return VerifyWithoutChangingDeployment(codeDir,workDir,userSid,protocol,expected,timings);
      }
      // A checkpoint awaiting health requires the retained legacy service to verify first.
      if(checkpoint!=null&&checkpoint.PendingHealth){if(!VerifyRetainedLegacy(checkpoint,codeDir,userSid,protocol))throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");
        // If the retained legacy service has stopped and the baseline is unchanged, the deployment
        // is reused and flagged as retaining legacy.
        if(RetainedLegacyStopped(checkpoint)&&VerifyUnchangedBrandedRepairBaseline(codeDir,workDir,userSid,protocol,expected)){var recovered=VerifyWithoutChangingDeployment(codeDir,workDir,userSid,protocol,expected,timings);recovered["legacyRetainedForHealth"]=true;return recovered;}
        // Otherwise only a caller retaining legacy may roll back. Clearing checkpoint lets the
        // shared48 check below treat the migration as gone.
        if(!retainLegacyForHealth||!RollbackRetainedLegacy(checkpoint,codeDir,workDir,userSid,protocol,expected))throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");checkpoint=null;}
      // For shared48 when the speed fence is not allowed, the migration is finished from the
      // checkpoint's recorded targets instead of reinstalling.
      if(protectedBaseline=="shared48"&&!MayVerifyLegacySpeedWithFence(codeDir,protocol)){if(checkpoint==null||!checkpoint.HealthCommitted||!SupportsProtectedRepair(codeDir,protocol)||!VerifyUnchangedBrandedRepairBaseline(codeDir,workDir,userSid,protocol,expected))throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");CompleteLegacyMigration(codeDir,true,checkpoint.TargetLegacyServiceName,checkpoint.TargetLegacyServiceExe,checkpoint.TargetLegacyCodeDir);return VerifyWithoutChangingDeployment(codeDir,workDir,userSid,protocol,expected,timings);}
      if(protectedBaseline=="shared48"&&checkpoint!=null)throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");
      // Interrupted migrations are recovered only outside clean mode. A flat migration that stays
      // pending after recovery throws.
      if(clean==null&&HasPendingFlatMigration(codeDir)){RecoverInterruptedFlatMigration(workDir,codeDir,userSid,protocol);if(HasPendingFlatMigration(codeDir))throw new IOException("TUN_FLAT_MIGRATION_RETIREMENT_DEFERRED");}
      else if(clean==null)RecoverInterruptedLegacyMigration(workDir,codeDir,userSid,protocol);
      // Idle preflight first clears any orphaned command under the lock. clean.Check is passed as
      // a shell filter only in clean mode.
      if(idleOnly){idleDiagnostic.Preflight=new InstallationPreflightDiagnostic();timings.Run("installationPreflight",()=>{idleDiagnostic.OrphanedCommand=new OrphanedCommandDiagnostic();ClearOrphanedCommandUnderDeploymentLock(workDir,new NativeInstallationIdleProbe("orphanedCommand",false),idleDiagnostic.OrphanedCommand);if(!InstallationPreflight(workDir,new NativeInstallationIdleProbe("installationPreflight",false),new NativeInstallationShellInspector(clean!=null),idleDiagnostic.Preflight,MayVerifyLegacySpeedWithFence(codeDir,protocol),clean==null?(Func<ShellCandidateObservation,bool>)null:clean.Check))throw new InstallPreparationDeferredException(idleDiagnostic.Details());});}
      timings.Run("sourceValidation",()=>{ValidateSource(sourceDir,expected);
        ArkTunNativeSecurity.AssertNoReparse(codeDir);ArkTunNativeSecurity.AssertNoReparse(workDir);});
      // The staging root sits beside the code directory with a "-Staging" suffix. It is checked
      // for reparse points and given the code-root ACL before the snapshot is created. A GUID in
      // "N" format (32 hex digits) names each snapshot, and the finally block deletes it once
      // assigned.
      timings.Run("snapshotRoot",()=>{string stagingRoot=codeDir+"-Staging";
        ArkTunNativeSecurity.AssertNoReparse(stagingRoot);ArkTunNativeSecurity.SetCodeRootAcl(stagingRoot);
        snapshot=Path.Combine(stagingRoot,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(snapshot);});
      PrepareSnapshot(sourceDir,snapshot,expected,timings);uint speedStart=0;
      var registration=timings.Run("registrationRead",()=>ReadSpeedRegistration(out speedStart));
      // Flat relocation is used only for a Flat registration; the relocation is allowed to start
      // the service only outside idle mode.
      var flat=registration==SpeedRegistration.Flat?new NativeFlatServiceRelocation(workDir,codeDir,userSid,protocol,!idleOnly,timings,idleDiagnostic,protectedRepair):null;
      bool shared=timings.Run("sharedServiceRead",()=>OwnedLegacyServiceInstalled(LegacySharedServiceName,codeDir,true));
      // A coexisting shared speed service is not replaced. It is tried for retirement after the
      // install instead.
      bool coexistingSpeed=shared&&DeferCoexistingSpeed(ResolveOwnedLegacySharedCodeDir());if(coexistingSpeed)shared=false;
      bool legacy=timings.Run("legacyServiceRead",()=>OwnedLegacyServiceInstalled(LegacyServiceName,codeDir,false));
      // Clean mode requires no speed registration and no legacy or shared service; anything found
      // defers.
      if(clean!=null&&(registration!=SpeedRegistration.Missing||legacy||shared||coexistingSpeed))throw new InstallPreparationDeferredException(idleDiagnostic.Details());
      // shared48 requires a replaceable shared service and no flat relocation.
      if(protectedBaseline=="shared48"&&(!shared||coexistingSpeed||flat!=null))throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");
      // Flat relocation must be present exactly when the baseline is "previousBranded50", and no
      // legacy service may exist. The captured repair is suspended here only when there is no flat
      // relocation.
      if(protectedRepair){if(!((flat!=null)==(protectedBaseline=="previousBranded50"))||shared||legacy)throw UnconfirmedRepair();
        repair=BrandedRepair.Capture(protectedBaseline,codeDir,workDir,userSid,protocol,expected);if(flat==null)repair.Suspend(codeDir,workDir,protocol);}
      // At most one of the shared service, legacy service and flat relocation may be handled; any
      // combination throws busy.
      if(shared&&legacy)throw new IOException("TUN_LEGACY_SERVICE_BUSY");
      var legacyReplacement=shared?new NativeLegacyServiceReplacement(workDir,codeDir,userSid,protocol,timings,idleDiagnostic,LegacySharedServiceName,LegacySharedServiceExe,ResolveOwnedLegacySharedCodeDir(),retainLegacyForHealth):legacy?new NativeLegacyServiceReplacement(workDir,codeDir,userSid,protocol,timings,idleDiagnostic,LegacyServiceName,LegacyServiceExe,ArkTunNativePaths.LegacyCodeDir,false):null;
      if(flat!=null&&legacyReplacement!=null)throw new IOException("TUN_LEGACY_SERVICE_BUSY");
      // The install is passed as a closure so the replacement or relocation wrapper decides when
      // it runs.
      Func<Dictionary<string,object>> install=()=>InstallPreparedSnapshot(snapshot,workDir,codeDir,userSid,protocol,expected,idleOnly,timings,idleDiagnostic,flat,legacyReplacement==null?null:legacyReplacement.ShellFence,clean);
      var result=flat==null?InstallReplacingLegacy(legacyReplacement,install):InstallRelocatingFlat(flat,install);
      // Clean installs return before repair enabling and the post-install retirement steps below.
      if(clean!=null)return result;
      // The repair is enabled only once the new target verifies as ready.
      if(repair!=null){if(!BrandedTargetReady(codeDir,workDir,userSid,protocol,expected))throw UnconfirmedRepair();
        repair.Enable(codeDir);return result;}
      if(flat==null)TryRecoverRetiredReceipt(codeDir,workDir,userSid);
      if(retainLegacyForHealth&&legacyReplacement!=null)result["legacyRetainedForHealth"]=true;
      if(coexistingSpeed)TryRetireCoexistingOwnedSpeed(result,protocol,userSid);
      // Speed storage migrates only for non-idle installs that retain no legacy, have both
      // migration switches on, and whose result verifies for reuse. A failure here is logged and
      // does not fail the install.
      if(!idleOnly&&!retainLegacyForHealth&&ArkTunNativePaths.OwnedSpeedMigrationEnabled&&ArkTunNativePaths.LegacySharedMigrationEnabled&&VerifiedForReuse(ResultValue(result,"verification") as Dictionary<string,object>,protocol))
        try{VisitRetiredSpeed(codeDir,userSid,SpeedVisit.Migrate);}catch(Exception migrationError){Console.Error.WriteLine("TUN_SPEED_STORAGE_DEFERRED:"+migrationError.GetType().Name);}
      TryCleanupRetiredLegacyArtifacts();return result;
    } finally {try{if(snapshot!=null)timings.Run("snapshotCleanup",()=>{ArkTunNativeSecurity.AssertNoReparse(snapshot);if(Directory.Exists(snapshot))Directory.Delete(snapshot,true);});}
      catch(Exception){Console.Error.WriteLine("TUN_DEPLOYMENT_SNAPSHOT_CLEANUP_DEFERRED");}
      finally{try{try{if(clean!=null)clean.Dispose();}finally{if(deploymentLock!=null)deploymentLock.Dispose();}}finally{timings.Write();if(idleDiagnostic!=null)idleDiagnostic.Write();}}}
  }
  /// <summary>
  /// Verifies the current deployment without changing it and reports a reuse plan. Anything not fit
  /// for reuse throws TUN_PROTECTED_REPAIR_UNCONFIRMED. Elapsed milliseconds are clamped to
  /// int.MaxValue before the int cast.
  /// </summary>
  static Dictionary<string,object> VerifyWithoutChangingDeployment(string codeDir,string workDir,string userSid,int protocol,Dictionary<string,string> expected,DeploymentTimings timings) {
    var total=Stopwatch.StartNew();
    var result=timings.Run("existingVerification",()=>{var verified=ArkTunNativeSecurity.Verify(codeDir,workDir,userSid,protocol,expected);
      if(!VerifiedForReuse(verified,protocol))throw new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");return verified;});
    ReportPlan("reuse");
    return InstallationResult("reuse",result,(int)Math.Min(total.ElapsedMilliseconds,int.MaxValue));
  }
  /// <summary>
  /// In idle mode, a deferral whose reason is serviceNotStopped outside clean mode is swallowed and
  /// leads to a controlled upgrade. If that upgrade returns a reusable verification, it is sealed
  /// and returned as reuse; a controlled-upgrade deferral becomes an install deferral.
  /// </summary>
  static Dictionary<string,object> InstallPreparedSnapshot(string snapshot,string workDir,string codeDir,string userSid,int protocol,Dictionary<string,string> expected,bool idleOnly,DeploymentTimings timings,InstallationIdleDiagnostic idleDiagnostic,NativeFlatServiceRelocation flat,LegacySpeedShellFence shellFence=null,CleanInstallShellScope clean=null) {
    var installation=new PreparedInstallation{timings=timings,workDir=workDir,codeDir=codeDir,userSid=userSid,protocol=protocol,expected=expected,idleDiagnostic=idleDiagnostic,clean=clean,shellFence=shellFence};if(idleOnly){bool idle=false;try{timings.Run("installationIdleCheck",()=>{idle=ArkTunNativeSecurity.IsInstallationIdle(installation);});}
      catch(InstallPreparationDeferredException) when(clean==null&&Equals(idleDiagnostic.Details()["idleReason"],"serviceNotStopped")){}
      if(!idle){idleDiagnostic.ControlledUpgrade=new ControlledInstallUpgradeDiagnostic();
        try{Dictionary<string,object> reusable=null;using(var operations=new NativeControlledInstallUpgradeOperations(workDir,codeDir,userSid,protocol,expected,null,null,null,false,false,null)){reusable=timings.Run("installationControlledUpgrade",()=>ArkTunNativeSecurity.UpgradeForInstall(installation,operations));}
          if(reusable!=null){ReportPlan("reuse");timings.Run("verificationSeal",()=>ArkTunNativeSecurity.SealVerifiedInstallation(installation,reusable));return InstallationResult("reuse",reusable,idleDiagnostic.ControlledUpgrade.VerificationDurationMs);}
        }catch(ControlledUpgradeDeferredException){throw new InstallPreparationDeferredException(idleDiagnostic.Details());}
        }}
    // Guard preparation runs only in idle mode. Sealing a reused result applies only outside idle
    // mode and only when a legacy work directory is configured.
    Action setupOperations=idleOnly?()=>ArkTunNativeSecurity.PrepareInstallationForGuard(installation):null;
    Action<Dictionary<string,object>> sealReuse=idleOnly||(ArkTunNativePaths.LegacySharedWorkDir==null&&ArkTunNativePaths.LegacyWorkDir==null)?null:result=>ArkTunNativeSecurity.SealVerifiedInstallation(installation,result);
    // The flag argument is true only for non-idle installs without flat relocation.
    return InstallVerifiedSnapshotMeasured(snapshot,workDir,codeDir,userSid,protocol,expected,new NativeInstallOperations(flat,setupOperations,clean),timings,!idleOnly&&flat==null,setupOperations,sealReuse);
  }
  /// <summary>
  /// Copies each expected file with overwrite disabled, so a file already in the new snapshot
  /// throws. Errors are tagged with the destination. The ACL is applied before every file's hash is
  /// checked against its expected value.
  /// </summary>
  internal static void PrepareSnapshot(string sourceDir,string snapshot,Dictionary<string,string> expected,DeploymentTimings timings) {
    timings.Run("snapshotCopy",()=>{foreach(var kv in expected){var destination=Path.Combine(snapshot,kv.Key);try{File.Copy(Path.Combine(sourceDir,kv.Key),destination,false);ClearReadOnly(destination);}catch(Exception error){TagDeploymentFile(error,destination);throw;}}});
    timings.Run("snapshotAcl",()=>ArkTunNativeSecurity.SetCodeAcl(snapshot));
    timings.Run("snapshotHashes",()=>{foreach(var kv in expected)AssertHash(Path.Combine(snapshot,kv.Key),kv.Value);});
  }
  /// <summary>
  /// Accepts only files directly inside codeDir\state with names like "blocklist.json.12.0.tmp".
  /// "blocklist.json.0.5.tmp" is rejected because the first number must start with 1-9.
  /// </summary>
  static string StateFilePath(string path,string codeDir) {
    string trustedDir=Path.Combine(Full(codeDir),"state");path=Full(path);
    if(!string.Equals(Path.GetDirectoryName(path),trustedDir,StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(Path.GetFileName(path),@"^blocklist\.json\.[1-9][0-9]*\.[0-9]+\.tmp$"))throw new IOException("TUN_UNTRUSTED_STATE_PATH");return path;}
  /// <summary>
  /// Replaces the state file's DACL with a protected one that inherits nothing. Owner is
  /// Administrators, full control goes to Administrators and LocalSystem, and read-and-execute to
  /// the given user.
  /// </summary>
  public static void PrepareStateFile(string path,string codeDir,string userSid) {
    RequireAdministrator();FixedPaths(ArkTunNativePaths.WorkDir,codeDir);ValidateSid(userSid);
    path=StateFilePath(path,codeDir);string root=Path.Combine(Full(codeDir),"state");
    ArkTunNativeSecurity.AssertNoReparse(root);ArkTunNativeSecurity.AssertNoReparse(path);
    if(!File.Exists(path))throw new IOException("TUN_STATE_FILE_MISSING");
    var security=new FileSecurity();security.SetAccessRuleProtection(true,false);
    var admin=new SecurityIdentifier("S-1-5-32-544");security.SetOwner(admin);
    foreach(var sid in new SecurityIdentifier[]{admin,new SecurityIdentifier("S-1-5-18")})
      security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,AccessControlType.Allow));
    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(userSid),FileSystemRights.ReadAndExecute,AccessControlType.Allow));
    ArkTunRuntimeIO.ApplyAcl(root,path,security.GetSecurityDescriptorBinaryForm());
  }
  /// <summary>
  /// Returns the confirmed code directory, or null when codeDir is null or the service is absent.
  /// The previous directory is tried only when the registration fails as
  /// TUN_UNTRUSTED_SERVICE_PATH. Ownership and reparse-point checks then apply to whichever
  /// directory matched.
  /// </summary>
  static string VerifyServiceForUninstall(string name,string executable,string codeDir,string previous,bool shared) {
    if(codeDir==null)return null;
    if(shared&&!OwnedLegacyServiceInstalled(name,ArkTunNativePaths.CodeDir,true))return null;else if(!shared&&!ServiceInstalled(name))return null;
    string display;uint start;
    try{start=ReadTrustedServiceRegistration(codeDir,name,executable,out display);}
    catch(IOException error){if(previous==null||error.Message!="TUN_UNTRUSTED_SERVICE_PATH")throw;
      start=ReadTrustedServiceRegistration(previous,name,executable,out display);codeDir=previous;}
    AssertUninstallOwner(name,codeDir,display,start,shared);
    ArkTunNativeSecurity.AssertNoReparse(Path.Combine(codeDir,executable));
    return codeDir;
  }
  /// <summary>
  /// An owned display name is accepted immediately. Otherwise only a disabled (start type 4) shared
  /// service whose display name equals its service name passes, and only when a migration
  /// checkpoint names that service and path and records an owned display name.
  /// </summary>
  static void AssertUninstallOwner(string name,string codeDir,string display,uint start,bool shared) {
    if(IsOwnedLegacyServiceDisplayName(display))return;
    var checkpoint=shared&&start==4&&display==name?LegacyMigrationCheckpoint.Read(ArkTunNativePaths.CodeDir):null;
    if(checkpoint==null||checkpoint.TargetLegacyServiceName!=name||!SameMigrationPath(checkpoint.TargetLegacyCodeDir,codeDir)||!IsOwnedLegacyServiceDisplayName(checkpoint.DisplayName))
      throw new IOException("TUN_UNTRUSTED_SERVICE_OWNER");
  }
  /// <summary>
  /// Removal requires the stopped state (1) and tolerates Win32 error 1072, already marked for
  /// deletion. Stopping loops until stopped: pending states (2, 3) wait, error 1062 (not active)
  /// counts as done, and error 1061 (cannot accept control) is retried until the deadline. Defaults
  /// poll about every 100 ms for up to 20000 ms, roughly 200 polls.
  /// </summary>
  internal static void ExecuteUninstallServiceControl(IUninstallServiceControl control,bool remove,int timeoutMilliseconds=20000,int pollMilliseconds=100) {
    uint state=control.QueryState();
    if(remove){if(state!=1)throw new IOException("TUN_UNINSTALL_SERVICE_CHANGED");var deleted=control.TryDelete();if(deleted!=0&&deleted!=1072)throw new Win32Exception(deleted);return;}
    DateTime deadline=DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
    while(true){if(state==1)return;
      if(state==2||state==3){if(DateTime.UtcNow>=deadline)throw new System.TimeoutException("TUN_UNINSTALL_STOP_TIMEOUT");
        if(pollMilliseconds>0)Thread.Sleep(pollMilliseconds);}else{uint returnedState;var stop=control.TryStop(out returnedState);
        if(stop==1062)return;if(stop==1061){if(DateTime.UtcNow>=deadline)throw new Win32Exception(stop);if(pollMilliseconds>0)Thread.Sleep(pollMilliseconds);}
        else{if(stop!=0)throw new Win32Exception(stop);if(returnedState==1)return;if(DateTime.UtcNow>=deadline)throw new System.TimeoutException("TUN_UNINSTALL_STOP_TIMEOUT");if(pollMilliseconds>0)Thread.Sleep(pollMilliseconds);}}
      state=control.QueryState();}
  }
  /// <summary>
  /// Opens the manager with connect access, and the service with delete or stop rights plus status
  /// and config query rights. Its configuration and owner are verified before any control. After
  /// the handles close, it waits for removal, or up to 5000 ms for no process images from the code
  /// directory.
  /// </summary>
  static void ChangeUninstallService(string name,string exe,string code,bool remove) {
    var manager=OpenSCManager(null,null,0x0001);if(manager==IntPtr.Zero)throw NativeError();
    IntPtr service;
    try {
      service=OpenService(manager,name,(uint)(remove?(0x00010000|0x0004|0x0001):(0x0020|0x0004|0x0001)));if(service==IntPtr.Zero)throw NativeError();
      try {
        string display;uint start=ReadTrustedServiceConfiguration(service,code,exe,out display);
        // Any service other than ServiceName is checked as a shared legacy service.
        AssertUninstallOwner(name,code,display,start,name!=ServiceName);
        ExecuteUninstallServiceControl(new NativeUninstallServiceControl(service),remove);
      } finally { CloseServiceHandle(service);}
    } finally { CloseServiceHandle(manager);}
    if(remove)WaitForServiceRemoval(name);
    else { var deadline=Stopwatch.StartNew();while(!ServiceImagesAbsent(name,new[]{code})) {if(deadline.ElapsedMilliseconds>=5000)throw new IOException("TUN_UNINSTALL_HOST_BUSY");
      Thread.Sleep(100);} }
  }
  /// <summary>
  /// Runs the uninstall stop under the deployment lock, waiting up to 15000 ms; a busy lock throws
  /// TUN_DEPLOYMENT_BUSY.
  /// </summary>
  public static void StopServiceForUninstall() {
    RequireAdministrator();
    using(var gate=AcquireDeploymentLock(15000,true))
      if(gate==null)throw new IOException("TUN_DEPLOYMENT_BUSY");
      else new UninstallServices().Apply(false);
  }
  /// <summary>
  /// Prefers the primary directory when it holds trusted-files.json, then the fallback, otherwise
  /// null.
  /// </summary>
  static string ExistingManifestCodeDir(string primary,string fallback) {
    if(primary!=null&&File.Exists(Path.Combine(primary,"trusted-files.json")))return primary;
    if(fallback!=null&&File.Exists(Path.Combine(fallback,"trusted-files.json")))return fallback;return null;
  }
}
