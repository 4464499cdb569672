/*
 * Builds a set of tagged strings saying which vendor products (Catalog.Companies plus "Speed") are
 * installed and whether their folders under Program Files or the machine data folder are still
 * used by Windows services, running processes or scheduled tasks. Read seeds the set from
 * Desktop.Services, reads uninstall registrations, resolves each service's image and ServiceDll,
 * checks running "<company>TunService" processes and walks the Task Scheduler tree. Each found
 * path goes through Reference, which adds "referenced:", "referenceReason:" and "directReference:"
 * entries. When a source cannot be read in full, Incomplete marks every owner as referenced
 * instead. The shared HashSet is the only state, so repeated findings collapse into one entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class MachineUse
{
    /// <summary>
    /// A service command line as reported by the SCM, plus whether its service type has the 0x20
    /// (SERVICE_WIN32_SHARE_PROCESS) bit.
    /// </summary>
    internal sealed class ConfiguredImage
    {
        internal readonly string Command;
        internal readonly bool Shared;
        internal ConfiguredImage(string command, bool shared = false)
        {
            Command = command;
            Shared = shared;
        }
    }
    private const string Uninstall = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
    private const string ServiceKey = "SYSTEM\\CurrentControlSet\\Services\\";

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManagerW(
        string machine,
        string database,
        uint access
    );
    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenServiceW(
        IntPtr manager,
        string service,
        uint access
    );
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfigW(
        IntPtr service,
        IntPtr config,
        int size,
        out int needed
    );
    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
    private static extern bool CloseServiceHandle(IntPtr handle);
    /// <summary>
    /// Mirrors the QUERY_SERVICE_CONFIGW layout; the pointer fields point into the same buffer that
    /// QueryServiceConfigW fills.
    /// </summary>
    private struct ServiceConfig
    {
        internal uint Type;
        internal uint Start;
        internal uint ErrorControl;
        internal IntPtr Image;
        internal IntPtr Group;
        internal uint Tag;
        internal IntPtr Dependencies;
        internal IntPtr Account;
        internal IntPtr Display;
    }

    /// <summary>
    /// Expands the path variables it knows, upper-cases the text and searches it for each owner's
    /// folder under both roots. %SYSTEMDRIVE% becomes the root of user.Machine without its
    /// backslash, so "C:\\" becomes "C:".
    /// </summary>
    internal static void Reference(Desktop user, HashSet<string> state, string value, string source)
    {
        if(string.IsNullOrEmpty(value)) return;
        string text = value.Replace('/', '\\').ToUpperInvariant()
            .Replace("%PROGRAMFILES%", user.ProgramFiles.ToUpperInvariant())
            .Replace("%PROGRAMW6432%", user.ProgramFiles.ToUpperInvariant())
            .Replace("%PROGRAMDATA%", user.Machine.ToUpperInvariant())
            .Replace("%ALLUSERSPROFILE%", user.Machine.ToUpperInvariant())
            .Replace("%SYSTEMDRIVE%", Path.GetPathRoot(user.Machine).TrimEnd(new[] { '\\' }).ToUpperInvariant());
        foreach(string company in Owners)
        {
            foreach(string root in new[] { user.ProgramFiles, user.Machine })
            {
                foreach(string folder in new[] { company, company + "SetupMaintenance" })
                {
                    string prefix = Path.Combine(root, folder).ToUpperInvariant();
                    // Starting at -1 makes the first IndexOf search begin at position 0; each
                    // later search resumes one character after the previous hit.
                    int at = -1;
                    while((at = text.IndexOf(prefix, at + 1, StringComparison.Ordinal)) >= 0)
                    {
                        int next = at + prefix.Length;
                        // A ".TUN-PREVIOUS-{" suffix counts as a match only for the plain company
                        // folder under user.Machine.
                        bool backupFolder = text.Substring(next).StartsWith(".TUN-PREVIOUS-{", StringComparison.Ordinal)
                            && Desktop.Same.Equals(root, user.Machine)
                            && Desktop.Same.Equals(folder, company);
                        // The prefix must end the text or be followed by a backslash, quote,
                        // space, tab, CR or LF. So "C:\\PROGRAM FILES\\ACME" matches "C:\\PROGRAM
                        // FILES\\ACME\\X.EXE" but not "C:\\PROGRAM FILES\\ACMETOOLS"; a partial
                        // hit just moves on to the next occurrence.
                        if(next != text.Length && "\\\"' \t\r\n".IndexOf(text[next]) < 0 && !backupFolder) continue;
                        Protect(state, company, source);
                        state.Add("directReference:" + company);
                        // Only a hit on the SetupMaintenance folder under Program Files also
                        // records a maintenance reason; either way the first accepted hit ends the
                        // search for this root and folder.
                        if(!Desktop.Same.Equals(root, user.ProgramFiles) || !Desktop.Same.Equals(folder, company + "SetupMaintenance")) break;
                        state.Add("maintenanceReason:" + company + ":" + source);
                        break;
                    }
                }
            }
        }
    }

    private static void Protect(HashSet<string> state, string owner, string reason)
    {
        state.Add("referenced:" + owner);
        state.Add("referenceReason:" + owner + ":" + reason);
    }

    /// <summary>
    /// Marks every owner as referenced, with a maintenance reason, so a source that could not be
    /// read counts as a reference rather than as absence.
    /// </summary>
    private static void Incomplete(HashSet<string> state, string kind)
    {
        foreach(string company in Owners)
        {
            Protect(state, company, "无法完整核对" + kind);
            state.Add("maintenanceReason:" + company + ":无法完整核对" + kind);
        }
    }

    /// <summary>
    /// A key that is itself a company name marks that company installed. For the two shared keys,
    /// the DisplayName is looked up in Catalog.Products. If it matches no product and is blank, all
    /// companies count as installed. A non-blank name that matches nothing adds nothing.
    /// </summary>
    internal static void Registered(HashSet<string> state, string key, string display)
    {
        if(Catalog.Companies.Contains(key, Desktop.Same)) { state.Add("installed:" + key); return; }
        if(Desktop.Same.Equals(key, "ShadowAccelerator") || Desktop.Same.Equals(key, "FangzhouARK"))
        {
            foreach(string company in (from product in Catalog.Products where product.Value.Contains(display, Desktop.Same) select product.Key).ToArray()) state.Add("installed:" + company);
            if((from product in Catalog.Products where product.Value.Contains(display, Desktop.Same) select product.Key).ToArray().Length == 0 && string.IsNullOrWhiteSpace(display))
                foreach(string legacy in Catalog.Companies) state.Add("installed:" + legacy);
        }
    }

    /// <summary>
    /// Probes only subkeys named after companies or the two shared keys; a missing Uninstall key is
    /// skipped without error.
    /// </summary>
    private static void ReadInstallations(RegistryKey hive, string relative, HashSet<string> state)
    {
        using(RegistryKey key = hive.OpenSubKey(relative))
        {
            if(key == null) return;
            foreach(string company in Catalog.Companies.Concat(new[] { "ShadowAccelerator", "FangzhouARK" }))
            {
                using(RegistryKey item = key.OpenSubKey(company))
                    if(item != null)
                        Registered(state, key: company, display: item.GetValue(
                            "DisplayName",
                            null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames
                        ) as string);
            }
        }
    }

    /// <summary>
    /// Reads a string value under the HKLM services key with query-only rights, leaving environment
    /// variables unexpanded. Returns null when the key is missing or the value is not a string.
    /// </summary>
    private static string ServiceRegistryValue(string relative, string value)
    {
        using(RegistryKey key = Registry.LocalMachine.OpenSubKey(
            ServiceKey + relative,
            RegistryKeyPermissionCheck.ReadSubTree,
            System.Security.AccessControl.RegistryRights.QueryValues
        ))
            return key == null ? null : key.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    internal const string UnknownImage = "unresolvedServiceImage:";

    /// <summary>
    /// Opens the SCM and the service with access 0x1 and reads the configuration into a fixed
    /// 8192-byte buffer. Failures throw Win32Exception; a missing service gives code 1060, which
    /// ServiceImages relies on. The handles and the buffer are released in reverse order.
    /// </summary>
    internal static ConfiguredImage ScmImage(string name)
    {
        IntPtr manager = OpenSCManagerW(null, null, 0x1);
        if(manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            IntPtr service = OpenServiceW(manager, name, 0x1);
            if(service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                IntPtr config = Marshal.AllocHGlobal(8192);
                try
                {
                    int needed;
                    if(!QueryServiceConfigW(service, config, 8192, out needed)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    ServiceConfig data = (ServiceConfig)Marshal.PtrToStructure(
                        config,
                        typeof(ServiceConfig)
                    );
                    // The image pointer must lie inside the buffer, past the fixed structure, and
                    // be 2-byte aligned. Otherwise reading it could run outside the allocation.
                    long offset = data.Image.ToInt64() - config.ToInt64();
                    if(offset < Marshal.SizeOf(typeof(ServiceConfig)) || offset >= 8192 || (offset & 1) != 0) throw new InvalidDataException();
                    // Searches for the UTF-16 terminator within the buffer; index is the character
                    // count. For example, a terminator at byte 40 from Image yields a 20-character
                    // string. If no terminator is found, the data is rejected.
                    for(int index = 0; index < (8192 - offset) / 2; index++)
                        if(Marshal.ReadInt16(data.Image, index * 2) == 0)
                            return new ConfiguredImage(
                                Marshal.PtrToStringUni(data.Image, index),
                                (data.Type & 0x20) != 0
                            );
                    throw new InvalidDataException();
                }
                finally { Marshal.FreeHGlobal(config); }
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// Formats an error for the reason text, e.g. a Win32Exception with code 5 gives "Win32 5", and
    /// HResult -1 gives "HRESULT 0xFFFFFFFF".
    /// </summary>
    private static string Code(Exception error)
    {
        Win32Exception win = error as Win32Exception;
        return win == null ? "HRESULT 0x" + error.HResult.ToString("X8") : "Win32 " + win.NativeErrorCode;
    }

    /// <summary>
    /// The whole value is upper-cased first, but the inserted paths keep their own case. Variables
    /// not listed stay as they are, so a later check for "%" flags them.
    /// </summary>
    private static string ExpandServiceLocations(Desktop user, string value)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return value.ToUpperInvariant()
            .Replace("%SYSTEMROOT%", windows)
            .Replace("%WINDIR%", windows)
            .Replace("%PROGRAMFILES%", user.ProgramFiles)
            .Replace("%PROGRAMW6432%", user.ProgramFiles)
            .Replace("%PROGRAMDATA%", user.Machine)
            .Replace("%ALLUSERSPROFILE%", user.Machine);
    }

    /// <summary>
    /// Accepts only a path with no variables and no short-name "~" that WindowsIO.Local accepts,
    /// that already equals its full path under Desktop.Same, and for which WindowsIO.Check returns
    /// the expected string without following links.
    /// </summary>
    private static bool KnownFile(string path)
    {
        return !path.Contains("%") && !path.Contains("~") && WindowsIO.Local(path)
            && Desktop.Same.Equals(path, Path.GetFullPath(path)) && WindowsIO.Check(path, follow: false) == "存在";
    }

    /// <summary>
    /// Matches a command line that starts with svchost.exe, quoted or not, with or without a
    /// directory, and is followed by whitespace or the end.
    /// </summary>
    private static readonly Regex Svchost = new Regex("^\\s*(?:\"(?:[^\"]*\\\\)?svchost\\.exe\"|(?:\\S*\\\\)?svchost\\.exe)(?:\\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 captures a quoted .exe path; group 2 lazily captures an unquoted one up to the first
    /// ".exe" followed by whitespace or the end. For example, "C:\\PROGRAM FILES\\A\\B.EXE -K X"
    /// gives "C:\\PROGRAM FILES\\A\\B.EXE" in group 2.
    /// </summary>
    private static readonly Regex Executable = new Regex("^\\s*(?:\"([^\"]+\\.exe)\"|([^\"]+?\\.exe))(?:\\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static void ServiceImages(Desktop user, HashSet<string> state, IEnumerable<string> names, Func<string, string> registryImage, Func<string, ConfiguredImage> scmImage, Func<string, string> serviceDll)
    {
        foreach(string name in names)
        {
            // Strips control characters and caps the name at 256 characters before it is put into
            // reason text.
            string display = new string(name.Where(character => !char.IsControl(character)).Take(256).ToArray());
            string image = null; ConfiguredImage configured = null;
            string registryReason = "无有效 ImagePath"; string scmReason = "无有效映像";
            try { image = registryImage(name); }
            catch(Exception error) { registryReason = Code(error); }
            // The SCM is asked only when the registry gave no usable ImagePath. Only an image that
            // came from the SCM is checked against the file system.
            if(string.IsNullOrWhiteSpace(image))
                try
                {
                    configured = scmImage(name);
                    image = configured.Command;
                    if(!string.IsNullOrWhiteSpace(image))
                    {
                        string expanded = ExpandServiceLocations(user, image);
                        Match matched = Executable.Match(expanded);
                        string target = matched.Groups[1].Success ? matched.Groups[1].Value : matched.Groups[2].Value;
                        if(expanded.Contains("%") || !KnownFile(target))
                            state.Add(UnknownImage + display + "（登记：" + registryReason + "，SCM：映像位置未能核实）");
                    }
                }
                catch(Win32Exception error)
                {
                    // Error 1060 while image is still null means the service no longer exists, so
                    // it is skipped without any entry.
                    if(image == null && error.NativeErrorCode == 1060) continue;
                    scmReason = Code(error);
                    // A non-blank image here means the failure came after the SCM answered, during
                    // the location check.
                    if(!string.IsNullOrWhiteSpace(image)) state.Add(UnknownImage + display + "（SCM 映像核验：" + scmReason + "）");
                }
                catch(Exception error)
                {
                    scmReason = Code(error);
                    if(!string.IsNullOrWhiteSpace(image)) state.Add(UnknownImage + display + "（SCM 映像核验：" + scmReason + "）");
                }
            // 0x20 is SERVICE_WIN32_SHARE_PROCESS. For shared or svchost services, whether the
            // image came from the registry or the SCM, the vendor code lives in ServiceDll, so
            // that path is checked as well.
            if(!string.IsNullOrWhiteSpace(image) && (configured != null && configured.Shared || Svchost.IsMatch(image)))
            {
                string svchostReason = null;
                try
                {
                    string module = serviceDll(name);
                    // A blank module gives an empty path, which Reference ignores. KnownFile then
                    // rejects it or throws, so a reason is recorded either way.
                    string path = string.IsNullOrWhiteSpace(module) ? "" : ExpandServiceLocations(user, module);
                    Reference(user, state, path, "Windows 服务 " + display + " 的 ServiceDll 引用该位置");
                    if(!KnownFile(path)) svchostReason = "模块路径未能核实";
                }
                catch(Exception error) { svchostReason = Code(error); }
                // The registry reason is added only when the SCM configuration was used.
                if(svchostReason != null) state.Add(UnknownImage + display + (configured == null ? "（" : "（登记：" + registryReason + "，") + "共享服务模块：" + svchostReason + "）");
            }
            // With no image from either source, one unresolved entry carries both reasons;
            // otherwise the raw command line is checked by Reference.
            if(string.IsNullOrWhiteSpace(image))
                state.Add(UnknownImage + display + "（登记：" + registryReason + "，SCM：" + scmReason + "）");
            else
                Reference(user, state, image, "Windows 服务 " + display + " 引用该位置");
        }
    }

    /// <summary>
    /// Frees the runtime callable wrappers created by the dynamic Task Scheduler calls; non-COM
    /// values are left alone.
    /// </summary>
    private static void Release(object value)
    {
        if(value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }

    /// <summary>
    /// Recursively walks Task Scheduler folders; the collections are 1-based. Any exception,
    /// including the depth limit or bad task XML, stops the walk and reaches Read's catch.
    /// </summary>
    private static void Tasks(
        dynamic folder,
        Desktop user,
        HashSet<string> state,
        int depth
    )
    {
        if(depth > 64) throw new IOException("计划任务目录层数过多。");
        // Flag 1 is TASK_ENUM_HIDDEN, so hidden tasks are included.
        dynamic tasks = folder.GetTasks(1);
        try
        {
            for(int index = 1, count = tasks.Count; index <= count; index++)
            {
                dynamic task = tasks.Item(index);
                try
                {
                    string definition = task.Xml;
                    // The task XML is parsed without a resolver, with DTDs prohibited and a
                    // 2,000,000-character cap.
                    XmlDocument document = new XmlDocument { XmlResolver = null };
                    using(StringReader text = new StringReader(definition))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.DtdProcessing = DtdProcessing.Prohibit;
                        settings.MaxCharactersInDocument = 2000000;
                        using(XmlReader reader = XmlReader.Create(text, settings))
                            document.Load(reader);
                    }
                    // Takes every child of each Exec action, such as command, arguments and
                    // working directory, matched by local name so the task namespace does not
                    // matter.
                    foreach(XmlNode node in document.SelectNodes("//*[local-name()='Actions']/*[local-name()='Exec']/*"))
                        Reference(user, state, node.InnerText, "计划任务引用该位置");
                }
                finally { Release(task); }
            }
        }
        finally { Release(tasks); }

        dynamic children = folder.GetFolders(0);
        try
        {
            for(int index = 1, count = children.Count; index <= count; index++)
            {
                dynamic child = children.Item(index);
                try { Tasks(child, user, state, depth + 1); }
                finally { Release(child); }
            }
        }
        finally { Release(children); }
    }

    /// <summary>
    /// Static initializers run in textual order; this array is ready before any method that uses it
    /// can run.
    /// </summary>
    private static readonly string[] Owners = Catalog.Companies.Concat(new[] { "Speed" }).ToArray();
    internal static HashSet<string> Read(Desktop user)
    {
        HashSet<string> state = Desktop.Services();
        // Takes a snapshot of the seeded service names, because ServiceImages adds to state while
        // it walks them and a HashSet cannot be changed during enumeration.
        string[] names = state.ToArray();
        try
        {
            // Reads the 64-bit view and then the 32-bit view. An exception anywhere skips the
            // remaining views and marks the data incomplete.
            foreach(RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using(RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using(RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, view))
        {
            ReadInstallations(machine, Uninstall, state);
            // Only loaded user hives named "S-1-…" are read; their "_Classes" companions are
            // skipped.
            foreach(string sid in users.GetSubKeyNames().Where(name => name.StartsWith("S-1-", StringComparison.Ordinal) && !name.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)))
                ReadInstallations(users, sid + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", state);
        }
        }
        catch(Exception) { Incomplete(state, "产品安装登记"); }

        ServiceImages(
            user,
            state,
            names,
            name => ServiceRegistryValue(name, "ImagePath"),
            ScmImage,
            name => ServiceRegistryValue(name + "\\Parameters", "ServiceDll")
        );

        // MainModule throws InvalidOperationException when the process has exited; that counts as
        // incomplete only if it is still running. A Win32Exception affects only this company.
        foreach(string company in Owners)
            foreach(Process process in Process.GetProcessesByName(company + "TunService"))
                using(process)
                    try { Reference(user, state, process.MainModule.FileName, "运行中的网络或维护进程正在使用此位置"); }
                    catch(InvalidOperationException)
                    {
                        if(!process.HasExited) Incomplete(state, "维护进程位置");
                    }
                    catch(Win32Exception)
                    {
                        Protect(state, company, "无法核对网络或维护进程位置");
                        state.Add("maintenanceReason:" + company + ":无法核对维护进程位置");
                    }

        try
        {
            // Task Scheduler 2.0 through COM; Connect with no arguments targets the local machine,
            // and the walk starts at the root folder.
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID(
                "Schedule.Service",
                throwOnError: true
            ));
            try
            {
                service.Connect();
                dynamic folder = service.GetFolder("\\");
                try { Tasks(folder, user, state, 0); }
                finally { Release(folder); }
            }
            finally { Release(service); }
        }
        catch(Exception) { Incomplete(state, "本机计划任务"); }
        return state;
    }
}
