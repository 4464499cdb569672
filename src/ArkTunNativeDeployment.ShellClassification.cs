/*
 * Decides whether a running shell process has an acceptable identity and command line, pins and
 * re-checks the files and directories that identity rests on, and inspects or deletes a leftover
 * host.command file. ClassifyShellInvocation parses a shell's argument vector, which
 * ShellArguments reads from a live process, into a ShellIdentityDiagnostic. CleanFileInvocation
 * and CleanShellOrigin then judge that diagnostic and its origin. PinShellImage keeps handles open
 * on a file and every ancestor directory, and ConfirmShellPins later re-checks them in the same
 * root-first order. InspectOrClearOrphanedCommand runs only while a DeploymentLease holds the
 * static deploymentLeaseDepth above zero. It reports each step through its diagnostic.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

public static partial class ArkTunNativeDeployment
{
    private static readonly bool LegacySharedMigrationEnabled = false;
    private static readonly string[] OwnedServiceDisplayNames = new string[]{"Melvania TUN 服务"};
    readonly static string[] Allowed=new string[]{"tun_elevated_host.ps1","ElbeTec.exe","libspeed.dll","wintun.dll"};
    readonly static string[] Transient=new string[]{"host.status","host.command","host.core-state.command","host.core-state.status","host.lock","host.instance","host.pid","host.logs.out","host.owner.pid","host.protocol","Melvania.running","arknet.running","host.warmup.json","host.rollback.json"};
    readonly static string[] FreshResetDeadMarkers=new string[]{"core.pid","Melvania.running","arknet.running","host.protect","host.lock","host.pid","host.owner.pid","host.command","host.core-state.command"};
    readonly static string[] SpeedSnapshotFiles=new string[]{"SpeedTunService.exe","tun_elevated_host.ps1","libarknet.dll","libspeed.dll","wintun.dll"};
    readonly static string[] SpeedRuntimeSettings=new string[]{"host.data_path","host.log_enabled","host.log_expires_at","host.owner.claim.lock","host.startup.json","host.tls_insecure"};
    /// <summary>
    /// Starts as an empty array rather than null, so enumerating it before assignment yields no
    /// entries.
    /// </summary>
    private static OwnedReadOnlyAuxiliary[] ownedReadOnlyAuxiliaries=new OwnedReadOnlyAuxiliary[0];
    /// <summary>
    /// Records one entry per stage run, in completion order, and prints them as a single JSON line
    /// followed by the detail output.
    /// </summary>
    internal sealed class DeploymentTimings {
        private readonly ArkTunDeploymentDetails details = new ArkTunDeploymentDetails();
        private readonly System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>> stages=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>();
        /// <summary>
        /// The entry is appended in the finally block, so failed stages are recorded with success
        /// false. Nested runs append the inner stage before the outer one. On failure the stage is
        /// written into exc.Data only if no inner stage already set it, so the innermost failing
        /// stage is reported. For example, "install" wrapping a failing "copy" leaves
        /// ArkTunFailureStage as "copy".
        /// </summary>
        internal T Run<T>(string stage,Func<T> operation) {
            var sw=Stopwatch.StartNew(); bool ok=false;
            try{using(details.Begin(stage)){var result=operation();ok=true;return result;}}
            catch(Exception exc){if(!exc.Data.Contains("ArkTunFailureStage"))exc.Data["ArkTunFailureStage"]=stage;throw;}
            finally{stages.Add(new System.Collections.Generic.Dictionary<string,object>{{"stage",stage},{"durationMs",sw.ElapsedMilliseconds},{"success",ok}});}
        }
        /// <summary>
        /// Wraps the action in a generic call that returns a dummy 0, so both overloads share the
        /// timing and failure tagging.
        /// </summary>
        internal void Run(string stage,Action operation){Run<int>(stage,delegate(){operation();return 0;});}
        internal void Write() {
            // Serialization failures are swallowed, so a timing problem never prevents
            // details.Write from running.
            try{Console.WriteLine("ARK_TUN_DEPLOYMENT_TIMINGS|"+new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string,object>{{"schema",1},{"stages",stages.ToArray()}}));}catch(Exception){}
            details.Write();
        }
    }
    /// <summary>
    /// Derives from IOException, so handlers that catch IOException also catch this deferral along
    /// with its Details map.
    /// </summary>
    public sealed class InstallPreparationDeferredException : System.IO.IOException {
        public readonly System.Collections.Generic.Dictionary<string,object> Details;
        public InstallPreparationDeferredException(System.Collections.Generic.Dictionary<string,object> details):base("TUN_INSTALL_PREPARATION_BUSY"){Details=details;}
    }
    /// <summary>
    /// Raises the static deploymentLeaseDepth on construction and lowers it exactly once. The
    /// disposed flag makes repeated Dispose calls no-ops. The decrement sits in a finally block, so
    /// it happens even if releasing the mutexes throws.
    /// </summary>
    private sealed class DeploymentLease : IDisposable {
        private readonly System.Collections.Generic.List<System.Threading.Mutex> mutexes; private bool disposed;
        internal DeploymentLease(System.Collections.Generic.List<System.Threading.Mutex> value) { mutexes = value; ArkTunNativeDeployment.deploymentLeaseDepth++; }
        public void Dispose() { if (disposed) return; disposed = true; try { ArkTunNativeDeployment.ReleaseDeploymentMutexes(mutexes); } finally { ArkTunNativeDeployment.deploymentLeaseDepth--; } }
    }
    /// <summary>
    /// Case-insensitive substring test against a fixed list. Any single hit counts, so
    /// "C:\x\TUN_ELEVATED_HOST.PS1" matches, and so does any longer string that merely contains one
    /// of the names.
    /// </summary>
    private static bool LegacyShellIndicator(string value) { foreach (var item in new string[]{"tun_elevated_host.ps1",ServiceName,LegacySharedServiceName,LegacyServiceName,CoreLibrary,"libarknet","ArkNetNative","host.command","host.lock","host.protect","Melvania.running","arknet.running"}) if (value.IndexOf(item,StringComparison.OrdinalIgnoreCase)>=0)return true; return false; }
    internal sealed partial class InstallationIdleDiagnostic {
        /// <summary>
        /// Until Block is called, reason stays probeFailed and stage stays deploymentLock. Every
        /// entry in Stages starts as notExecuted through the constructor.
        /// </summary>
        private bool observed; private string marker; private readonly System.Collections.Generic.Dictionary<string,long> durations=new System.Collections.Generic.Dictionary<string,long>(); private readonly System.Collections.Generic.Dictionary<string,string> statuses=new System.Collections.Generic.Dictionary<string,string>(); private InstallationIdleReason reason=InstallationIdleReason.probeFailed; private string stage="deploymentLock";
        internal ControlledInstallUpgradeDiagnostic ControlledUpgrade;
        internal InstallationPreflightDiagnostic Preflight;
        internal OrphanedCommandDiagnostic OrphanedCommand;
        internal InstallationIdleDiagnostic() { foreach (string known in Stages) statuses[known]="notExecuted"; }
        internal void Block(InstallationIdleReason value,string failedStage,string markerName=null){observed=true;reason=value;stage=failedStage;marker=markerName;}
    }
    /// <summary>
    /// Returns true only when the whole argument vector parses as a recognised invocation with no
    /// legacy marker, filling the diagnostic as it goes. The first argument must equal the image
    /// file name, with or without its extension, or be a drive-absolute path that resolves to
    /// actualImage. With actualImage ending in powershell.exe, both "PowerShell.EXE" and
    /// "powershell" pass, while ".\powershell.exe" fails.
    /// </summary>
    internal static bool ClassifyShellInvocation(string[] arguments,string actualImage,ShellIdentityDiagnostic diagnostic) {
        if(arguments==null||arguments.Length==0) return false;
        string first=arguments[0];
        string imageName=Path.GetFileName(actualImage);
        if (!string.Equals(first, imageName, StringComparison.OrdinalIgnoreCase) && !string.Equals(first, Path.GetFileNameWithoutExtension(imageName), StringComparison.OrdinalIgnoreCase)) {
            if (!HasDriveAbsoluteShellPath(first) || !string.Equals(Full(first), actualImage, StringComparison.OrdinalIgnoreCase)) return false; }
        // Stays interactive unless a later switch changes it. A vector with no file or command
        // switch finishes as interactive or server.
        diagnostic.Invocation="interactive";
        // Any empty argument rejects the vector. Each argument is checked for legacy names before
        // its switch is matched in lower case. Value-taking switches need a non-empty next
        // argument, and that value is also checked for legacy names. An unknown switch rejects: in
        // server mode it sets Reason to unsupportedShellMode, otherwise Invocation becomes
        // unavailable.
        for(int i=1;i<arguments.Length;i++){string value=arguments[i];if(String.IsNullOrEmpty(value))return false;if(LegacyShellIndicator(value)){diagnostic.LegacyDetected=true;diagnostic.Reason="legacyInvocation";return false;}string l=value.ToLowerInvariant();
            if(l=="-version"||l=="-v"){if(++i>=arguments.Length||!System.Text.RegularExpressions.Regex.IsMatch(arguments[i],"^[0-9]+(?:\\.[0-9]+){0,2}$"))return false;}
            else if(l=="-s"||l=="-servermode"){diagnostic.Invocation="server";}else if(l=="-noprofile"||l=="-nop"){diagnostic.NoProfile=true;}else if(l=="-noninteractive"||l=="-noni"){diagnostic.NonInteractive=true;}else if(l=="-nologo"||l=="-nol"||l=="-noexit"||l=="-noe"||l=="-sta"||l=="-mta"){ }else if(l=="-executionpolicy"||l=="-ep"||l=="-windowstyle"||l=="-w"||l=="-inputformat"||l=="-outputformat"||l=="-workingdirectory"||l=="-wd"){if(++i>=arguments.Length||String.IsNullOrEmpty(arguments[i]))return false;if(LegacyShellIndicator(arguments[i])){diagnostic.LegacyDetected=true;diagnostic.Reason="legacyInvocation";return false;}}
            else if(l=="-file"||l=="-f"||l=="-command"||l=="-c"||l=="-encodedcommand"||l=="-enc"||l=="-ec"||l=="-e"){if(diagnostic.Invocation=="server")return false;diagnostic.Invocation=l=="-file"||l=="-f"?"file":(l=="-command"||l=="-c"?"command":"encodedCommand");if(++i>=arguments.Length||String.IsNullOrEmpty(arguments[i]))return false;if(diagnostic.Invocation=="file")diagnostic.ScriptPath=arguments[i];if(diagnostic.Invocation=="encodedCommand"){if(i!=arguments.Length-1)return false;try{string decoded=new UnicodeEncoding(false,false,true).GetString(Convert.FromBase64String(arguments[i]));if(LegacyShellIndicator(decoded)){diagnostic.LegacyDetected=true;diagnostic.Reason="legacyInvocation";return false;}}catch(Exception){return false;}}for(;i<arguments.Length;i++){if(LegacyShellIndicator(arguments[i])){diagnostic.LegacyDetected=true;diagnostic.Reason="legacyInvocation";return false;}}return true;}
            else {if(diagnostic.Invocation=="server")diagnostic.Reason="unsupportedShellMode"; else diagnostic.Invocation="unavailable";return false;} }
        // Reached only when no file or command switch appeared.
        return true;
    }
    /// <summary>
    /// Opens the file and every ancestor directory, root first, and verifies each handle before
    /// adding it to pins. A handle that fails verification is disposed here and the exception
    /// propagates, while handles already added stay in pins for the caller to dispose. For
    /// C:\Windows\System32\cmd.exe the pins are C:\, C:\Windows, C:\Windows\System32 and cmd.exe,
    /// four handles in all.
    /// </summary>
    private static void PinShellImage(string path,System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> pins) {
        var directories=new System.Collections.Generic.Stack<string>();
        // The walk runs from the leaf upward, and the stack reverses it, so pops yield the root
        // first.
        for(DirectoryInfo directory=new DirectoryInfo(Path.GetDirectoryName(path));directory!=null;directory=directory.Parent)directories.Push(directory.FullName);
        while(directories.Count!=0){string directory=directories.Pop();var directoryHandle=OrphanOpen(directory,0x80u,3u,IntPtr.Zero,3u,0x2200080u,IntPtr.Zero);try{AssertShellHandle(directoryHandle,directory,true);AssertShellAcl(directory,true);pins.Add(directoryHandle);}catch{directoryHandle.Dispose();throw;}}
        var image=OrphanOpen(path,0x80000080u,1u,IntPtr.Zero,3u,0x2200080u,IntPtr.Zero);
        try{AssertShellHandle(image,path,false);AssertShellAcl(path,false);pins.Add(image);}catch{image.Dispose();throw;}
    }
    /// <summary>
    /// Rejects an invalid handle, a failed info query, a set 0x400 attribute bit, a directory flag
    /// that differs from the expected kind, or a file with no links. It then requires the handle's
    /// final path, with the \\?\ prefix removed, to match expected case-insensitively.
    /// </summary>
    private static void AssertShellHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,string expected,bool directory) {
        OrphanFileInfo info;
        if(handle.IsInvalid||!OrphanInfo(handle,out info)||(info.Attributes&0x400u)!=0||((info.Attributes&0x10u)!=0)!=directory||(!directory&&info.Links==0))throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
        // A returned length of zero, or one not below the 32768-character buffer, counts as
        // failure rather than a truncated path.
        var value=new System.Text.StringBuilder(32768);uint length=OrphanFinalPath(handle,value,(uint)value.Capacity,0);string actual=value.ToString();if(actual.StartsWith(@"\\?\",StringComparison.Ordinal))actual=actual.Substring(4);
        // Trailing backslashes are trimmed on both sides, so a drive root such as "C:\" compares
        // as "C:".
        if(length==0||length>=(uint)value.Capacity||!String.Equals(actual.TrimEnd(new char[]{'\\'}),expected.TrimEnd(new char[]{'\\'}),StringComparison.OrdinalIgnoreCase))throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
    }
    /// <summary>
    /// Returns systemPowerShell only for the "powershell" token at the System32 or SysWOW64
    /// powershell.exe path. Returns programFilesPwsh only for the "pwsh" token with pwsh.exe
    /// exactly one directory below ProgramFiles\PowerShell, for example C:\Program
    /// Files\PowerShell\7\pwsh.exe. Everything else is otherPath.
    /// </summary>
    private static string ShellImageClass(string actual,string shell) {
        string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string nativeShell=Path.Combine(windows,"System32","WindowsPowerShell","v1.0","powershell.exe");
        string wowShell=Path.Combine(windows,"SysWOW64","WindowsPowerShell","v1.0","powershell.exe");
        if(shell=="powershell"&&(String.Equals(actual,nativeShell,StringComparison.OrdinalIgnoreCase)||String.Equals(actual,wowShell,StringComparison.OrdinalIgnoreCase)))return "systemPowerShell";
        string pwshRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"PowerShell");
        string versionDirectory=Path.GetDirectoryName(actual);
        if(shell=="pwsh"&&String.Equals(Path.GetFileName(actual),"pwsh.exe",StringComparison.OrdinalIgnoreCase)&&String.Equals(Path.GetDirectoryName(versionDirectory),pwshRoot,StringComparison.OrdinalIgnoreCase))return "programFilesPwsh";
        return "otherPath";
    }
    /// <summary>
    /// Needs a letter, a colon and a separator: "C:\x" and "c:/x" pass, while "C:x",
    /// "\\server\share" and relative paths fail.
    /// </summary>
    private static bool HasDriveAbsoluteShellPath(string path) {
        if(path==null||path.Length<3)return false;
        bool letter=(path[0]>='A'&&path[0]<='Z')||(path[0]>='a'&&path[0]<='z');
        return letter&&path[1]==':'&&(path[2]=='\\'||path[2]=='/');
    }
    /// <summary>
    /// Unlike ShellImageClass, this accepts pwsh.exe in any drive-absolute directory.
    /// </summary>
    internal static bool IsAdditionalPwshLayout(string image,string shell){return shell=="pwsh"&&HasDriveAbsoluteShellPath(image)&&String.Equals(Path.GetFileName(image),"pwsh.exe",StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// A failed query, an empty result, or a result that fills the whole buffer throws. The path is
    /// normalised through Full before it is returned.
    /// </summary>
    private static string ShellImagePath(IntPtr process){var sb=new System.Text.StringBuilder(32768);uint size=(uint)sb.Capacity;if(!QueryFullProcessImageName(process,0,sb,ref size)||size==0||size>=(uint)sb.Capacity)throw new IOException("TUN_SHELL_IMAGE_UNAVAILABLE");return Full(sb.ToString());}
    /// <summary>
    /// The first call only learns the required size, which must be at least one AuxiliaryUnicode
    /// and at most 131072 bytes. After the second call, Length is treated as a byte count: it must
    /// be even and non-zero, and the buffer must lie inside the allocated block. Length/2
    /// characters are then split by CommandLineToArgvW into 1 to 4096 arguments, and both
    /// allocations are freed on every path.
    /// </summary>
    private static string[] ShellArguments(IntPtr process){uint required;AuxiliaryCommandLine(process,60,IntPtr.Zero,0,out required);if(required<System.Runtime.InteropServices.Marshal.SizeOf(typeof(AuxiliaryUnicode))||required>131072)throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");IntPtr raw=System.Runtime.InteropServices.Marshal.AllocHGlobal((int)required);try{uint returned;if(AuxiliaryCommandLine(process,60,raw,required,out returned)!=0||returned>required)throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");AuxiliaryUnicode text=(AuxiliaryUnicode)System.Runtime.InteropServices.Marshal.PtrToStructure(raw,typeof(AuxiliaryUnicode));long offset=text.Buffer.ToInt64()-raw.ToInt64();if((text.Length&1)!=0||text.Length==0||offset<0||offset+text.Length>required)throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");int count;IntPtr args=CommandLineToArgvW(System.Runtime.InteropServices.Marshal.PtrToStringUni(text.Buffer,text.Length/2),out count);if(args==IntPtr.Zero||count<1||count>4096)throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");try{string[] result=new string[count];for(int i=0;i<count;i++)result[i]=System.Runtime.InteropServices.Marshal.PtrToStringUni(System.Runtime.InteropServices.Marshal.ReadIntPtr(args,i*IntPtr.Size));return result;}finally{LocalFree(args);}}finally{System.Runtime.InteropServices.Marshal.FreeHGlobal(raw);}}
    /// <summary>
    /// Rejects the process if it has exited or its start time differs from creation, so a different
    /// process that reused the id is not inspected. Any module named CoreLibrary or
    /// LegacyCoreLibrary yields "loaded".
    /// </summary>
    private static string ShellModules(int pid,long creation){using(var p=Process.GetProcessById(pid)){if(p.HasExited||p.StartTime.ToUniversalTime().ToFileTimeUtc()!=creation)throw new IOException("TUN_SHELL_PROCESS_CHANGED");foreach(ProcessModule module in p.Modules){string name=Path.GetFileName(module.FileName);if(String.Equals(name,CoreLibrary,StringComparison.OrdinalIgnoreCase)||String.Equals(name,LegacyCoreLibrary,StringComparison.OrdinalIgnoreCase))return"loaded";}return"notObserved";}}
    /// <summary>
    /// Ordinal, element-by-element comparison; a null on either side or a length difference gives
    /// false.
    /// </summary>
    private static bool SameShellArguments(string[] left,string[] right){if(left==null||right==null||left.Length!=right.Length)return false;for(int i=0;i<left.Length;i++)if(left[i]!=right[i])return false;return true;}
    private static readonly System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>> shellInspectionHistory=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>();
    /// <summary>
    /// Requires the same identity as CleanFileInvocation, but accepts only a drive-absolute script
    /// path and does no per-component validation.
    /// </summary>
    internal static bool LegacyFenceShellCandidate(ShellIdentityDiagnostic diagnostic) {
        return diagnostic.Token == "system" && diagnostic.Image == "systemPowerShell" && diagnostic.Module == "notObserved" && !diagnostic.LegacyDetected && diagnostic.NoProfile && diagnostic.Invocation == "file" && HasDriveAbsoluteShellPath(diagnostic.ScriptPath);
    }
    /// <summary>
    /// A drive-absolute path loses its "C:\" prefix. A relative path may drop one leading ".\" and
    /// must then be a bare file name. The remainder must end in .ps1, be at most 1024 characters,
    /// and contain only ordinary components. "C:\tools\run.ps1" and ".\run.ps1" pass, while
    /// "sub\run.ps1", "C:\a\..\b.ps1" and "C:\a\\b.ps1" fail.
    /// </summary>
    internal static bool CleanFileInvocation(ShellIdentityDiagnostic diagnostic) {
        if(diagnostic.Token!="system"||diagnostic.Image!="systemPowerShell"||diagnostic.Module!="notObserved"||diagnostic.LegacyDetected||!diagnostic.NoProfile||diagnostic.Invocation!="file"||diagnostic.ScriptPath==null)return false;
        string value=diagnostic.ScriptPath;
        if(HasDriveAbsoluteShellPath(value)){
            value=value.Substring(3);
        }else{
            if(value.StartsWith(".\\", StringComparison.Ordinal))value=value.Substring(2);
            if(value.IndexOfAny(new char[]{'\\','/'})>=0)return false;
        }
        if(!value.EndsWith(".ps1",StringComparison.OrdinalIgnoreCase)||value.Length>1024)return false;
        foreach(string component in value.Split(new char[]{'\\','/'}))if(component.Length==0||component=="."||component==".."||component.EndsWith(".")||component.EndsWith(" ")||component.IndexOfAny(Path.GetInvalidFileNameChars())>=0)return false;
        return true;
    }
    /// <summary>
    /// An absolute script on a drive whose type is 3 is pinned and returned. Otherwise the origin
    /// must be the parent process: a running cmd.exe under the system token that was created before
    /// the child. On success the parent handle passes to retainedParent, which the caller must
    /// close. parentProcess is zeroed so the finally block leaves it open. Any failure returns null.
    /// </summary>
    private static string CleanShellOrigin(IntPtr child,long created,ShellIdentityDiagnostic d,System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> pins,out IntPtr retainedParent,out string parentToken) {
        retainedParent=IntPtr.Zero;parentToken=null;
        if(!CleanFileInvocation(d))return null;
        if(HasDriveAbsoluteShellPath(d.ScriptPath)){
            // The drive-type check runs before anything is opened, so a script on another drive
            // type is refused without pinning.
            if(ShellDriveType(Path.GetPathRoot(d.ScriptPath))!=DriveFixed)return null;
            // Any failure in Full or pinning returns null. Handles pinned before the failure
            // remain in pins for the caller.
            try{string fileScript=Full(d.ScriptPath);PinShellImage(fileScript,pins);return fileScript;}catch(Exception){return null;}
        }
        try {
            ControlledProcessBasic basic;uint returned;
            uint basicSize=(uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(ControlledProcessBasic));
            // The query must succeed and fill exactly one ControlledProcessBasic. The parent id
            // must be positive, fit in an int, and differ from the child's own id.
            if (NtQueryInformationProcess(child,0,out basic,basicSize,out returned)!=0||returned!=basicSize||basic.ParentId.ToInt64()<=0||basic.ParentId.ToInt64()>int.MaxValue||basic.ParentId==basic.ProcessId)return null;
            IntPtr parentProcess=OpenProcess(0x101000u,false,basic.ParentId.ToInt32());if(parentProcess==IntPtr.Zero)return null;
            try {
                long pc,pe,pk,pu;
                // The parent must have been created strictly before the child, so an id now held
                // by a process started later is refused.
                if (!GetProcessTimes(parentProcess,out pc,out pe,out pk,out pu)||pc<=0||pc>=created||WaitForSingleObject(parentProcess,0)!=258u)return null;
                ShellPrimaryToken parentPrimary=ReadShellPrimaryToken(parentProcess);if(parentPrimary.Identity!="system")return null;
                string parent=ShellImagePath(parentProcess);
                string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Compares through SameMigrationPath against both the System32 and SysWOW64
                // cmd.exe locations.
                bool nativeCmd=SameMigrationPath(parent,Path.Combine(windows,"System32","cmd.exe"))||SameMigrationPath(parent,Path.Combine(windows,"SysWOW64","cmd.exe"));
                if(!nativeCmd)return null;
                // The parent image is pinned before the handle changes hands. If pinning throws,
                // the finally block closes the handle and the outer catch returns null.
                PinShellImage(parent,pins);retainedParent=parentProcess;parentProcess=IntPtr.Zero;parentToken=parentPrimary.Fingerprint;return parent;
            } finally { if(parentProcess!=IntPtr.Zero)CloseHandle(parentProcess); }
        } catch(Exception){return null;}
    }
    /// <summary>
    /// Re-checks pins produced by PinShellImage for the same image, in the same root-first order.
    /// The count must be the ancestor count plus one, so a list also holding another path's pins
    /// throws TUN_SHELL_IMAGE_CHANGED. For cmd.exe under C:\Windows\System32 exactly four pins are
    /// expected.
    /// </summary>
    private static void ConfirmShellPins(string image,System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> pins) {
        var directories=new System.Collections.Generic.Stack<string>();
        for(DirectoryInfo directory=new DirectoryInfo(Path.GetDirectoryName(image));directory!=null;directory=directory.Parent)directories.Push(directory.FullName);
        if(pins.Count!=directories.Count+1)throw new IOException("TUN_SHELL_IMAGE_CHANGED");
        int index=0;while(directories.Count!=0){string directory=directories.Pop();AssertShellHandle(pins[index++],directory,true);AssertShellAcl(directory,true);}
        AssertShellHandle(pins[index],image,false);AssertShellAcl(image,false);
    }
    /// <summary>
    /// Stricter than AssertShellHandle, which only needs a non-zero link count for files, and it
    /// throws its own error code.
    /// </summary>
    private static void AssertOrphanHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,string expected,bool directory) {
        OrphanFileInfo info;
        // Orphaned command cleanup admits only a single-link regular file no
        // larger than 64 bytes.
        if(handle.IsInvalid||!OrphanInfo(handle,out info)||(info.Attributes&0x400u)!=0||((info.Attributes&0x10u)!=0)!=directory||(!directory&&(info.Links!=1||info.SizeHigh!=0||info.SizeLow>64)))throw new IOException("TUN_ORPHAN_COMMAND_IDENTITY_UNAVAILABLE");
        var value=new System.Text.StringBuilder(32768);uint length=OrphanFinalPath(handle,value,(uint)value.Capacity,0);string actual=value.ToString();if(actual.StartsWith(@"\\?\",StringComparison.Ordinal))actual=actual.Substring(4);
        if(length==0||length>=(uint)value.Capacity||!String.Equals(actual.TrimEnd(new char[]{'\\'}),expected.TrimEnd(new char[]{'\\'}),StringComparison.OrdinalIgnoreCase))throw new IOException("TUN_ORPHAN_COMMAND_IDENTITY_UNAVAILABLE");
    }
    /// <summary>
    /// Throws instead of returning false, so the diagnostic stage that calls it is recorded as
    /// failed. With no fencedShellCheck, InstallationShellCandidatesExcluded decides the shell
    /// condition.
    /// </summary>
    private static void OrphanCommandIdleProof(string workDir,IInstallationIdleProbe probe,Func<bool> fencedShellCheck) {
        if(!probe.ServiceStoppedOrAbsent()||!InstallationNativeCandidatesAbsent(probe)||!(fencedShellCheck==null?InstallationShellCandidatesExcluded(probe):fencedShellCheck()))throw new IOException("TUN_ORPHAN_COMMAND_BUSY");
        // host.command is absent from this list because it is the file under inspection.
        foreach(string marker in new string[]{"host.lock","host.pid","host.owner.pid","host.protect","Melvania.running","arknet.running"})if(probe.MarkerExists(workDir,marker))throw new IOException("TUN_ORPHAN_COMMAND_BUSY");
    }
    /// <summary>
    /// With no host.command, idleness is decided by InstallationIdle. Otherwise only a read-only
    /// inspection that ends in success counts, and that inspection itself fails without a held
    /// deployment lease.
    /// </summary>
    private static bool VerifiedIdleRepairWorkspace(string workDir,IInstallationIdleProbe probe,Func<bool> shellProof=null){
        if(!probe.MarkerExists(workDir,"host.command"))return InstallationIdle(workDir,probe,new InstallationIdleDiagnostic(),shellProof);
        OrphanedCommandDiagnostic diagnostic=new OrphanedCommandDiagnostic();InspectOrClearOrphanedCommand(workDir,probe,diagnostic,shellProof,true);return diagnostic.Outcome=="success";
    }
    internal static void ClearOrphanedCommandUnderDeploymentLock(string workDir,IInstallationIdleProbe probe,OrphanedCommandDiagnostic diagnostic,Func<bool> fencedShellCheck=null){InspectOrClearOrphanedCommand(workDir,probe,diagnostic,fencedShellCheck,false);}
    /// <summary>
    /// Before each stage, Outcome and Reason are set to the values that describe that stage
    /// failing. Because the catch below swallows every exception, those values remain as the
    /// result. For example, an unrecognised command leaves failed/commandNotSafeToDiscard. Pins are
    /// disposed in reverse order and DurationMs is set on every exit, early returns included.
    /// </summary>
    private static void InspectOrClearOrphanedCommand(string workDir,IInstallationIdleProbe probe,OrphanedCommandDiagnostic diagnostic,Func<bool> fencedShellCheck,bool readOnly) {
        var total=Stopwatch.StartNew();System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> pins=new System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle>();
        try {
            // Refuses to run unless a DeploymentLease is alive.
            if(deploymentLeaseDepth<=0){diagnostic.Outcome="failed";diagnostic.Reason="deploymentLockMissing";return;}
            diagnostic.Outcome="failed";diagnostic.Reason="presenceUnavailable";
            // A missing host.command is not a failure; the outcome becomes
            // notExecuted/notRequired.
            if(!diagnostic.Run("commandPresence",delegate(){return probe.MarkerExists(workDir,"host.command");})){diagnostic.Outcome="notExecuted";diagnostic.Reason="notRequired";return;}
            diagnostic.Outcome="failed";diagnostic.Reason="idleUnconfirmed";diagnostic.Run("initialIdleProof",delegate(){OrphanCommandIdleProof(workDir,probe,fencedShellCheck);return 0;});
            var leaf=diagnostic.Run("pinCommand",delegate(){
                var directories=new System.Collections.Generic.Stack<string>();
                for(DirectoryInfo directory=new DirectoryInfo(workDir);directory!=null;directory=directory.Parent)directories.Push(directory.FullName);
                // Each directory handle is added to pins before it is asserted, so a failing
                // handle is still disposed by the outer finally.
                while(directories.Count!=0){string directory=directories.Pop();var directoryHandle=OrphanOpen(directory,0x80u,3u,IntPtr.Zero,3u,0x2200000u,IntPtr.Zero);pins.Add(directoryHandle);AssertOrphanHandle(directoryHandle,directory,true);}
                string command=Path.Combine(workDir,"host.command");
                // Read-only and delete modes open host.command with different access masks. The
                // handle returned here is the one later read and, in delete mode, passed to
                // deleteCommand.
                Microsoft.Win32.SafeHandles.SafeFileHandle value=OrphanOpen(command,readOnly?0x80000080u:0x80010080u,0,IntPtr.Zero,3u,0x200080u,IntPtr.Zero);pins.Add(value);AssertOrphanHandle(value,command,false);return value;
            });
            diagnostic.Reason="commandNotSafeToDiscard";
            diagnostic.Run("readCommand",delegate(){
                // Asking for 65 bytes shows whether the content now exceeds the 64-byte limit
                // checked at open time. More than 64 bytes rejects.
                byte[] bytes=new byte[65];uint read;if(!OrphanRead(leaf,bytes,(uint)bytes.Length,out read,IntPtr.Zero)||read>64)throw new IOException("TUN_ORPHAN_COMMAND_UNREADABLE");
                // Strict UTF-8 decoding throws on invalid bytes. A leading BOM and surrounding
                // whitespace are removed.
                string value=new UTF8Encoding(false,true).GetString(bytes,0,(int)read).TrimStart('\uFEFF').Trim();
                // "REQUEST|12-345-6|STOP" reduces to "STOP". A malformed prefix, such as a first
                // field starting with 0, rejects as a pending intent.
                if(value.StartsWith("REQUEST|",StringComparison.Ordinal)){var match=System.Text.RegularExpressions.Regex.Match(value,"^REQUEST\\|[1-9][0-9]{0,9}-[0-9]{1,20}-[0-9]{1,10}\\|(EXIT|STOP|PING|TRAFFIC)$");if(!match.Success)throw new IOException("TUN_ORPHAN_COMMAND_PENDING_INTENT");value=match.Groups[1].Value;}
                // Only these four verbs may be discarded; "START" or any other text rejects.
                if(value!="EXIT"&&value!="STOP"&&value!="PING"&&value!="TRAFFIC")throw new IOException("TUN_ORPHAN_COMMAND_PENDING_INTENT");return 0;
            });
            diagnostic.Reason="idleChanged";
            // Idleness is proven a second time after the read, so a host started in the meantime
            // blocks the deletion.
            diagnostic.Run("confirmIdleProof",delegate(){OrphanCommandIdleProof(workDir,probe,fencedShellCheck);return 0;});
            if(readOnly){diagnostic.Outcome="success";diagnostic.Reason="verifiedOrphanedCommand";return;}
            diagnostic.Reason="deleteUnavailable";
            // Deletion goes through the handle opened in pinCommand rather than by reopening the
            // path.
            diagnostic.Run("deleteCommand",delegate(){int disposition=1;if(!OrphanDispose(leaf,4,ref disposition,(uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(int))))throw new IOException("TUN_ORPHAN_COMMAND_DELETE_UNAVAILABLE");return 0;});
            diagnostic.Outcome="success";diagnostic.Reason="orphanedStopOrReadOnlyCommandCleared";
        }
        catch(Exception){return;}
        finally{try{for(int index=pins.Count-1;index>=0;index--)pins[index].Dispose();}finally{diagnostic.DurationMs=total.ElapsedMilliseconds;}}
    }
}
