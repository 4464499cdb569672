using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
  /// <summary>
  /// Removes the services, the firewall rule and the deployed code. With a user SID, that user's
  /// update caches under both elevated roots and speed receipts go as well.
  /// </summary>
  public static void Uninstall(string workDir,string codeDir,string elevatedWorkDir,string userSid,string legacyElevatedWorkDir){
    RequireAdministrator();FixedPaths(workDir,codeDir);if(userSid!=null)ValidateSid(userSid);
    using(var gate=AcquireDeploymentLock(15000,true)){
      if(gate==null)throw new IOException("TUN_DEPLOYMENT_BUSY");
      RemoveUninstallServices();ArkTunFirewallImplementation.SystemStackFirewall.Remove(Path.Combine(codeDir,ServiceExe));
      var removal=new ArkUninstallProductData.Removal();var code=ExistingManifestCodeDir(codeDir,ArkTunNativePaths.PreviousBrandedCodeDir);
      if(code!=null){
        // The deployment's seal and pending marker go too, so the staging directory can empty.
        foreach(var name in new[]{ArkTunNativeSecurity.SealName,ArkTunNativeSecurity.PendingName})removal.DeleteFile(Path.Combine(code+"-Staging",name));
        // Snapshots are matched against the hashes of the code files, so they go while those files
        // are still there. State files other than the branded ones (a conflict journal) keep their
        // directories.
        CleanUninstallSnapshots(code,ServiceExe,Path.Combine(Path.GetDirectoryName(code),"TunBootstrap"),removal);
        string state=Path.Combine(code,"state");DeleteTunCodeFiles(code,ServiceExe,removal.DeleteFile);
        foreach(var name in BrandedStateFiles())removal.DeleteFile(Path.Combine(state,name));removal.DeleteEmptyDirectory(state);removal.DeleteEmptyDirectory(code);}
      if(userSid==null)return;
      // A cache held open is retained rather than failing the uninstall; its outcome goes to stderr.
      foreach(var root in new[]{elevatedWorkDir,legacyElevatedWorkDir}){var retained=root==null?null:removal.DeleteUpdateCaches(root,userSid);if(retained!=null)Console.Error.WriteLine(retained);}
      ClearUserSpeedReceipts(codeDir,userSid);
    }
  }
  /// <summary>
  /// Removes the services ahead of a fresh install and returns the adapter reset outcome. The reset
  /// runs only once the conflict journal is restored and the network is clean and idle; otherwise
  /// the outcome is "unconfirmed".
  /// </summary>
  public static string RemoveServicesForFreshInstall(string userSid,Func<string> resetAdapter,Func<bool> cleanNetworkIdle,Func<string,bool> restoreJournal){
    RequireAdministrator();ValidateSid(userSid);
    using(var gate=AcquireDeploymentLock(15000,true)){
      if(gate==null)throw new IOException("TUN_DEPLOYMENT_BUSY");
      RemoveUninstallServices();var removal=new ArkUninstallProductData.Removal();
      // The host went with its service, so its markers are dead and would only block the idle
      // checks of the clean install.
      foreach(var marker in FreshResetDeadMarkers)removal.DeleteFile(Path.Combine(ArkTunNativePaths.WorkDir,marker));
      // A journal the dead host left is removed only once its adapters are restored; otherwise the
      // next host restores it at startup.
      var code=ExistingManifestCodeDir(ArkTunNativePaths.CodeDir,ArkTunNativePaths.PreviousBrandedCodeDir);
      var journal=code==null?null:Path.Combine(code,"state","conflict-recovery.json");
      if(!restoreJournal(journal))return "unconfirmed";if(journal!=null)removal.DeleteFile(journal);
      return cleanNetworkIdle()?resetAdapter():"unconfirmed";
    }
  }
  /// <summary>
  /// Stops every verified service, then removes them; Remove verifies the targets again first.
  /// </summary>
  static void RemoveUninstallServices(){var services=new UninstallServices();services.Apply(false);services.Remove();}

  /// <summary>
  /// The record of a protected repair of a branded baseline: what the repair may install, and the
  /// baseline it returns to. It lives beside the snapshots as branded-repair.json; a nested
  /// baseline is changed in place, so its code is also backed up there in branded-repair\. A
  /// flat baseline keeps its own directory, which the relocation never writes.
  /// </summary>
  private sealed class BrandedRepair {
    private const string Name="branded-repair";
    public string Baseline{get;set;}
    public string UserSid{get;set;}
    public string WorkDir{get;set;}
    public uint StartType{get;set;}
    public bool WasRunning{get;set;}
    public Dictionary<string,string> Expected{get;set;}
    /// <summary>
    /// Name to hash of the baseline's code files, its manifest included.
    /// </summary>
    public Dictionary<string,string> Files{get;set;}
    private bool Flat{get{return Baseline=="previousBranded50";}}
    private static string Backup(string codeDir){return Path.Combine(codeDir+"-Staging",Name);}
    private string Location(string codeDir){return Flat?ArkTunNativePaths.PreviousBrandedCodeDir:Backup(codeDir);}
    private static IEnumerable<string> CodeNames(){return Allowed.Concat(new[]{LegacyCoreLibrary,"trusted-files.json"});}
    /// <summary>
    /// Returns null when no record exists, and throws on a record that does not hold what Capture
    /// wrote.
    /// </summary>
    internal static BrandedRepair Read(string codeDir){
      var text=ArkTunNativeSecurity.ReadBrandedRepair(codeDir);if(text==null)return null;
      var repair=new JavaScriptSerializer().Deserialize<BrandedRepair>(text);
      if(repair==null||!IsBrandedBaseline(repair.Baseline)||repair.WorkDir==null||repair.Expected==null||repair.Files==null||!repair.Files.ContainsKey("trusted-files.json")||(repair.StartType!=2&&repair.StartType!=3))throw new IOException("TUN_PROTECTED_REPAIR_INVALID");
      ValidateSid(repair.UserSid);return repair;
    }
    /// <summary>
    /// Records the observed baseline before anything changes. The record is created, never
    /// replaced, so an existing one fails the capture.
    /// </summary>
    internal static BrandedRepair Capture(string baseline,string codeDir,string workDir,string userSid,int protocol,Dictionary<string,string> expected){
      uint start;ReadSpeedRegistration(out start);
      var repair=new BrandedRepair{Baseline=baseline,UserSid=userSid,WorkDir=workDir,StartType=start,WasRunning=!ServiceIsStoppedOrAbsent(ServiceName),Expected=new Dictionary<string,string>(expected),Files=new Dictionary<string,string>()};
      var source=BrandedSource(baseline);foreach(var name in CodeNames()){var path=Path.Combine(source,name);if(File.Exists(path))repair.Files[name]=ArkTunNativeSecurity.Hash(path);}
      // The backup is copied, ACL'd and hash-checked the same way as an install snapshot.
      Discard(Backup(codeDir));if(!repair.Flat){Directory.CreateDirectory(Backup(codeDir));PrepareSnapshot(source,Backup(codeDir),repair.Files,new DeploymentTimings());}
      ArkTunNativeSecurity.WriteBrandedRepair(codeDir,new JavaScriptSerializer().Serialize(repair));
      return repair;
    }
    /// <summary>
    /// The record holds for one baseline, user and set of expected files only.
    /// </summary>
    internal void Match(string baseline,string userSid,Dictionary<string,string> expected){
      if(baseline!=Baseline||userSid!=UserSid||expected.Count!=Expected.Count||expected.Any(item=>{string hash;return !Expected.TryGetValue(item.Key,out hash)||!string.Equals(hash,item.Value,StringComparison.OrdinalIgnoreCase);}))throw UnconfirmedRepair();
    }
    internal void VerifyBackup(string codeDir,string workDir){
      if(!SameMigrationPath(workDir,WorkDir))throw UnconfirmedRepair();
      var backup=Location(codeDir);foreach(var item in Files)AssertHash(Path.Combine(backup,item.Key),item.Value);
    }
    /// <summary>
    /// A nested baseline is suspended like a flat relocation: the service is disabled only after
    /// the idle proof, just before it stops. Until it is disabled nothing has changed, so a failure
    /// drops the record again.
    /// </summary>
    internal void Suspend(string codeDir,string workDir,int protocol){
      bool disabled=false;var diagnostic=new ControlledInstallUpgradeDiagnostic();Action disable=()=>{SetStart(codeDir,4u);disabled=true;};
      try{
        if(ServiceIsStoppedOrAbsent(ServiceName)){diagnostic.Run("hostIdleProof","proofUnavailable",()=>AssertMigrationWorkspaceIdle(workDir,false));diagnostic.Run("serviceStop","stopFailed",disable);diagnostic.Complete(true);}
        else using(var operations=new NativeControlledInstallUpgradeOperations(workDir,codeDir,UserSid,protocol,new Dictionary<string,string>(),null,null,disable,true,false))
          ControlledInstallUpgrade(operations,protocol,diagnostic,true,false);
      }catch(Exception error){if(!disabled)Clear(codeDir);if(error is ControlledUpgradeDeferredException)throw new InstallPreparationDeferredException(diagnostic.Details());throw;}
    }
    /// <summary>
    /// Gives the verified target the baseline's start type back.
    /// </summary>
    internal void Enable(string codeDir){SetStart(codeDir,StartType);}
    /// <summary>
    /// Returns to the baseline. A flat one rolls back the relocation that the install retained for
    /// this decision. A nested one is disabled and stopped, gets its files back, and is re-enabled
    /// once it verifies as an eligible deployment again. The record goes last.
    /// </summary>
    internal void Restore(string codeDir,string workDir,int protocol){
      if(Flat){var relocation=FlatMigrationCheckpoint.Read(codeDir);if(relocation!=null)RestoreFlatMigration(workDir,codeDir,relocation,true);}
      else{
        SetStart(codeDir,4u);StopService(ServiceName);AssertMigrationWorkspaceIdle(workDir,true);VerifyBackup(codeDir,workDir);
        foreach(var name in CodeNames()){var target=Path.Combine(codeDir,name);if(Files.ContainsKey(name))Publish(Path.Combine(Backup(codeDir),name),target);else if(File.Exists(target))DeleteCodeFile(codeDir,target);}
        // The restored files end the deployment the repair had begun.
        new ArkUninstallProductData.Removal(0,1000).DeleteFile(Path.Combine(codeDir+"-Staging","deployment.pending"));
        if(!ControlledDeploymentEligible(ArkTunNativeSecurity.Verify(codeDir,workDir,UserSid,protocol,new Dictionary<string,string>()),protocol))throw UnconfirmedRepair();
        Enable(codeDir);if(WasRunning)StartRegisteredService(ServiceName);
      }
      Clear(codeDir);
    }
    /// <summary>
    /// Keeps the target. What a plain install does after it verifies runs now: the retained flat
    /// relocation completes, or a nested repair records the retired receipt.
    /// </summary>
    internal void Commit(string codeDir,string workDir){
      if(Flat){var relocation=FlatMigrationCheckpoint.Read(codeDir);if(relocation!=null)CompleteFlatMigration(codeDir,relocation,null);}
      else TryRecoverRetiredReceipt(codeDir,workDir,UserSid);
      Clear(codeDir);
    }
    /// <summary>
    /// The record goes first, so a failure leaves at most an unreferenced backup, which the next
    /// capture discards.
    /// </summary>
    private static void Clear(string codeDir){ArkTunNativeSecurity.ClearBrandedRepair(codeDir);Discard(Backup(codeDir));}
    private static void Discard(string backup){ArkTunNativeSecurity.AssertNoReparse(backup);if(Directory.Exists(backup))Directory.Delete(backup,true);}
    private static void SetStart(string codeDir,uint startType){var current=AssertServiceRegistration(codeDir,ServiceName,ServiceExe);if(current!=startType)ConfigureService(ServiceName,startType,null,codeDir,current);}
  }
}
