/*
 * Registers, repairs and removes one product's per-user Uninstall entry, cleans its Run values,
 * and stops the product's processes so an elevated installer or uninstaller can work on its files.
 * Each public entry point first demands administrator rights. Registry work then runs under a
 * global mutex keyed by the normalized user SID and goes through IRegistry, so a test double can
 * stand in for UserRegistry. Caller paths pass through Full and ValidateDirectory, and an entry is
 * changed only when its InstallLocation, DisplayName and uninstall commands all match the
 * directory. Process stopping snapshots one session through WMI, adds WebView2 children of chosen
 * processes, reopens each one to confirm its identity, then terminates them within one shared
 * five-second budget.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

public static class ArkUninstallMaintenance
{
    /// <summary>
    /// Serves as the subkey name under the Uninstall root and as the folder name under the
    /// product's known folder; Key accepts it along with LegacyKeys and FreshResetExtraKeys and
    /// throws on any other name.
    /// </summary>
    const string CurrentKey = "Melvania";
    /// <summary>
    /// Marker file that ProductDirectory requires beside the executable; LegacyStampName is checked
    /// only when this file is absent, and either one must hold just "1".
    /// </summary>
    const string StampName = "Melvania.install.ok";
    const string LegacyStampName = "syrevia.install.ok";
    const string ExeName = "Melvania.exe";
    const string DisplayName = "黑潮加速器";
    /// <summary>
    /// When true, ValidateDirectory also rejects the per-product data folder, and
    /// WebViewDirectories accepts the nested CurrentKey\CurrentKey\WebView2 layout.
    /// </summary>
    static readonly bool UnifiedStorage = true;
    const string LocalAppDataFolder = "F1B32785-6FBA-4FCF-9D55-7B8E7F157091";
    const uint KnownFolderDontVerify = 0x00004000;
    const uint PROCESS_TERMINATE = 0x00000001;
    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
    const uint PROCESS_SYNCHRONIZE = 0x00100000;
    const uint WAIT_TIMEOUT = 258;
    static readonly string[] LegacyKeys = new string[]{};
    static readonly string[] FreshResetExtraKeys = new string[0];
    static readonly string[] OwnedDisplayNames = new string[]{"Melvania"};
    /// <summary>
    /// A Run entry is kept when its executable sits in a folder named by one of these entries, or
    /// when that folder holds a "&lt;OtherBrandKeys&gt;.install.ok" stamp.
    /// </summary>
    static readonly string[] OtherBrandNames = new string[]{"暗影加速器","Dorlaria","SS测试","SS测试1","安心加速器","本地联调","光梭加速器","ARK方舟","abc测试"};
    static readonly string[] OtherBrandKeys = new string[]{"SelraRio","Dorlaria","SelraRioHaHaBan","SelraRioXingZhengBan","JaltaNix","AbcCeShi","SSCeShi","SSCeShi1","BenDiLianTiao"};
    const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    const string RunRoot = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static readonly string[] MainNames = new string[]{"Melvania.exe"};
    /// <summary>
    /// Subfolders of the product root that are left alone: when the product root itself is being
    /// processed, processes whose image lies in them are not stopped and their contents are not
    /// reparse-checked.
    /// </summary>
    static readonly string[] ProductChildren = new string[]{"TunService","TunService-Staging","TunBootstrap"};

    /// <summary>
    /// Store of Uninstall entries addressed by user SID and subkey name; every caller treats a null
    /// result from Read as "no entry".
    /// </summary>
    internal interface IRegistry
    {
        Dictionary<string, object> Read(string sid, string key);
        void Write(string sid, string key, Dictionary<string, object> values);
        void UpdateVersion(string sid, string key, string version);
        void Delete(string sid, string key);
    }
    /// <summary>
    /// Optional extra store for Run values; UnregisterForFreshResetCore cleans Run values only when
    /// the IRegistry it receives also implements this interface.
    /// </summary>
    internal interface IRunRegistry
    {
        Dictionary<string, string> ReadRunValues(string sid);
        void DeleteRunValue(string sid, string valueName);
    }

    /// <summary>
    /// Reaches another user's hive through HKEY_USERS in a fixed registry view, which lets an
    /// elevated process edit entries for the SID it is given. Each call opens and disposes its own
    /// keys, so no handle outlives a method.
    /// </summary>
    sealed class UserRegistry : IRegistry, IRunRegistry
    {
        readonly RegistryView view;
        /// <summary>
        /// The default view is the 64-bit view on a 64-bit OS and the 32-bit view otherwise;
        /// UnregisterForFreshReset builds both views explicitly.
        /// </summary>
        internal UserRegistry() : this(Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32) { }
        internal UserRegistry(RegistryView view) { this.view = view; }
        RegistryKey Users()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.Users, view);
        }
        /// <summary>
        /// The SID is normalized by Sid first, so a malformed SID fails before any key opens; a
        /// hive that is not loaded under HKEY_USERS makes OpenSubKey return null, which becomes an
        /// IOException.
        /// </summary>
        static RegistryKey UserHive(RegistryKey users, string sid)
        {
            RegistryKey key = users.OpenSubKey(ArkUninstallMaintenance.Sid(sid), false);
            if (key == null) throw new IOException("UNINSTALL_USER_HIVE_UNAVAILABLE");
            return key;
        }
        /// <summary>
        /// Keeps every caller inside the Uninstall root. Only CurrentKey and the names in
        /// LegacyKeys and FreshResetExtraKeys pass, so a caller cannot send a relative path such as
        /// "..\Run" as a key.
        /// </summary>
        static string Key(string key)
        {
            if (key != CurrentKey && Array.IndexOf(LegacyKeys, key) < 0 && Array.IndexOf(FreshResetExtraKeys, key) < 0) throw new IOException("UNINSTALL_INVALID_REGISTRY_KEY");
            return UninstallRoot + "\\" + key;
        }
        public Dictionary<string, object> Read(string sid, string key)
        {
            using (RegistryKey users = Users())
            using (RegistryKey hive = UserHive(users, sid))
            using (RegistryKey item = hive.OpenSubKey(Key(key), RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues))
            {
                if (item == null) return null;
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Only this fixed set of values is copied. DoNotExpandEnvironmentNames returns
                // REG_EXPAND_SZ data unexpanded, so readback comparisons see the stored text.
                foreach (string name in new []{"DisplayName","Publisher","DisplayVersion","InstallLocation","DisplayIcon","UninstallString","QuietUninstallString","InstallDate","NoModify","NoRepair","EstimatedSize"})
                {
                    object value = item.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value != null) values[name] = value;
                }
                return values;
            }
        }
        public void Write(string sid, string key, Dictionary<string, object> values)
        {
            using (RegistryKey users = Users())
            using (RegistryKey hive = UserHive(users, sid))
            using (RegistryKey item = users.OpenSubKey(sid + "\\" + Key(key), RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue) ?? users.CreateSubKey(sid + "\\" + Key(key), RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (item == null) throw new IOException("UNINSTALL_REGISTRY_CREATE_FAILED");
                // Boxed ints are stored as DWORD and every other value as REG_SZ, so callers must
                // pass only ints and strings; RegisterCore's readback relies on a DWORD reading
                // back as an equal int.
                foreach (KeyValuePair<string, object> pair in values) item.SetValue(pair.Key, pair.Value, pair.Value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                item.Flush();
            }
        }
        public void UpdateVersion(string sid, string key, string version)
        {
            using (RegistryKey users = Users())
            using (RegistryKey hive = UserHive(users, sid))
            using (RegistryKey item = users.OpenSubKey(sid + "\\" + Key(key), RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue))
            {
                if (item == null) throw new IOException("UNINSTALL_REGISTRY_ENTRY_MISSING");
                item.SetValue("DisplayVersion", version, RegistryValueKind.String); item.Flush();
            }
        }
        /// <summary>
        /// Passing false to DeleteSubKeyTree makes a missing key a no-op, so repeated unregister
        /// calls succeed.
        /// </summary>
        public void Delete(string sid, string key) { using (RegistryKey users = Users()) using (RegistryKey hive = UserHive(users, sid)) users.DeleteSubKeyTree(sid + "\\" + Key(key), false); }

        /// <summary>
        /// Returns the user's Run values with unexpanded data. The unnamed default value,
        /// non-string data and blank strings are skipped, and an absent Run key yields an empty
        /// dictionary.
        /// </summary>
        public Dictionary<string, string> ReadRunValues(string sid)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (RegistryKey users = Users())
            using (RegistryKey hive = UserHive(users, sid))
            using (RegistryKey run = hive.OpenSubKey(RunRoot, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues))
            {
                if (run == null) return values;
                foreach (string name in run.GetValueNames())
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    string data = run.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    if (!string.IsNullOrWhiteSpace(data)) values[name] = data;
                }
            }
            return values;
        }

        public void DeleteRunValue(string sid, string valueName)
        {
            using (RegistryKey users = Users())
            using (RegistryKey hive = UserHive(users, sid))
            using (RegistryKey run = users.OpenSubKey(sid + "\\" + RunRoot,
                RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue))
            {
                // A missing Run key or value is not an error; DeleteValue with false also ignores
                // a value that has already been removed.
                if (run == null) return;
                run.DeleteValue(valueName, false);
                run.Flush();
            }
        }
    }

    /// <summary>
    /// Throws Win32Exception(740) when the current token is not in the Administrators role; every
    /// public entry point calls this before doing any work.
    /// </summary>
    static void Administrator()
    {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new Win32Exception(740);
        }
    }
    /// <summary>
    /// Accepts only domain-style or Azure AD user SIDs with four numeric sub-authorities. For
    /// "S-1-5-21-11-22-33-1001", Split gives eight parts, and indexes 4 to 7 ("11", "22", "33",
    /// "1001") must each parse as a uint. A part such as 4294967296 passes the regex but fails
    /// TryParse.
    /// </summary>
    static string Sid(string sid)
    {
        if (sid == null || !Regex.IsMatch(sid, @"^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$")) throw new IOException("UNINSTALL_INVALID_USER_SID");
        string[] parts = sid.Split('-');
        for (int i = 4; i < parts.Length; i++)
        {
            uint part;
            if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out part)) throw new IOException("UNINSTALL_INVALID_USER_SID");
        }
        // Round-tripping through SecurityIdentifier returns the canonical string used both in
        // registry paths and in the mutex name.
        return new SecurityIdentifier(sid).Value;
    }
    static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Converts a caller path to a full path without a trailing separator, and rejects anything
    /// other than a drive-letter path or a UNC path. Examples: "C:\App\" becomes "C:\App"; "C:App"
    /// fails because path[2] is not a separator; "\\?\C:\x" fails on its prefix; "C:\a:b" fails
    /// because a ':' appears past index 1; quotes and control characters fail as well. Argument or
    /// format errors from GetFullPath are turned into the same IOException.
    /// </summary>
    static string Full(string path)
    {
        try
        {
            if (path == null || path.Length < 3 || !Path.IsPathRooted(path) || path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal) || path.IndexOf(':', 2) >= 0 || Regex.IsMatch(path, "[\\x00-\\x1f\\\"]")) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
            if (!path.StartsWith("\\\\", StringComparison.Ordinal) && (path[1] != ':' || (path[2] != '\\' && path[2] != '/'))) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch (ArgumentException) { throw new IOException("UNINSTALL_UNSAFE_DIRECTORY"); }
        catch (NotSupportedException) { throw new IOException("UNINSTALL_UNSAFE_DIRECTORY"); }
    }

    /// <summary>
    /// A negative HRESULT is thrown as an exception. The returned string is always freed in
    /// finally, and it passes through Full, so known-folder paths compare in the same trimmed form
    /// as caller paths.
    /// </summary>
    static string KnownFolder(string identifier, uint flags = 0)
    {
        Guid id = new Guid(identifier);
        IntPtr value;
        int result = SHGetKnownFolderPath(ref id, flags, IntPtr.Zero, out value);
        if (result < 0) Marshal.ThrowExceptionForHR(result);
        try { return Full(Marshal.PtrToStringUni(value)); }
        finally { Marshal.FreeCoTaskMem(value); }
    }

    static string ProductRoot()
    {
        return Path.Combine(KnownFolder("905E63B6-C1BF-494E-B29C-65B732D3D21A"), CurrentKey);
    }

    /// <summary>
    /// Matches a protected child folder itself or anything below it. With root "D:\P", both
    /// "D:\P\TunService" and "D:\P\TunService\a.exe" match, but "D:\P\TunServiceX" does not,
    /// because the prefix test requires a backslash after the child name.
    /// </summary>
    static bool InProtectedProductChild(string path, string root)
    {
        if (string.IsNullOrEmpty(path)) return false;
        foreach (string child in ProductChildren)
        {
            string full = Path.Combine(root, child);
            if (Same(path, full) || path.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the normalized directory or throws. It rejects a drive root, system and shell known
    /// folders, the Windows directory, the setup-maintenance and exclusive data folders (together
    /// with their ancestors and descendants), and the protected product children, and it refuses
    /// reparse points. Because Full trims separators, the root "C:\" becomes "C:", which is
    /// compared against GetPathRoot trimmed the same way.
    /// </summary>
    internal static string ValidateDirectory(string appDir)
    {
        appDir = Full(appDir);
        if (Same(appDir, Path.GetPathRoot(appDir).TrimEnd('\\', '/'))) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        string localAppData = KnownFolder(LocalAppDataFolder);
        string[] unsafeLocalRoots = new []{Path.Combine(localAppData,"Programs"),KnownFolder("5CD7AEE2-2219-4A67-B85D-6C9CE15660CB",KnownFolderDontVerify)};
        // Rejects each root itself and any ancestor of it. If appDir is the LocalAppData folder,
        // then "<LocalAppData>\Programs" starts with appDir + "\" and the call throws.
        foreach (string root in unsafeLocalRoots)
            if (Same(appDir, root) || root.StartsWith(appDir+"\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        foreach (string folder in new []{"5E6C858F-0E22-4760-9AFE-EA3317B67173","3EB685DB-65F9-4CF6-A03A-E3EF65729F3D","62AB5D82-FDC1-4DC3-A9DD-070D1D495D97","905E63B6-C1BF-494E-B29C-65B732D3D21A","7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E"})
        {
            // These known folders are rejected only on an exact match; directories below them
            // remain allowed.
            if (Same(appDir, KnownFolder(folder))) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        }
        StringBuilder windows = new StringBuilder(32768);
        uint windowsLength = GetWindowsDirectory(windows, (uint)windows.Capacity);
        // GetWindowsDirectory returns the length without the terminator, or a value at least as
        // large as the buffer when the buffer is too small, so both zero and an overflowing length
        // are treated as failures.
        if (windowsLength == 0 || (long)windowsLength >= windows.Capacity) throw new IOException("UNINSTALL_SYSTEM_DIRECTORY_UNAVAILABLE");
        if (Same(appDir, Full(windows.ToString()))) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        string productRoot = ProductRoot();
        string webView = Path.Combine(KnownFolder("905E63B6-C1BF-494E-B29C-65B732D3D21A"), "MelvaniaSetupMaintenance");
        if (Same(appDir, webView) || appDir.StartsWith(webView + "\\", StringComparison.OrdinalIgnoreCase) || webView.StartsWith(appDir + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        string exclusiveProductData=Path.Combine(KnownFolder("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97"),CurrentKey);
        if(UnifiedStorage&&(Same(appDir,exclusiveProductData)||appDir.StartsWith(exclusiveProductData+"\\",StringComparison.OrdinalIgnoreCase)||exclusiveProductData.StartsWith(appDir+"\\",StringComparison.OrdinalIgnoreCase)))throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        if (InProtectedProductChild(appDir, productRoot)) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        // For the product root, the root must be a plain directory, and each top-level entry
        // except the protected children must not be a reparse point; any other directory is
        // checked only for itself.
        if (Same(appDir, productRoot))
        {
            ArkTunNativeSecurity.AssertPlainDirectory(appDir);
            foreach (string entry in Directory.GetFileSystemEntries(appDir))
                if (!InProtectedProductChild(entry, productRoot)) ArkTunNativeSecurity.AssertNoReparse(entry);
        }
        else ArkTunNativeSecurity.AssertNoReparse(appDir);
        return appDir;
    }

    static void ValidateExeName(string name)
    {
        if (!string.Equals(name, ExeName, StringComparison.Ordinal)) throw new IOException("UNINSTALL_INVALID_EXECUTABLE_NAME");
    }

    /// <summary>
    /// Establishes that appDir holds this product by requiring the main executable plus a stamp
    /// file. The current stamp name is tried first, and the legacy name only when the current one
    /// is missing. Reparse checks run before the existence checks, so a link in place of either
    /// file fails here.
    /// </summary>
    static string ProductDirectory(string appDir, string exeName)
    {
        ValidateExeName(exeName);
        appDir = ValidateDirectory(appDir);
        string mainPath = Path.Combine(appDir, ExeName);
        string stampPath = Path.Combine(appDir, StampName);
        ArkTunNativeSecurity.AssertNoReparse(mainPath);
        ArkTunNativeSecurity.AssertNoReparse(stampPath);
        if (!File.Exists(stampPath))
        {
            stampPath = Path.Combine(appDir, LegacyStampName);
            ArkTunNativeSecurity.AssertNoReparse(stampPath);
        }
        if (!File.Exists(mainPath) || !File.Exists(stampPath)) throw new IOException("UNINSTALL_PRODUCT_IDENTITY_MISSING");
        FileInfo marker = new FileInfo(stampPath);
        // The stamp must be at most 128 bytes, and its UTF-8 text, once trimmed, must be exactly
        // "1"; a size check comes first so large files are never read.
        if (marker.Length > 128 || File.ReadAllText(stampPath, Encoding.UTF8).Trim() != "1") throw new IOException("UNINSTALL_INVALID_PRODUCT_MARKER");
        return appDir;
    }

    /// <summary>
    /// An entry with no InstallLocation, a non-string value, or a path that Full rejects counts as
    /// a mismatch instead of an error.
    /// </summary>
    static bool MatchesLocation(Dictionary<string, object> entry, string appDir)
    {
        object value;
        if (entry == null || !entry.TryGetValue("InstallLocation", out value) || !(value is string)) return false;
        try { return Same(Full((string)value), appDir); }
        catch (IOException) { return false; }
    }

    static bool MatchesCommand(object raw, string appDir, bool quiet)
    {
        string text = raw as string;
        if (string.IsNullOrWhiteSpace(text) || text.Length > 32767 || text.IndexOf('\0') >= 0) return false;
        int count;
        IntPtr argv = CommandLineToArgv(text.Trim(), out count);
        if (argv == IntPtr.Zero) return false;
        try
        {
            if (count < 1 || count > 5) return false;
            string[] args = new string[count];
            // CommandLineToArgv returns a pointer array, and each slot points to a UTF-16 string
            // inside the same block, which the finally frees with LocalFree.
            for (int i = 0; i < count; i++) args[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size));
            if (quiet && Same(args[count - 1], "--silent")) count--;
            if (count < 1) return false;
            string executable = Full(args[0]);
            if (count == 2 && Same(args[1], "--uninstall"))
            {
                foreach (string name in MainNames) if (Same(executable, Path.Combine(appDir, name))) return true;
            }
            if (count == 1) return Same(executable, Path.Combine(appDir, "uninstall.cmd"));
            return count == 4 && Same(executable, Path.Combine(Environment.SystemDirectory, "wscript.exe")) && Same(args[1], "//B") && Same(args[2], "//NoLogo") && Same(Full(args[3]), Path.Combine(appDir, "uninstall.vbs"));
        }
        catch (IOException) { return false; }
        finally { LocalFree(argv); }
    }

    static bool MatchesRegistryName(string key, string name)
    {
        return (Same(key, CurrentKey) && Same(name, DisplayName)) ||
            Array.Exists(OwnedDisplayNames, delegate(string owned) { return Same(owned, name); });
    }
    /// <summary>
    /// Returns the name of the first field that fails, checked in this order: location, display
    /// name, then each uninstall command that is present; null means every check passed. An absent
    /// command field is not a mismatch.
    /// </summary>
    static string OwnershipMismatch(string key, Dictionary<string, object> entry, string appDir)
    {
        if (!MatchesLocation(entry, appDir)) return "InstallLocation";
        object value;
        if (!entry.TryGetValue("DisplayName", out value) || !MatchesRegistryName(key, value as string)) return "DisplayName";
        foreach (string field in new[] { "UninstallString", "QuietUninstallString" })
        {
            if (entry.TryGetValue(field, out value) && !MatchesCommand(value, appDir, field == "QuietUninstallString")) return field;
        }
        return null;
    }

    /// <summary>
    /// A foreign or mismatched entry is left untouched, and the failing field is written to stderr
    /// as UNINSTALL_ENTRY_RETAINED|key|field.
    /// </summary>
    static bool OwnsEntry(IRegistry registry, string sid, string key, string appDir)
    {
        Dictionary<string, object> entry = registry.Read(sid, key);
        if (entry == null) return false;
        string failed = OwnershipMismatch(key, entry, appDir);
        if (failed == null) return true;
        Console.Error.WriteLine("UNINSTALL_ENTRY_RETAINED|" + key + "|" + failed);
        return false;
    }

    /// <summary>
    /// Runs the callback on each legacy key that this directory owns. Registry I/O, access and
    /// security failures are logged, and the loop moves to the next key; any other exception
    /// propagates.
    /// </summary>
    static void MaintainLegacyEntries(IRegistry registry, string sid, string appDir, Action<string> maintain)
    {
        foreach (string key in LegacyKeys)
        {
            try { if (OwnsEntry(registry, sid, key, appDir)) maintain(key); }
            catch (Exception error)
            {
                if (!(error is IOException || error is UnauthorizedAccessException || error is SecurityException)) throw;
                Console.Error.WriteLine("UNINSTALL_ENTRY_RETAINED|" + key + "|" + error.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Uses the file's ProductVersion up to the first '+'. For example, "2.4.1+build.7" yields
    /// "2.4.1". An empty version, a full string longer than 128 characters, or any control
    /// character throws.
    /// </summary>
    static string ReadDisplayVersion(string executable)
    {
        ArkTunNativeSecurity.AssertNoReparse(executable);
        string full = FileVersionInfo.GetVersionInfo(executable).ProductVersion ?? "";
        string version = full.Split('+')[0];
        if (string.IsNullOrWhiteSpace(version) || full.Length > 128 || Regex.IsMatch(full, "[\\x00-\\x1f]")) throw new IOException("UNINSTALL_PRODUCT_VERSION_MISSING");
        return version;
    }
    /// <summary>
    /// Runs the chosen work under the per-SID registry lock. A full registration then removes
    /// legacy tunnel service binaries after the lock is released, and a failure there is logged
    /// without undoing the registration.
    /// </summary>
    public static void Register(string appDir, string exeName, string userSid, string installDate, bool restoredVersionOnly)
    {
        Administrator();
        if (restoredVersionOnly) { WithRegistryLock(userSid, delegate { RestoreVersionCore(appDir, exeName, userSid, new UserRegistry()); }); return; }
        WithRegistryLock(userSid, delegate { RegisterCore(appDir, exeName, userSid, installDate, new UserRegistry()); });
        try { RemoveLegacyBundledTunService(appDir, exeName); }
        catch (Exception) { Console.Error.WriteLine("UNINSTALL_LEGACY_TUN_BUNDLE_RETAINED"); }
    }

    /// <summary>
    /// Requires a valid SID and product directory and an install date in yyyyMMdd form. It builds
    /// the full entry from the executable's own version and path, refuses to overwrite an entry
    /// that belongs to someone else, writes, and then reads back every value. Only after that does
    /// it delete legacy entries owned by the same directory.
    /// </summary>
    internal static void RegisterCore(string appDir, string exeName, string userSid, string installDate, IRegistry registry)
    {
        userSid = Sid(userSid);
        appDir = ProductDirectory(appDir, exeName);
        DateTime parsed;
        if (!DateTime.TryParseExact(installDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) throw new IOException("UNINSTALL_INVALID_REGISTRATION_METADATA");
        string mainPath = Path.Combine(appDir, ExeName);
        string version = ReadDisplayVersion(mainPath);
        string command = "\"" + mainPath + "\" --uninstall";
        Dictionary<string,object> values = new Dictionary<string,object>{
            {"DisplayName",DisplayName},{"Publisher",DisplayName},{"DisplayVersion",version},
            {"InstallLocation",appDir},{"DisplayIcon","\"" + mainPath + "\",0"},
            {"UninstallString",command},{"QuietUninstallString",command + " --silent"}, {"InstallDate",installDate},
            {"NoModify",1},{"NoRepair",1},{"EstimatedSize",120000}
        };
        // An existing entry with no usable DisplayName may be replaced only when its
        // InstallLocation is this directory; an entry with a name must carry this product's name.
        // Any other case throws before anything is written.
        Dictionary<string, object> current = registry.Read(userSid, CurrentKey);
        if (current != null)
        {
            object currentName;
            current.TryGetValue("DisplayName", out currentName);
            if (currentName == null || currentName is string && string.IsNullOrWhiteSpace((string)currentName))
            {
                if (!MatchesLocation(current, appDir)) throw new IOException("UNINSTALL_REGISTRY_TARGET_CONFLICT:InstallLocation");
            }
            else if (!MatchesRegistryName(CurrentKey, currentName as string)) throw new IOException("UNINSTALL_REGISTRY_TARGET_CONFLICT:DisplayName");
        }
        registry.Write(userSid, CurrentKey, values);
        // The readback compares boxed values with object.Equals, so the int 1 must read back as a
        // DWORD int 1 and each string must match exactly; the first differing field is named in
        // the exception.
        Dictionary<string, object> actual = registry.Read(userSid, CurrentKey);
        foreach (KeyValuePair<string, object> expected in values)
        {
            object actualValue;
            if (actual == null || !actual.TryGetValue(expected.Key, out actualValue) || !object.Equals(expected.Value, actualValue))
                throw new IOException("UNINSTALL_REGISTRY_READBACK_MISMATCH:" + expected.Key);
        }
        MaintainLegacyEntries(registry, userSid, appDir, delegate(string key) { registry.Delete(userSid, key); });
    }

    /// <summary>
    /// Updates only DisplayVersion, for the current entry and any legacy entries this directory
    /// owns. Unlike RegisterCore, it validates only the directory and does not require the stamp
    /// file. The executable name must be one of MainNames.
    /// </summary>
    internal static void RestoreVersionCore(string appDir, string exeName, string userSid, IRegistry registry)
    {
        userSid = Sid(userSid); appDir = ValidateDirectory(appDir);
        if (!Array.Exists(MainNames, delegate(string name) { return Same(name, exeName); })) throw new IOException("UNINSTALL_INVALID_EXECUTABLE_NAME");
        string version = ReadDisplayVersion(Path.Combine(appDir, exeName));
        // After each update, the value is read back, so a write that silently failed surfaces as
        // UNINSTALL_REGISTRY_READBACK_MISMATCH:DisplayVersion.
        Action<string> restore = delegate(string key)
        {
            registry.UpdateVersion(userSid, key, version);
            Dictionary<string, object> values = registry.Read(userSid, key);
            object displayed;
            if (values == null || !values.TryGetValue("DisplayVersion", out displayed) || !object.Equals(displayed, version)) throw new IOException("UNINSTALL_REGISTRY_READBACK_MISMATCH:DisplayVersion");
        };
        if (OwnsEntry(registry, userSid, CurrentKey, appDir)) restore(CurrentKey);
        MaintainLegacyEntries(registry, userSid, appDir, restore);
    }

    static void WithRegistryLock(string userSid, Action action)
    {
        // The Global\ name, built from the canonical SID, serializes registry work for that user
        // across all sessions. A timeout after 5 seconds throws UNINSTALL_REGISTRY_BUSY.
        using (Mutex mutex = new Mutex(false, @"Global\ARK.UninstallRegistry." + Sid(userSid)))
        {
            try { if (!mutex.WaitOne(5000)) throw new IOException("UNINSTALL_REGISTRY_BUSY"); }
            catch (AbandonedMutexException) { }
            try { action(); } finally { mutex.ReleaseMutex(); }
        }
    }

    public static void Unregister(string appDir, string userSid)
    {
        Administrator();
        WithRegistryLock(userSid, delegate { UnregisterCore(appDir, userSid, new UserRegistry()); });
    }

    /// <summary>
    /// Fresh-reset deletion of a legacy or extra key checks only DisplayName against
    /// OwnedDisplayNames, not InstallLocation. Any other name is kept and logged. Returns true only
    /// when the key was deleted.
    /// </summary>
    static bool DeleteFreshResetLegacyKey(string userSid, string key, IRegistry registry)
    {
        Dictionary<string, object> values = registry.Read(userSid, key);
        if (values == null) return false;
        object display;
        if (values.TryGetValue("DisplayName", out display) && Array.Exists(OwnedDisplayNames, delegate(string name) { return Same(name, display as string); }))
        {
            registry.Delete(userSid, key);
            return true;
        }
        Console.Error.WriteLine("UNINSTALL_ENTRY_RETAINED|" + key + "|DisplayName");
        return false;
    }

    /// <summary>
    /// A name belongs exclusively to this brand when it equals CurrentKey, an extra fresh-reset
    /// key, or an owned display name; blank names never match.
    /// </summary>
    static bool IsBrandExclusiveName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return Same(value, CurrentKey) ||
            Array.Exists(FreshResetExtraKeys, delegate(string key) { return Same(key, value); }) ||
            Array.Exists(OwnedDisplayNames, delegate(string name) { return Same(name, value); });
    }

    static bool IsOtherBrandName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return Array.Exists(OtherBrandNames, delegate(string name) { return Same(name, value); }) ||
            Array.Exists(OtherBrandKeys, delegate(string key) { return Same(key, value); });
    }

    /// <summary>
    /// Reports whether the folder looks shared with other software. Any .exe outside the main names
    /// and the four known helper names, or an other-brand stamp file, makes the result true. An
    /// enumeration error also returns true, so doubtful folders keep their Run entries.
    /// </summary>
    static bool DirectoryHasForeignExecutable(string dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
        try
        {
            foreach (string file in Directory.GetFiles(dir, "*.exe"))
            {
                string name = Path.GetFileName(file);
                if (MainName(name) ||
                    Same(name, "ark_startup_launcher.exe") ||
                    Same(name, "protected_startup.exe") ||
                    Same(name, "ark_protected_startup.exe") ||
                    Same(name, "ArkUpgradeResidueCleaner.exe")) continue;
                return true;
            }
            foreach (string key in OtherBrandKeys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                if (File.Exists(Path.Combine(dir, key + ".install.ok"))) return true;
            }
            return false;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Decides whether a Run value can be deleted. Its name must be brand-exclusive or a legacy
    /// key. Its command must parse into 1 to 8 args. Its executable folder must not be another
    /// brand's or shared with foreign executables. The executable must then be a main name, or the
    /// startup launcher, which counts only when either the value name or the folder name is
    /// brand-exclusive.
    /// </summary>
    static bool MatchesOwnedRunEntry(string valueName, string command)
    {
        if (string.IsNullOrWhiteSpace(valueName)) return false;
        bool brandExclusive = IsBrandExclusiveName(valueName);
        bool ownedLegacyKey = Array.Exists(LegacyKeys, delegate(string key) { return Same(key, valueName); });
        if (!brandExclusive && !ownedLegacyKey) return false;
        if (string.IsNullOrWhiteSpace(command) || command.Length > 32767 || command.IndexOf('\0') >= 0) return false;
        int count;
        IntPtr argv = CommandLineToArgv(command.Trim(), out count);
        if (argv == IntPtr.Zero) return false;
        try
        {
            if (count < 1 || count > 8) return false;
            string executablePath = Full(Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, 0)));
            string file = Path.GetFileName(executablePath);
            string directory = Path.GetDirectoryName(executablePath);
            string directoryName = string.IsNullOrEmpty(directory) ? "" : Path.GetFileName(directory);
            if (IsOtherBrandName(directoryName) || DirectoryHasForeignExecutable(directory))
            {
                Console.Error.WriteLine("UNINSTALL_RUN_RETAINED|" + valueName + "|otherBrandOrForeignDir");
                return false;
            }
            if (MainName(file)) return true;
            if (Same(file, "ark_startup_launcher.exe"))
            {
                // A launcher that sits under a neutral value name in a neutral folder cannot be
                // attributed to this brand, so it is logged as ambiguous and kept.
                if (brandExclusive || IsBrandExclusiveName(directoryName)) return true;
                Console.Error.WriteLine("UNINSTALL_RUN_RETAINED|" + valueName + "|ambiguousLauncher");
            }
            return false;
        }
        catch (IOException) { return false; }
        finally { LocalFree(argv); }
    }

    /// <summary>
    /// Clears this brand's registrations for a user whatever their location. Owned legacy and extra
    /// keys are deleted first. The current key goes next when its DisplayName is missing, blank or
    /// this product's. Run values then go when the store supports IRunRegistry and
    /// MatchesOwnedRunEntry accepts them.
    /// </summary>
    internal static void UnregisterForFreshResetCore(string userSid, IRegistry registry)
    {
        userSid = Sid(userSid);
        foreach (string key in LegacyKeys) DeleteFreshResetLegacyKey(userSid, key, registry);
        foreach (string key in FreshResetExtraKeys) DeleteFreshResetLegacyKey(userSid, key, registry);
        Dictionary<string, object> current = registry.Read(userSid, CurrentKey);
        if (current != null)
        {
            object display;
            current.TryGetValue("DisplayName", out display);
            if (display == null || display is string && string.IsNullOrWhiteSpace((string)display) || MatchesRegistryName(CurrentKey, display as string)) registry.Delete(userSid, CurrentKey);
            else Console.Error.WriteLine("UNINSTALL_ENTRY_RETAINED|Melvania|DisplayName");
        }
        IRunRegistry runRegistry = registry as IRunRegistry;
        if (runRegistry != null)
        {
            foreach (KeyValuePair<string, string> pair in runRegistry.ReadRunValues(userSid))
            {
                if (MatchesOwnedRunEntry(pair.Key, pair.Value)) runRegistry.DeleteRunValue(userSid, pair.Key);
            }
        }
    }

    public static void UnregisterForFreshReset(string userSid)
    {
        Administrator();
        WithRegistryLock(userSid, delegate
        {
            // A 64-bit OS may have entries in both registry views, so both are cleaned in the same
            // lock; a 32-bit OS has only the 32-bit view.
            if (Environment.Is64BitOperatingSystem)
            {
                UnregisterForFreshResetCore(userSid, new UserRegistry(RegistryView.Registry64));
                UnregisterForFreshResetCore(userSid, new UserRegistry(RegistryView.Registry32));
                return;
            }
            UnregisterForFreshResetCore(userSid, new UserRegistry(RegistryView.Registry32));
        });
    }

    /// <summary>
    /// Old service executables are deleted only when the new ElbeTec.exe and its .build.json marker
    /// are both present for that architecture. A failure on one architecture is logged and does not
    /// stop the other.
    /// </summary>
    internal static void RemoveLegacyBundledTunService(string appDir, string exeName)
    {
        // ProductDirectory runs first, so nothing is deleted unless appDir passes directory
        // validation and holds the product's executable and stamp.
        appDir = ProductDirectory(appDir, exeName);
        ArkUninstallProductData.Removal productData = new ArkUninstallProductData.Removal(0, 60000);
        foreach (string architecture in new []{"amd64","arm64"})
        {
            string vendor = Path.Combine(appDir, "vendor", "windows", architecture);
            string shared = Path.Combine(vendor, "ElbeTec.exe");
            string marker = Path.ChangeExtension(shared, ".build.json");
            if (!File.Exists(shared) || !File.Exists(marker)) continue;
            try
            {
                ArkTunNativeSecurity.AssertNoReparse(shared); ArkTunNativeSecurity.AssertNoReparse(marker);
                // The guard keeps the shared service binary out of the deletion list even if a
                // legacy name were ever equal to it.
                foreach (string legacyName in new []{"RalnebexTunService.exe", "SpeedTunService.exe"}) if (!string.IsNullOrEmpty(legacyName) && !Same(legacyName, "ElbeTec.exe"))
                {
                    string legacy = Path.Combine(vendor, legacyName);
                    productData.DeleteFile(legacy); productData.DeleteFile(Path.ChangeExtension(legacy, ".build.json"));
                }
            }
            catch (Exception) { Console.Error.WriteLine("UNINSTALL_LEGACY_TUN_BUNDLE_RETAINED"); }
        }
    }

    /// <summary>
    /// Deletes legacy entries, then the current entry, each only when OwnsEntry confirms that it
    /// points at this directory; foreign or mismatched entries stay and are logged.
    /// </summary>
    internal static void UnregisterCore(string appDir, string userSid, IRegistry registry)
    {
        userSid = Sid(userSid); appDir = ValidateDirectory(appDir);
        foreach (string key in LegacyKeys) if (OwnsEntry(registry, userSid, key, appDir)) registry.Delete(userSid, key);
        if (OwnsEntry(registry, userSid, CurrentKey, appDir)) registry.Delete(userSid, CurrentKey);
    }

    static Win32Exception ProcessError() { return new Win32Exception(Marshal.GetLastWin32Error()); }
    /// <summary>
    /// Holds one open process handle and captures the process's session, creation time and full
    /// image path at open time, so later checks compare against what was true when the handle was
    /// taken. Terminate access is requested only when asked for.
    /// </summary>
    sealed class ProcessHandle : IProcessHandle
    {
        IntPtr handle;
        public int Id { get; private set; }
        public int Session { get; private set; }
        public long Created { get; private set; }
        public string Image { get; private set; }
        public ProcessHandle(int id, bool terminate)
        {
            if (id <= 0) throw new IOException("UNINSTALL_INVALID_PROCESS_ID");
            handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_SYNCHRONIZE | (terminate ? PROCESS_TERMINATE : 0), false, (uint)id);
            if (handle == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                // Error 87 from OpenProcess is reported as FileNotFoundException, which
                // ProcessSystem.Open turns into null; every other error propagates.
                if (error == 87) throw new FileNotFoundException("UNINSTALL_PROCESS_EXITED");
                throw new Win32Exception(error);
            }
            try
            {
                uint session;
                if (!ProcessIdToSessionId((uint)id, out session)) throw ProcessError();
                FILETIME created, exited, kernel, user;
                if (!GetProcessTimes(handle, out created, out exited, out kernel, out user)) throw ProcessError();
                StringBuilder buffer = new StringBuilder(32768);
                uint size = (uint)buffer.Capacity;
                if (!QueryFullProcessImageName(handle, 0, buffer, ref size)) throw ProcessError();
                Id = id; Session = (int)session; Image = Full(buffer.ToString());
                // FILETIME splits a 100-ns tick count into two 32-bit halves. The low half is cast
                // to uint so a value with its top bit set, such as 0x80000000, is not
                // sign-extended into the high bits.
                Created = ((long)created.dwHighDateTime << 32) | (uint)created.dwLowDateTime;
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// A negative timeout is clamped to 0. A result of 0 means the process has exited,
        /// WAIT_TIMEOUT means it is still running, and any other result throws the last Win32
        /// error.
        /// </summary>
        public bool Wait(int milliseconds)
        {
            uint result = WaitForSingleObject(handle, (uint)Math.Max(0, milliseconds));
            if (result == 0) return true;
            if (result == WAIT_TIMEOUT) return false;
            throw ProcessError();
        }
        /// <summary>
        /// If TerminateProcess fails but the process has already exited, the call still succeeds;
        /// the original error is thrown only when the process is still running.
        /// </summary>
        public void Terminate()
        {
            if (TerminateProcess(handle, 0)) return;
            int error = Marshal.GetLastWin32Error();
            if (!Wait(0)) throw new Win32Exception(error);
        }
        /// <summary>
        /// Clears the handle after closing it, so Dispose may be called more than once, including
        /// from the constructor's failure path.
        /// </summary>
        public void Dispose() { if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; } }
    }
    sealed class ProcessSystem : IProcessSystem
    {
        public int CurrentId { get { using (Process process = Process.GetCurrentProcess()) return process.Id; } }
        /// <summary>
        /// Returns null for a process that has exited, so callers skip it instead of failing.
        /// </summary>
        public IProcessHandle Open(int id, bool terminate)
        {
            try { return new ProcessHandle(id, terminate); }
            catch (FileNotFoundException) { return null; }
        }
        /// <summary>
        /// Lists every process in one session through Win32_Process with a 5-second query timeout.
        /// CreationDate is converted to UTC FILETIME ticks; a missing or unparseable date leaves
        /// Created at 0, which later identity checks reject.
        /// </summary>
        public List<ProcessRecord> Snapshot(int session)
        {
            List<ProcessRecord> records = new List<ProcessRecord>();
            using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT ProcessId,ParentProcessId,SessionId,Name,ExecutablePath,CommandLine,CreationDate FROM Win32_Process WHERE SessionId=" + session.ToString(CultureInfo.InvariantCulture)))
            {
                search.Options.Timeout = TimeSpan.FromSeconds(5);
                using (ManagementObjectCollection items = search.Get())
                {
                    foreach (ManagementObject item in items)
                    {
                        using (item)
                        {
                            long created = 0;
                            string creation = item["CreationDate"] as string;
                            if (!string.IsNullOrEmpty(creation))
                            {
                                try { created = ManagementDateTimeConverter.ToDateTime(creation).ToUniversalTime().ToFileTimeUtc(); }
                                catch (ArgumentException) { }
                            }
                            records.Add(new ProcessRecord{ Id=Convert.ToInt32(item["ProcessId"]), ParentId=Convert.ToInt32(item["ParentProcessId"]), Session=Convert.ToInt32(item["SessionId"]), Name=item["Name"] as string, Image=item["ExecutablePath"] as string, CommandLine=item["CommandLine"] as string, Created=created });
                        }
                    }
                }
            }
            return records;
        }
    }
    /// <summary>
    /// Created is in FILETIME ticks from the WMI snapshot, or 0 when unknown; Image and CommandLine
    /// may be null when WMI does not return them.
    /// </summary>
    internal sealed class ProcessRecord { public int Id,ParentId,Session; public long Created; public string Name,Image,CommandLine; }
    internal interface IProcessHandle : IDisposable { int Id { get; } int Session { get; } long Created { get; } string Image { get; } bool Wait(int milliseconds); void Terminate(); }
    internal interface IProcessSystem { int CurrentId { get; } IProcessHandle Open(int id, bool terminate); List<ProcessRecord> Snapshot(int session); }

    static bool MainName(string name)
    {
        foreach (string candidate in MainNames) if (Same(name, candidate)) return true;
        return false;
    }

    /// <summary>
    /// Extracts the --user-data-dir value from a command line, in either the "=value" form or the
    /// separate-argument form; argument 0, the executable, is skipped. It returns null when the
    /// option is missing, when a value fails Full, or when two values disagree. For example,
    /// "--user-data-dir=C:\D --user-data-dir C:\D" yields "C:\D". Only a failed CommandLineToArgv
    /// call throws.
    /// </summary>
    static string WebViewData(string commandLine)
    {
        if (string.IsNullOrEmpty(commandLine) || commandLine.Length > 32768) return null;
        int count;
        IntPtr argv = CommandLineToArgv(commandLine, out count);
        if (argv == IntPtr.Zero) throw ProcessError();
        try
        {
            string result = null;
            for (int i = 1; i < count; i++)
            {
                string arg = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size));
                string data = null;
                if (arg.StartsWith("--user-data-dir=", StringComparison.OrdinalIgnoreCase)) data = arg.Substring(16);
                else if (Same(arg, "--user-data-dir") && i + 1 < count) data = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, ++i * IntPtr.Size));
                if (data != null)
                {
                    try { data = Full(data); }
                    catch (IOException) { return null; }
                    if (result != null && !Same(result, data)) return null;
                    result = data;
                }
            }
            return result;
        }
        finally { LocalFree(argv); }
    }

    /// <summary>
    /// Accepts at most 16 directories. Each must have one of two shapes:
    /// ...\Melvania\Melvania\WebView2, or ...\webview_all_windows\&lt;name&gt;, where &lt;name&gt;
    /// plus ".exe" is a main executable name (for example ...\webview_all_windows\Melvania).
    /// Anything else fails the whole call. A null array yields an empty set.
    /// </summary>
    static HashSet<string> WebViewDirectories(string[] paths)
    {
        HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (paths == null) return result;
        if (paths.Length > 16) throw new IOException("UNINSTALL_INVALID_WEBVIEW_DIRECTORY");
        foreach (string raw in paths)
        {
            string path = Full(raw);
            string name = Path.GetFileName(path);
            string parent = Path.GetDirectoryName(path);
            // The nested form requires the last three path segments to be CurrentKey, CurrentKey
            // and WebView2. For example, "X:\...\<CurrentKey>\<CurrentKey>\WebView2" passes only
            // while UnifiedStorage is true.
            bool canonicalNested=UnifiedStorage&&Same(name,"WebView2")&&Same(Path.GetFileName(parent),CurrentKey)&&Same(Path.GetFileName(Path.GetDirectoryName(parent)),CurrentKey);
            if(!canonicalNested&&(!Same(Path.GetFileName(parent),"webview_all_windows")||!MainName(name+".exe"))) throw new IOException("UNINSTALL_INVALID_WEBVIEW_DIRECTORY");
            result.Add(path);
        }
        return result;
    }

    /// <summary>
    /// Stops everything running from appDir, plus WebView2 hosts that use an allowed data
    /// directory, in the caller's session. The caller process (selfPid), which must be the main
    /// executable, and this process are both spared. productRootForTesting lets tests name the
    /// product root instead of resolving the known folder.
    /// </summary>
    internal static void StopProcessesCore(string appDir, string exeName, int selfPid, string[] webViewDirs, IProcessSystem system, string productRootForTesting = null)
    {
        appDir = ValidateDirectory(appDir); ValidateExeName(exeName);
        bool mainProductDirectory = Same(appDir, productRootForTesting ?? ProductRoot());
        HashSet<string> allowedWebView = WebViewDirectories(webViewDirs);
        int currentPid = system.CurrentId;
        using (IProcessHandle selected = system.Open(selfPid, false))
        using (IProcessHandle current = system.Open(currentPid, false))
        {
            // The caller must be a different, live process running the main executable in the same
            // session as this process; otherwise no process in the snapshot is touched.
            if (selected == null || current == null || selfPid == currentPid || !Same(Path.GetFileName(selected.Image), ExeName) || selected.Session != current.Session) throw new IOException("UNINSTALL_INVALID_CALLER_PROCESS");
            List<ProcessRecord> records = system.Snapshot(selected.Session);
            Dictionary<int, ProcessRecord> stopped = new Dictionary<int, ProcessRecord>();
            string root = appDir + "\\";
            foreach (ProcessRecord item in records)
            {
                // When appDir is the product root, processes running from the protected service
                // folders are excluded, so stopping the app does not stop those services.
                if (item.Session != selected.Session || item.Id == selfPid || item.Id == currentPid || (mainProductDirectory && InProtectedProductChild(item.Image, appDir))) continue;
                bool byPath = !string.IsNullOrEmpty(item.Image) && item.Image.StartsWith(root, StringComparison.OrdinalIgnoreCase);
                bool webView = Same(item.Name, "msedgewebview2.exe") && allowedWebView.Contains(WebViewData(item.CommandLine));
                if (byPath || webView) stopped[item.Id] = item;
            }
            bool changed;
            // Repeats until no new process is added, pulling in WebView2 processes whose parent is
            // already selected. A chain parent, child, grandchild needs three passes in the worst
            // order, and the final pass adds nothing.
            do
            {
                changed = false;
                foreach (ProcessRecord item in records)
                {
                    if (item.Session != selected.Session || item.Id == selfPid || item.Id == currentPid || stopped.ContainsKey(item.Id) || (mainProductDirectory && InProtectedProductChild(item.Image, appDir))) continue;
                    ProcessRecord parent;
                    if (Same(item.Name, "msedgewebview2.exe") && stopped.TryGetValue(item.ParentId, out parent))
                    {
                        // A child created before its parent, or with an unknown time, means the
                        // parent PID has been reused by another process, so the whole operation
                        // stops instead of killing the wrong tree.
                        if (item.Created <= 0 || parent.Created <= 0 || item.Created < parent.Created) throw new IOException("UNINSTALL_PROCESS_IDENTITY_CHANGED");
                        stopped[item.Id] = item; changed = true;
                    }
                }
            } while (changed);
            List<IProcessHandle> handles = new List<IProcessHandle>();
            try
            {
                foreach (ProcessRecord item in stopped.Values)
                {
                    bool main = MainName(item.Name);
                    // Main executables are opened without terminate rights: they must already be
                    // exiting, and a live one throws UNINSTALL_MAIN_PROCESS_STILL_RUNNING instead
                    // of being killed.
                    IProcessHandle handle = system.Open(item.Id, !main);
                    if (handle == null) continue;
                    handles.Add(handle);
                    if (handle.Wait(0)) continue;
                    // Confirms that the open handle is the process from the snapshot. WMI creation
                    // times carry only microseconds, so both tick values are divided by 10 before
                    // comparing. For example, 133500000000000007 and 133500000000000000 both
                    // become 13350000000000000. The session, image path and file name must also
                    // match.
                    if (item.Created <= 0 || item.Created / 10L != handle.Created / 10L || handle.Session != selected.Session || !Same(Full(item.Image), handle.Image) || !Same(Path.GetFileName(handle.Image), item.Name)) throw new IOException("UNINSTALL_PROCESS_IDENTITY_CHANGED:" + item.Id.ToString());
                    if (main) throw new IOException("UNINSTALL_MAIN_PROCESS_STILL_RUNNING:" + item.Id.ToString());
                }
                // All terminations are issued before any wait, and the waits share one 5-second
                // budget. If the first process takes 3 seconds to exit, later processes get at
                // most 2 seconds.
                Stopwatch timeout = Stopwatch.StartNew();
                foreach (IProcessHandle handle in handles) if (!handle.Wait(0)) handle.Terminate();
                foreach (IProcessHandle handle in handles)
                {
                    int remaining = (int)Math.Max(0, 5000 - timeout.ElapsedMilliseconds);
                    if (!handle.Wait(remaining)) throw new IOException("UNINSTALL_PROCESS_STILL_RUNNING:" + handle.Id.ToString());
                }
            }
            finally { for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose(); }
        }
    }
    public static void StopProcesses(string appDir, string exeName, int selfPid, string[] webViewDirs) { Administrator(); StopProcessesCore(appDir, exeName, selfPid, webViewDirs, new ProcessSystem()); }

    /// <summary>
    /// Works like StopProcessesCore but selects only WebView2 hosts whose data directory is
    /// allowed, together with their WebView2 descendants, and it opens every selected process with
    /// terminate rights. An empty or null directory list returns before any process is opened.
    /// </summary>
    internal static void StopOrphanWebViewsCore(string exeName, int selfPid, string[] webViewDirs, IProcessSystem system)
    {
        ValidateExeName(exeName); HashSet<string> allowed = WebViewDirectories(webViewDirs);
        if (allowed.Count == 0) return;
        int currentPid = system.CurrentId;
        using (IProcessHandle selected = system.Open(selfPid, false))
        using (IProcessHandle current = system.Open(currentPid, false))
        {
            if (selected == null || current == null || selfPid == currentPid || !Same(Path.GetFileName(selected.Image), ExeName) || selected.Session != current.Session) throw new IOException("UNINSTALL_INVALID_CALLER_PROCESS");
            List<ProcessRecord> records = system.Snapshot(selected.Session);
            Dictionary<int, ProcessRecord> stopped = new Dictionary<int, ProcessRecord>();
            foreach (ProcessRecord item in records)
            {
                if (item.Session == selected.Session && item.Id != selfPid && item.Id != currentPid && Same(item.Name, "msedgewebview2.exe") && allowed.Contains(WebViewData(item.CommandLine))) stopped[item.Id] = item;
            }
            bool changed;
            do
            {
                changed = false;
                foreach (ProcessRecord item in records)
                {
                    if (item.Session != selected.Session || item.Id == selfPid || item.Id == currentPid || stopped.ContainsKey(item.Id) || !Same(item.Name, "msedgewebview2.exe")) continue;
                    ProcessRecord parent; if (!stopped.TryGetValue(item.ParentId, out parent)) continue;
                    if (item.Created <= 0 || parent.Created <= 0 || item.Created < parent.Created) throw new IOException("UNINSTALL_PROCESS_IDENTITY_CHANGED");
                    stopped[item.Id] = item; changed = true;
                }
            } while (changed);
            List<IProcessHandle> handles = new List<IProcessHandle>();
            try
            {
                foreach (ProcessRecord item in stopped.Values)
                {
                    // No main-executable exception applies here, because only WebView2 host
                    // processes can be selected.
                    IProcessHandle handle = system.Open(item.Id, true);
                    if (handle == null) continue;
                    handles.Add(handle);
                    if (handle.Wait(0)) continue;
                    if (item.Created <= 0 || item.Created / 10L != handle.Created / 10L || handle.Session != selected.Session || !Same(Full(item.Image), handle.Image) || !Same(Path.GetFileName(handle.Image), item.Name)) throw new IOException("UNINSTALL_PROCESS_IDENTITY_CHANGED:" + item.Id.ToString());
                }
                Stopwatch timeout = Stopwatch.StartNew();
                foreach (IProcessHandle handle in handles) if (!handle.Wait(0)) handle.Terminate();
                foreach (IProcessHandle handle in handles)
                {
                    int remaining = (int)Math.Max(0, 5000 - timeout.ElapsedMilliseconds);
                    if (!handle.Wait(remaining)) throw new IOException("UNINSTALL_PROCESS_STILL_RUNNING:" + handle.Id.ToString());
                }
            }
            finally { for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose(); }
        }
    }
    public static void StopOrphanWebViews(string exeName, int selfPid, string[] webViewDirs) { Administrator(); StopOrphanWebViewsCore(exeName, selfPid, webViewDirs, new ProcessSystem()); }
    /// <summary>
    /// Delegates the stop to ArkTunNativeDeployment after the administrator check.
    /// </summary>
    public static void StopService() { Administrator(); ArkTunNativeDeployment.StopServiceForUninstall(); }
    /// <summary>
    /// Hands the native deployment's work and code directories, the current and legacy elevated
    /// work folders under a known folder, and the canonical SID to
    /// ArkTunNativeDeployment.Uninstall.
    /// </summary>
    public static void RemoveService(string userSid)
    {
        Administrator();
        string shared = KnownFolder("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97");
        string current = Path.Combine(shared, @"Melvania\ElevatedWork");
        string legacy = Path.Combine(shared, @"SpeedElevatedWork_melvania");
        ArkTunNativeDeployment.Uninstall(ArkTunNativePaths.WorkDir, ArkTunNativePaths.CodeDir, current, Sid(userSid), legacy);
    }

    [DllImport("shell32.dll", CharSet=CharSet.Unicode, EntryPoint="SHGetKnownFolderPath")] static extern int SHGetKnownFolderPath(ref Guid id,uint flags,IntPtr token,out IntPtr path);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, EntryPoint="GetWindowsDirectory")] static extern uint GetWindowsDirectory(StringBuilder buffer,uint size);
    [DllImport("kernel32.dll", SetLastError=true, EntryPoint="OpenProcess")] static extern IntPtr OpenProcess(uint access,bool inherit,uint id);
    [DllImport("kernel32.dll", SetLastError=true, EntryPoint="CloseHandle")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError=true, EntryPoint="ProcessIdToSessionId")] static extern bool ProcessIdToSessionId(uint id,out uint session);
    [DllImport("kernel32.dll", SetLastError=true, EntryPoint="GetProcessTimes")] static extern bool GetProcessTimes(IntPtr process,out FILETIME created,out FILETIME exited,out FILETIME kernel,out FILETIME user);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode, EntryPoint="QueryFullProcessImageName")] static extern bool QueryFullProcessImageName(IntPtr process,uint flags,StringBuilder image,ref uint size);
    [DllImport("kernel32.dll", SetLastError=true, EntryPoint="WaitForSingleObject")] static extern uint WaitForSingleObject(IntPtr process,uint milliseconds);
    [DllImport("kernel32.dll", SetLastError=true, EntryPoint="TerminateProcess")] static extern bool TerminateProcess(IntPtr process,uint exitCode);
    /// <summary>
    /// With CharSet.Unicode, the Unicode export is bound. The result is one LocalFree block that
    /// holds both the pointer array and the strings, and every caller frees it in a finally.
    /// </summary>
    [DllImport("shell32.dll", SetLastError=true, CharSet=CharSet.Unicode, EntryPoint="CommandLineToArgv")] static extern IntPtr CommandLineToArgv(string commandLine,out int count);
    [DllImport("kernel32.dll", EntryPoint="LocalFree")] static extern IntPtr LocalFree(IntPtr memory);
}
