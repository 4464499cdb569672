/*
 * Decides whether a protected repair may start, and from which baseline, then commits or rolls it
 * back. VerifyProtectedRepairBaseline takes the deployment lock without waiting and returns a
 * branded baseline name, "shared48" or null. It proves the baseline is idle through controlled
 * upgrades, idle probes, workspace markers and a shell fence. CompleteProtectedRepair takes the
 * lock, waiting up to 15 seconds, receives that name back and either verifies the target and
 * finishes the branded or legacy migration checkpoint, or restores it and re-checks the baseline.
 * Helpers read service configuration from the service control manager, decide which legacy
 * services count as owned and must be unable to start, and exchange a nonce over a named pipe to
 * prove a host is idle.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

public static partial class ArkTunNativeDeployment {
  /// <summary>
  /// Writes the nonce plus a newline to the host's pipe and reads back exactly one
  /// newline-terminated line. That line is parsed as JSON and handed to
  /// ValidateControlledIdleProof. Each connect, write or read that runs out of time or ends early
  /// raises ControlledUpgradeDeferredException("proofUnavailable"), so callers defer rather than
  /// fail.
  /// </summary>
  internal static string ExchangeControlledIdleProof(int processId,long creationTicks,int protocol,string nonce){
    // Protocol 50 and above uses the first prefix. For example, protocol 51 and pid 4120 give
    // "MelvaniaTunInstallIdle-v1-4120". Invariant culture keeps the digits ASCII.
    var pipeName=(protocol>=50?"MelvaniaTunInstallIdle-v1-":"RalnebexTunInstallIdle-v1-")+processId.ToString(CultureInfo.InvariantCulture);
    using(var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Anonymous)){
      // The pipe's server must be the expected process. Another process that created a pipe with
      // this name would report a different id and be rejected as identityMismatch.
      // A host that never opens its pipe lets the connect time out, which defers like the rest.
      try{pipe.Connect(1500);}catch(TimeoutException){throw new ControlledUpgradeDeferredException("proofUnavailable");}uint reportedId;if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out reportedId)||reportedId!=processId)throw new ControlledUpgradeDeferredException("identityMismatch");
      // The stopwatch starts after the connect, so the write and every read share one 1500 ms
      // budget. If the write takes 400 ms, all reads together get at most 1100 ms.
      var watch=Stopwatch.StartNew();var request=Encoding.ASCII.GetBytes(nonce+"\n");var write=pipe.BeginWrite(request,0,request.Length,null,null);
      // On timeout the pipe is disposed before EndWrite, and any exception from EndWrite is
      // discarded, so only proofUnavailable surfaces. The wait handle is closed on every path.
      try{if(!write.AsyncWaitHandle.WaitOne(1500)){pipe.Dispose();try{pipe.EndWrite(write);}catch{}throw new ControlledUpgradeDeferredException("proofUnavailable");}pipe.EndWrite(write);}finally{write.AsyncWaitHandle.Close();}
      // line collects reply bytes without the terminator. newline ends the loop once the
      // terminator is seen.
      var line=new System.Collections.Generic.List<byte>();var buffer=new byte[1024];bool newline=false;while(!newline){
        // The remaining time is recomputed on each pass. With 1200 ms already elapsed, the next
        // read may wait only 300 ms.
        var remaining=1500-(int)watch.ElapsedMilliseconds;if(remaining<=0)throw new ControlledUpgradeDeferredException("proofUnavailable");
        // Same timeout pattern as the write: dispose the pipe, swallow EndRead's error, report
        // proofUnavailable.
        var read=pipe.BeginRead(buffer,0,buffer.Length,null,null);int count;try{if(!read.AsyncWaitHandle.WaitOne(remaining)){pipe.Dispose();try{pipe.EndRead(read);}catch{}throw new ControlledUpgradeDeferredException("proofUnavailable");}count=pipe.EndRead(read);}finally{read.AsyncWaitHandle.Close();}
        // A zero-byte read means the server closed the pipe before sending a newline.
        if(count==0)throw new ControlledUpgradeDeferredException("proofUnavailable");for(var index=0;index<count;index++){
          // Byte 10 is the line feed. It must be the last byte of the read that carries it, so
          // "{...}\nX" arriving in one read is rejected.
          if(buffer[index]==10){if(index!=count-1)throw new ControlledUpgradeDeferredException("proofUnavailable");newline=true;break;}
          // Content is capped at 1023 bytes. A 1024th byte without a newline throws before it is
          // stored.
          if(line.Count>=1023)throw new ControlledUpgradeDeferredException("proofUnavailable");line.Add(buffer[index]);}
      }
      // The strict UTF-8 decoder throws on invalid bytes instead of substituting. A reply that is
      // not a JSON object reaches the validator as a null dictionary.
      return ValidateControlledIdleProof(new JavaScriptSerializer{MaxJsonLength=1024,RecursionLimit=8}.DeserializeObject(new UTF8Encoding(false,true).GetString(line.ToArray())) as System.Collections.Generic.Dictionary<string,object>,nonce,processId,creationTicks,protocol);
    }
  }
  /// <summary>
  /// True only when action is "install" and mismatchReasons is a string array containing
  /// "runtimePath"; any other type for the reasons gives false.
  /// </summary>
  private static bool NeedsRuntimeMigration(System.Collections.Generic.Dictionary<string,object> verification){
    var reasons=ResultValue(verification,"mismatchReasons") as string[]; return Equals(ResultValue(verification,"action"),"install") && reasons!=null && Array.IndexOf(reasons,"runtimePath")>=0;
  }
  /// <summary>
  /// "shared48" is not a branded baseline; callers handle it on a separate path.
  /// </summary>
  internal static bool IsBrandedBaseline(string baseline){return baseline=="previousBranded50"||baseline=="branded50"||baseline=="branded51";}
  private static IOException UnconfirmedRepair(){return new IOException("TUN_PROTECTED_REPAIR_UNCONFIRMED");}
  /// <summary>
  /// Confirms hostPid runs the service executable from code and is a child of the registered
  /// service's current process. Both processes are opened against the same expected path.
  /// </summary>
  internal static void AssertProtectionHost(string code,bool shared,int hostPid){
    // Only start types 2 or 3 with an owned display name are accepted.
    var name=shared?LegacySharedServiceName:ServiceName;var exe=shared?LegacySharedServiceExe:ServiceExe;string display;var startType=ReadTrustedServiceRegistration(code,name,exe,out display);if((startType!=2&&startType!=3)||!IsOwnedLegacyServiceDisplayName(display))throw UnconfirmedRepair();
    var expectedPath=Path.Combine(code,exe);
    using(var expectedService=new ControlledProcess(ControlledServicePid(name),expectedPath)){
      using(var observed=new ControlledProcess(hostPid,expectedPath)){
        // A child cannot be created before its parent, so an earlier creation time means the
        // parent id belongs to a reused pid. Reading the service pid a second time rejects a
        // service that restarted after it was first opened.
        if(observed.ParentId!=expectedService.Id||observed.CreationTicks<expectedService.CreationTicks||ControlledServicePid(name)!=expectedService.Id)throw UnconfirmedRepair();
        // Liveness is checked last, after identity has been tied to the parent.
        observed.AssertAlive();expectedService.AssertAlive();
      }
    }
  }
  /// <summary>
  /// previousBranded50 maps to the previous branded directory, and branded50 and branded51 to the
  /// current one. Any other name throws UnconfirmedRepair.
  /// </summary>
  private static string BrandedSource(string baseline){if(!IsBrandedBaseline(baseline))throw UnconfirmedRepair();return baseline=="previousBranded50"?ArkTunNativePaths.PreviousBrandedCodeDir:ArkTunNativePaths.CodeDir;}
  /// <summary>
  /// Returns a baseline name only for an idle-looking, verified speed deployment. It returns null
  /// while a deployment or flat migration is pending, when a conflict-recovery marker exists, or
  /// when verification is not eligible.
  /// </summary>
  private static string ObservedBrandedBaseline(string sid,int protocol){
    // A speed registration that is absent, or whose start type is not 2 or 3, gives no baseline.
    uint startType;var registration=ReadSpeedRegistration(out startType);if(registration==SpeedRegistration.Missing||(startType!=3&&startType!=2))return null;
    // A Flat registration points at the previous branded layout; any other present registration
    // points at the current code directory.
    var previous=registration==SpeedRegistration.Flat;var source=previous?ArkTunNativePaths.PreviousBrandedCodeDir:ArkTunNativePaths.CodeDir;
    if(source==null||ArkTunNativeSecurity.DeploymentPending(source)||HasPendingFlatMigration(source)||new NativeInstallationIdleProbe().MarkerExists(Path.Combine(source,"state"),"conflict-recovery.json"))return null;
    var result=ArkTunNativeSecurity.Verify(source,ArkTunNativePaths.WorkDir,sid,protocol,new System.Collections.Generic.Dictionary<string,string>());if(!ControlledDeploymentEligible(result,protocol))return null;
    // The baseline follows the protocol actually deployed, not the requested one. A request for 51
    // over a deployed 50 in the current directory yields "branded50".
    return BrandedBaselineForProtocol(previous,(int)result["actualProtocol"]);
  }
  /// <summary>
  /// Current layout: 50 gives branded50 and 51 gives branded51. Previous layout: only 50 gives
  /// previousBranded50. Every other combination gives null.
  /// </summary>
  internal static string BrandedBaselineForProtocol(bool previous,int protocol){
    if(protocol==50)return previous?"previousBranded50":"branded50";
    if(!previous&&protocol==51)return "branded51";
    return null;
  }
  /// <summary>
  /// A stopped or absent service only needs an idle workspace. A running one must pass a full
  /// controlled upgrade check. A deferral returns false; other exceptions propagate.
  /// </summary>
  private static bool BrandedHostIdle(string code,string work,string sid,int protocol){
    if(ServiceIsStoppedOrAbsent(ServiceName))return VerifiedIdleRepairWorkspace(work,new NativeInstallationIdleProbe("protectedRepairBaseline",false),null);
    try{using(var operations=new NativeControlledInstallUpgradeOperations(work,code,sid,protocol,new System.Collections.Generic.Dictionary<string,string>(),null,null,null,true,false,null))ControlledInstallUpgrade(operations,protocol,new ControlledInstallUpgradeDiagnostic(),true,true);return true;}
    catch(ControlledUpgradeDeferredException){return false;}
  }
  /// <summary>
  /// Ready means nothing is pending in code and the verification result is accepted for reuse
  /// against the expected values.
  /// </summary>
  private static bool BrandedTargetReady(string code,string work,string sid,int protocol,System.Collections.Generic.Dictionary<string,string> expected){
    return !ArkTunNativeSecurity.DeploymentPending(code)&&VerifiedForReuse(ArkTunNativeSecurity.Verify(code,work,sid,protocol,expected),protocol);
  }
  /// <summary>
  /// Trims, then compares case-insensitively against each owned name; null or blank names are never
  /// owned.
  /// </summary>
  internal static bool IsOwnedLegacyServiceDisplayName(string displayName){
    if(string.IsNullOrWhiteSpace(displayName))return false;
    var normalized=displayName.Trim();
    foreach(var ownedName in OwnedServiceDisplayNames){
      if(string.Equals(normalized,ownedName,StringComparison.OrdinalIgnoreCase))return true;
    }
    return false;
  }
  /// <summary>
  /// Returns false only when the service does not exist (Win32 error 1060). Other open failures
  /// throw, and a blank display name throws as untrusted configuration.
  /// </summary>
  private static bool TryReadServiceDisplayName(string serviceName,out string displayName){
    displayName=null;if(string.IsNullOrEmpty(serviceName))return false;
    // Access mask 1 is connect on the manager and query-config on the service, enough to read
    // configuration.
    var manager=OpenSCManager(null,null,1);if(manager==IntPtr.Zero)throw NativeError();
    try{
      var service=OpenService(manager,serviceName,1);
      if(service==IntPtr.Zero){
        var openError=Marshal.GetLastWin32Error();
        if(openError==1060)return false;
        throw new Win32Exception(openError);
      }
      try{
        // The first call passes no buffer only to learn the required size; its false result is
        // expected and ignored.
        uint needed;QueryServiceConfig(service,IntPtr.Zero,0,out needed);
        // Sizes of zero or above 64 KiB (0x10000) are refused before any allocation.
        if(needed==0)throw NativeError();if(needed>0x10000)throw new IOException("TUN_UNTRUSTED_SERVICE_CONFIGURATION");
        var buffer=Marshal.AllocHGlobal((int)needed);
        try{
          if(!QueryServiceConfig(service,buffer,needed,out needed))throw NativeError();
          var config=(ServiceConfig)Marshal.PtrToStructure(buffer,typeof(ServiceConfig));
          // DisplayName points inside the unmanaged buffer, so the string is copied before the
          // finally block frees it.
          displayName=Marshal.PtrToStringUni(config.DisplayName);
          if(string.IsNullOrWhiteSpace(displayName))throw new IOException("TUN_UNTRUSTED_SERVICE_CONFIGURATION");
          return true;
        }finally{Marshal.FreeHGlobal(buffer);}
      }finally{CloseServiceHandle(service);}
    }finally{CloseServiceHandle(manager);}
  }
  /// <summary>
  /// Owned means the display name is one of the owned names. It also counts when the display name
  /// equals the service name itself and the current directory's migration checkpoint targets this
  /// service.
  /// </summary>
  internal static bool OwnedLegacyServiceInstalled(string legacyServiceName,string currentCodeDir=null,bool includeOwnedSpeed=false){
    // With shared migration disabled, only the shared service passes this gate, and only when
    // includeOwnedSpeed and owned speed migration are both enabled.
    if(!LegacySharedMigrationEnabled && !(includeOwnedSpeed && ArkTunNativePaths.OwnedSpeedMigrationEnabled && legacyServiceName==LegacySharedServiceName)) return false;
    string displayName;if(!TryReadServiceDisplayName(legacyServiceName,out displayName))return false;
    if(IsOwnedLegacyServiceDisplayName(displayName))return true;
    if(currentCodeDir!=null&&string.Equals(displayName,legacyServiceName,StringComparison.OrdinalIgnoreCase)){
      var checkpoint=LegacyMigrationCheckpoint.Read(currentCodeDir);
      if(checkpoint!=null&&string.Equals(checkpoint.TargetLegacyServiceName,legacyServiceName,StringComparison.OrdinalIgnoreCase))return true;
    }
    return false;
  }
  private static string ResolveOwnedLegacySharedCodeDir(){
    // A path mismatch on the legacy shared directory falls through to the flat directory. Any
    // other IOException propagates.
    if(ArkTunNativePaths.LegacySharedCodeDir!=null){try{AssertServiceRegistration(ArkTunNativePaths.LegacySharedCodeDir,LegacySharedServiceName,LegacySharedServiceExe);return ArkTunNativePaths.LegacySharedCodeDir;}catch(IOException ex){if(ex.Message!="TUN_UNTRUSTED_SERVICE_PATH")throw;}}
    // The flat directory is tried only with shared migration enabled. A mismatch there throws from
    // AssertServiceRegistration itself.
    if(LegacySharedMigrationEnabled&&ArkTunNativePaths.FlatCodeDir!=null){AssertServiceRegistration(ArkTunNativePaths.FlatCodeDir,LegacySharedServiceName,LegacySharedServiceExe);return ArkTunNativePaths.FlatCodeDir;}
    throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
  }
  private static bool DeferCoexistingSpeed(string source){
    // Checks on the shared legacy service are deferred while the current speed service coexists
    // with it in the same legacy shared directory.
    return ArkTunNativePaths.OwnedSpeedMigrationEnabled&&ServiceInstalled(ServiceName)&&SameMigrationPath(source,ArkTunNativePaths.LegacySharedCodeDir);
  }
  private static bool MayVerifyLegacySpeedWithFence(string codeDir,int protocol){
    // Fenced verification needs protected repair support, no current speed service, an owned
    // shared legacy service and no second legacy service.
    return SupportsProtectedRepair(codeDir,protocol)&&!ServiceInstalled(ServiceName)&&OwnedLegacyServiceInstalled(LegacySharedServiceName,codeDir,false)&&!ServiceInstalled(LegacyServiceName);
  }
  /// <summary>
  /// Does nothing for a service that is not owned. An owned one must be registered with start type
  /// 4 (disabled), be stopped or absent and have no host candidates, or TUN_LEGACY_SERVICE_BUSY is
  /// thrown.
  /// </summary>
  private static void AssertOwnedLegacyCannotStart(string legacyServiceName,string legacyServiceExe,string legacyCodeDir,bool includeOwnedSpeed=false){
    if(!OwnedLegacyServiceInstalled(legacyServiceName,ArkTunNativePaths.CodeDir,includeOwnedSpeed))return;
    if(legacyCodeDir==null||AssertServiceRegistration(legacyCodeDir,legacyServiceName,legacyServiceExe)!=4||!ServiceIsStoppedOrAbsent(legacyServiceName))throw new IOException("TUN_LEGACY_SERVICE_BUSY");
    if(!new NativeInstallationIdleProbe().HostCandidatesAbsent(legacyServiceName))throw new IOException("TUN_LEGACY_SERVICE_BUSY");
  }
  private static void AssertLegacyCannotStart(){
    var currentCode=ArkTunNativePaths.CodeDir;
    // The checkpoint is read only when owned speed migration is enabled; otherwise the shared
    // service is not treated as mid-migration.
    var currentCheckpoint=ArkTunNativePaths.OwnedSpeedMigrationEnabled?LegacyMigrationCheckpoint.Read(currentCode):null;
    var currentIsSharedMigration=currentCheckpoint!=null&&currentCheckpoint.TargetLegacyServiceName==LegacySharedServiceName;
    // During a shared migration the shared service is always checked. Otherwise it is skipped
    // while a coexisting speed service defers it.
    if(OwnedLegacyServiceInstalled(LegacySharedServiceName,currentCode,currentIsSharedMigration)){var legacySharedCodeDir=ResolveOwnedLegacySharedCodeDir();if(currentIsSharedMigration||!DeferCoexistingSpeed(legacySharedCodeDir))AssertOwnedLegacyCannotStart(LegacySharedServiceName,LegacySharedServiceExe,legacySharedCodeDir,currentIsSharedMigration);}
    // The second legacy service is checked on every call, regardless of the shared outcome.
    AssertOwnedLegacyCannotStart(LegacyServiceName,LegacyServiceExe,ArkTunNativePaths.LegacyCodeDir);
  }
  /// <summary>
  /// Requires schema 1, a matching expectedProtocol, a trusted deployment, an actual protocol from
  /// 1 up to the target, and mismatch reasons limited to "protocol" or "userSid". Target 50 with
  /// actual 48 and reasons ["protocol"] passes; actual 51 fails.
  /// </summary>
  private static bool StoppedLegacyDeploymentEligible(System.Collections.Generic.Dictionary<string,object> result,int protocol){
    if(!Equals(ResultValue(result,"schema"),1)||!Equals(ResultValue(result,"expectedProtocol"),protocol)||!Equals(ResultValue(result,"deploymentTrusted"),true)||!(ResultValue(result,"actualProtocol") is int))return false;var actual=(int)ResultValue(result,"actualProtocol");var reasons=ResultValue(result,"mismatchReasons") as string[];
    return actual>0&&actual<=protocol&&reasons!=null&&Array.TrueForAll(reasons,reason=>reason=="protocol"||reason=="userSid");
  }
  /// <summary>
  /// Access 2 allows a change only; 3 adds the query needed to check the expected configuration
  /// first. uint.MaxValue leaves service type and error control unchanged, and a null path keeps
  /// the binary path.
  /// </summary>
  private static void ConfigureService(string serviceName,uint startType,string displayName,string expectedCodeDir=null,uint expectedStartType=0,string newCodeDir=null,string expectedServiceExe=null){
    var manager=OpenSCManager(null,null,1);if(manager==IntPtr.Zero)throw NativeError();
    try{var service=OpenService(manager,serviceName,expectedCodeDir==null?2u:3u);if(service==IntPtr.Zero)throw NativeError();
    try{
      // The current configuration must still be trusted for expectedCodeDir with
      // expectedStartType; otherwise recovery is reported as unconfirmed and nothing changes.
      if(expectedCodeDir!=null){string ignoredDisplayName;if(ReadTrustedServiceConfiguration(service,expectedCodeDir,expectedServiceExe??ServiceExe,out ignoredDisplayName)!=expectedStartType)throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");}
      // The new path is quoted so directories containing spaces resolve to the executable.
      var newPath=newCodeDir==null?null:"\""+Path.Combine(newCodeDir,ServiceExe)+"\"";
      if(!ChangeServiceConfig(service,uint.MaxValue,startType,uint.MaxValue,newPath,null,IntPtr.Zero,null,null,null,displayName))throw NativeError();
    }finally{CloseServiceHandle(service);}}finally{CloseServiceHandle(manager);}
  }
  /// <summary>
  /// Without an original or disabled legacy, recovery is Uncertain. A verified current deployment
  /// retires a disabled, stopped legacy. An unverified current one restores only if it was newly
  /// registered, is stopped and legacy is disabled. With no current deployment, restore.
  /// </summary>
  internal static LegacyMigrationRecovery ClassifyLegacyMigration(bool legacyOriginal,bool legacyDisabled,bool legacyStopped,bool currentExists,bool currentVerified,bool currentStopped,bool hadCurrentRegistration){
    if(!legacyOriginal&&!legacyDisabled)return LegacyMigrationRecovery.Uncertain;
    if(currentExists&&currentVerified){
      if(!legacyDisabled||!legacyStopped)return LegacyMigrationRecovery.Uncertain;
      return LegacyMigrationRecovery.Retire;
    }
    if(currentExists){
      if(hadCurrentRegistration||!currentStopped||!legacyDisabled)return LegacyMigrationRecovery.Uncertain;
    }
    return LegacyMigrationRecovery.Restore;
  }
  private static bool CurrentMigrationDeploymentVerified(System.Collections.Generic.Dictionary<string,object> result,int protocol){
    // Beyond plain reuse, accepts a deployment at exactly the target protocol whose only mismatch
    // is the user SID.
    if(VerifiedForReuse(result,protocol))return true;
    var reasons=ResultValue(result,"mismatchReasons") as string[];
    return StoppedLegacyDeploymentEligible(result,protocol)&&Equals(ResultValue(result,"actualProtocol"),protocol)&&reasons!=null&&reasons.Length==1&&reasons[0]=="userSid";
  }
  /// <summary>
  /// Requires a checkpoint still pending health for the current code directory, with an owned
  /// display name and a protocol-48 speed migration target. The retained legacy directory is then
  /// verified at protocol 48 with no expected values.
  /// </summary>
  private static bool VerifyRetainedLegacy(LegacyMigrationCheckpoint checkpoint,string codeDir,string userSid,int protocol){
    if(checkpoint==null||!checkpoint.PendingHealth||!SameMigrationPath(codeDir,ArkTunNativePaths.CodeDir)||!IsOwnedLegacyServiceDisplayName(checkpoint.DisplayName)||!IsProtocol48SpeedMigration(checkpoint.TargetLegacyServiceName,checkpoint.TargetLegacyCodeDir,ArkTunNativePaths.LegacySharedWorkDir,48,protocol))return false;
    return VerifiedForReuse(ArkTunNativeSecurity.Verify(checkpoint.TargetLegacyCodeDir,ArkTunNativePaths.LegacySharedWorkDir,userSid,48,new System.Collections.Generic.Dictionary<string,string>()),48);
  }
  private static bool RetainedLegacyStopped(LegacyMigrationCheckpoint checkpoint){
    var identity=new NativeInstallationIdleProbe("installationControlledUpgrade",false);string retainedDisplayName;
    // The retained service must report state 4, its display name must be its service name, and it
    // must be stopped with no host candidates.
    if(ReadTrustedServiceRegistration(checkpoint.TargetLegacyCodeDir,checkpoint.TargetLegacyServiceName,checkpoint.TargetLegacyServiceExe,out retainedDisplayName)!=4
      ||retainedDisplayName!=checkpoint.TargetLegacyServiceName||!ServiceIsStoppedOrAbsent(checkpoint.TargetLegacyServiceName)||!identity.HostCandidatesAbsent(checkpoint.TargetLegacyServiceName))return false;
    // Even a stopped retained service fails if any host marker remains in the legacy shared
    // workspace.
    return RepairWorkspaceMarkersClear(ArkTunNativePaths.LegacySharedWorkDir,identity);
  }
  private static bool RepairWorkspaceMarkersClear(string directory,IInstallationIdleProbe probe){
    // Any one marker present makes the workspace count as busy.
    return Array.TrueForAll(new[]{"host.lock","host.pid","host.owner.pid","host.protect","Melvania.running","ralnebex.running","host.command"},marker=>!probe.MarkerExists(directory,marker));
  }
  private static bool SupportsProtectedRepair(string codeDir,int targetProtocol){
    // Requires a deployment lease held by the caller, shared migration enabled, target protocol
    // 50, 51 or 52, and the current code directory.
    return deploymentLeaseDepth>0&&ArkTunNativePaths.LegacySharedMigrationEnabled
      &&(targetProtocol==50||targetProtocol==51||targetProtocol==52)
      &&SameMigrationPath(codeDir,ArkTunNativePaths.CodeDir);
  }
  private static bool VerifyUnchangedLegacyRepairBaseline(string codeDir,string userSid,int protocol){
    if(!SupportsProtectedRepair(codeDir,protocol)||!MayVerifyLegacySpeedWithFence(codeDir,protocol))return false;
    try{
      var legacyCode=ArkTunNativePaths.LegacySharedCodeDir;
      string display;var startType=ReadTrustedServiceRegistration(legacyCode,LegacySharedServiceName,LegacySharedServiceExe,out display);
      if((startType!=2&&startType!=3)||!IsOwnedLegacyServiceDisplayName(display))return false;
      // Throws when legacy recovery is unfinished; the catch below turns that and any other
      // exception into false.
      AssertLegacyRecoveryComplete(legacyCode);
      return VerifiedForReuse(ArkTunNativeSecurity.Verify(legacyCode,ArkTunNativePaths.LegacySharedWorkDir,userSid,48,new System.Collections.Generic.Dictionary<string,string>()),48);
    }catch(Exception){return false;}
  }
  private static bool VerifyUnchangedBrandedRepairBaseline(string codeDir,string workDir,string userSid,int protocol,System.Collections.Generic.Dictionary<string,string> expected){
    // Unlike the legacy check, this requires the current speed service to be installed and its
    // deployment verified at the target protocol.
    return ServiceInstalled(ServiceName)&&!HasPendingFlatMigration(codeDir)&&!ArkTunNativeSecurity.DeploymentPending(codeDir)
      &&VerifiedForReuse(ArkTunNativeSecurity.Verify(codeDir,workDir,userSid,protocol,expected),protocol);
  }
  public static string VerifyProtectedRepairBaseline(string userSid,int protocol,System.Collections.Generic.Dictionary<string,string> expected,string activeBaseline){
    RequireAdministrator();ValidateSid(userSid);ValidateExpected(expected,protocol);
    var installDir=ArkTunNativePaths.CodeDir;var workDir=ArkTunNativePaths.WorkDir;FixedPaths(workDir,installDir);
    // A wait of 0 means a busy lock returns a null guard, and the method returns null instead of
    // waiting.
    using(var guard=AcquireDeploymentLock(0,true)){
      // A pending flat migration or an existing branded repair checkpoint blocks a new baseline.
      if(guard==null||!SupportsProtectedRepair(installDir,protocol)||HasPendingFlatMigration(installDir)||BrandedRepair.Read(installDir)!=null)return null;
      // A legacy migration checkpoint is tolerated only after its health is committed.
      var runtimeCheckpoint=LegacyMigrationCheckpoint.Read(installDir);if(runtimeCheckpoint!=null&&!runtimeCheckpoint.HealthCommitted)return null;
      // A first call must prove the branded host idle. A repeat call with activeBaseline succeeds
      // only if the same branded baseline is still observed.
      var branded=ObservedBrandedBaseline(userSid,protocol);if(branded!=null)return activeBaseline==null?(BrandedHostIdle(BrandedSource(branded),workDir,userSid,protocol)?branded:null):(activeBaseline==branded?branded:null);
      if(!VerifyUnchangedLegacyRepairBaseline(installDir,userSid,protocol))return null;
      // On the legacy path, a repeat call is confirmed only for "shared48".
      if(activeBaseline!=null)return activeBaseline=="shared48"?activeBaseline:null;
      var legacyCode=ArkTunNativePaths.LegacySharedCodeDir;var legacyWork=ArkTunNativePaths.LegacySharedWorkDir;
      var idleProbe=new NativeInstallationIdleProbe("protectedRepairBaseline",false);
      // The current service's host candidates and its workspace markers must both be clear before
      // the legacy host is examined.
      if(!idleProbe.HostCandidatesAbsent(ServiceName)||!RepairWorkspaceMarkersClear(workDir,idleProbe))return null;
      LegacySpeedShellFence fence=null;
      try{
        // The fence is acquired at most once and cached; later calls reuse it, and the finally
        // block disposes it.
        Func<int,string,LegacySpeedShellFence> openFence=(observedProtocol,observedWorkDir)=>
          fence??(fence=LegacySpeedShellFence.TryAcquire(LegacySharedServiceName,legacyCode,observedWorkDir,observedProtocol,protocol));
        // A running shared legacy service must pass a controlled upgrade check, which may open the
        // fence.
        if(!ServiceIsStoppedOrAbsent(LegacySharedServiceName)){using(var operations=new NativeControlledInstallUpgradeOperations(legacyWork,legacyCode,userSid,protocol,new System.Collections.Generic.Dictionary<string,string>(),LegacySharedServiceName,LegacySharedServiceExe,null,true,false,openFence))ControlledInstallUpgrade(operations,protocol,new ControlledInstallUpgradeDiagnostic(),true,true);return "shared48";}
        // Shells that are safe on their own pass. Shells that are safe only under the legacy fence
        // require a protocol-48 fence on the legacy workspace that excludes them.
        Func<bool> directWorkspaceReadyBeforePendingRegistration=()=>{
          var directShells=ObserveInstallationShells(new NativeInstallationShellInspector(),"protectedRepairBaseline");
          if(directShells.SafeToContinue)return true;if(!directShells.SafeWithLegacyFence)return false;
          var observedFence=openFence(48,legacyWork);return observedFence==null?false:observedFence.ExcludesShells("protectedRepairBaseline");
        };
        return VerifiedIdleRepairWorkspace(legacyWork,idleProbe,directWorkspaceReadyBeforePendingRegistration)?"shared48":null;
      }catch(ControlledUpgradeDeferredException){return null;}
      finally{if(fence!=null)fence.Dispose();}
    }
  }
  public static bool CompleteProtectedRepair(string userSid,int protocol,System.Collections.Generic.Dictionary<string,string> expected,bool commit,string baseline){
    RequireAdministrator();ValidateSid(userSid);ValidateExpected(expected,protocol);
    var installDir=ArkTunNativePaths.CodeDir;var workDir=ArkTunNativePaths.WorkDir;FixedPaths(workDir,installDir);
    // Waits up to 15000 ms for the lock; a null guard returns false.
    using(var guard=AcquireDeploymentLock(15000,true)){
      if(guard==null||!SupportsProtectedRepair(installDir,protocol))return false;var brandedCheckpoint=BrandedRepair.Read(installDir);
      if(IsBrandedBaseline(baseline)){
        // Checks any branded checkpoint against the baseline, SID and expected values before
        // committing or restoring.
        if(brandedCheckpoint!=null)brandedCheckpoint.Match(baseline,userSid,expected);
        // Commit needs a ready target. Without a checkpoint, a pending flat migration still
        // refuses the commit.
        if(commit){if(!BrandedTargetReady(installDir,workDir,userSid,protocol,expected))return false;if(brandedCheckpoint!=null)brandedCheckpoint.Commit(installDir,workDir);else if(HasPendingFlatMigration(installDir))return false;return true;}
        if(brandedCheckpoint!=null)brandedCheckpoint.Restore(installDir,workDir,protocol);
        // After restoring, rollback succeeds only if observation yields the same baseline name
        // again.
        return ObservedBrandedBaseline(userSid,protocol)==baseline;
      }
      // The legacy path takes only "shared48", with no branded checkpoint and no pending flat
      // migration.
      if(baseline!="shared48"||brandedCheckpoint!=null||HasPendingFlatMigration(installDir))return false;
      var checkpoint=LegacyMigrationCheckpoint.Read(installDir);
      if(commit){
        if(!VerifyUnchangedBrandedRepairBaseline(installDir,workDir,userSid,protocol,expected))return false;
        if(checkpoint==null)return true;
        // A checkpoint not pending health must already be health-committed; the migration is then
        // completed directly.
        if(!checkpoint.PendingHealth){if(!checkpoint.HealthCommitted)return false;CompleteLegacyMigration(installDir,true,checkpoint.TargetLegacyServiceName,checkpoint.TargetLegacyServiceExe,checkpoint.TargetLegacyCodeDir);return true;}
        if(!VerifyRetainedLegacy(checkpoint,installDir,userSid,protocol)||!RetainedLegacyStopped(checkpoint))return false;
        // The retained legacy is verified and stopped before the rewritten checkpoint is
        // persisted, and it is persisted before CompleteLegacyMigration runs.
        new LegacyMigrationCheckpoint(checkpoint.StartType,checkpoint.DisplayName,checkpoint.WasRunning,checkpoint.HadCurrentRegistration,checkpoint.TargetLegacyServiceName,checkpoint.TargetLegacyCodeDir,false,true).Write(installDir,true);
        CompleteLegacyMigration(installDir,true,checkpoint.TargetLegacyServiceName,checkpoint.TargetLegacyServiceExe,checkpoint.TargetLegacyCodeDir);return true;
      }
      // Without a checkpoint, rollback only confirms that the legacy baseline still verifies
      // unchanged.
      if(checkpoint==null)return VerifyUnchangedLegacyRepairBaseline(installDir,userSid,protocol);
      if(!VerifyRetainedLegacy(checkpoint,installDir,userSid,protocol))return false;
      return RollbackRetainedLegacy(checkpoint,installDir,workDir,userSid,protocol,expected);
    }
  }
}
