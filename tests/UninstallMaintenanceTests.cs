/*
 * Tests uninstall maintenance: registering and removing the per-user uninstall entry, stopping
 * processes, and removing per-user caches. Most operations have a Core variant that takes
 * IRegistry, IRunRegistry or IProcessSystem fakes, which log every call. An empty call log
 * therefore proves that validation failed before any registry or process access. One test instead
 * uses the real per-user registry under HKEY_USERS and must leave it clean. Failures arrive as an
 * IOException with a fixed code in Message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[Collection("Mono registry")]
public class UninstallMaintenanceTests {
    const string Sid = "S-1-5-21-1-2-3-4242";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melvania";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// One fake serves both registry interfaces. Read returns the Entry set by the test, and writes
    /// and deletes only append to Calls. ReadRunValues always returns one value pointing at the
    /// app's executable and is not logged.
    /// </summary>
    sealed class Registry : ArkUninstallMaintenance.IRegistry, ArkUninstallMaintenance.IRunRegistry {
        public Dictionary<string, object> Entry;
        public readonly List<string> Calls = new List<string>();
        public Dictionary<string, object> Read(string sid, string key) { Calls.Add("Read " + key); return Entry; }
        public void Write(string sid, string key, Dictionary<string, object> values) { Calls.Add("Write " + key); }
        public void UpdateVersion(string sid, string key, string version) { Calls.Add("UpdateVersion " + key); }
        public void Delete(string sid, string key) { Calls.Add("Delete " + key); }
        public Dictionary<string, string> ReadRunValues(string sid) { return new Dictionary<string, string> { { "MelvaniaHelper", "\"C:\\App\\Melvania.exe\"" } }; }
        public void DeleteRunValue(string sid, string valueName) { Calls.Add("DeleteRun " + valueName); }
    }

    /// <summary>
    /// Every member logs its call. Open returns null and Snapshot returns an empty list, so nothing
    /// real is touched.
    /// </summary>
    sealed class Processes : ArkUninstallMaintenance.IProcessSystem {
        public readonly List<string> Calls = new List<string>();
        public int CurrentId { get { Calls.Add("CurrentId"); return 1; } }
        public ArkUninstallMaintenance.IProcessHandle Open(int id, bool terminate) { Calls.Add("Open " + id); return null; }
        public List<ArkUninstallMaintenance.ProcessRecord> Snapshot(int session) { Calls.Add("Snapshot"); return new List<ArkUninstallMaintenance.ProcessRecord>(); }
    }

    static string Fails(Action action) { return Assert.Throws<IOException>(action).Message; }

    // --unregister-uninstall with freshReset, through the real per-user registry (Mono's store).
    [Fact]
    public void FreshResetRemovesOwnedEntryFromTheUserHive() {
        // Opens the 64-bit view of HKEY_USERS. The finally passes false to DeleteSubKeyTree
        // because the test may already have removed the SID's subtree.
        using (RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64)) {
            try {
                using (RegistryKey entry = users.CreateSubKey(Sid + "\\" + UninstallKey)) entry.SetValue("DisplayName", "黑潮加速器");
                // This unrelated Run value must survive the reset.
                using (RegistryKey run = users.CreateSubKey(Sid + "\\" + RunKey)) run.SetValue("Other", "\"C:\\Other\\Other.exe\"");
                ArkUninstallMaintenance.UnregisterForFreshReset(Sid);
                Assert.Null(users.OpenSubKey(Sid + "\\" + UninstallKey));
                using (RegistryKey run = users.OpenSubKey(Sid + "\\" + RunKey)) Assert.Equal("\"C:\\Other\\Other.exe\"", run.GetValue("Other"));
                // Once the SID's whole hive is gone, the reset reports the hive as unavailable
                // instead of treating the entry as already removed.
                users.DeleteSubKeyTree(Sid);
                Assert.Equal("UNINSTALL_USER_HIVE_UNAVAILABLE", Fails(() => ArkUninstallMaintenance.UnregisterForFreshReset(Sid)));
            } finally { users.DeleteSubKeyTree(Sid, false); }
        }
    }

    /// <summary>
    /// A missing or whitespace-only DisplayName counts as blank and is deleted, and so is the owned
    /// name. Any other name is kept, and a UNINSTALL_ENTRY_RETAINED line naming the key and the
    /// DisplayName value goes to standard error.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(" ", true)]
    [InlineData("黑潮加速器", true)]
    [InlineData("暗影加速器", false)]
    public void FreshResetDeletesOnlyABlankOrOwnedEntry(string displayName, bool deleted) {
        var registry = new Registry { Entry = new Dictionary<string, object>() };
        if (displayName != null) registry.Entry["DisplayName"] = displayName;
        var previous = Console.Error;
        var error = new StringWriter();
        Console.SetError(error);
        // Console.Error is captured so the retained-entry line can be compared, and it is restored
        // even if the call throws.
        try { ArkUninstallMaintenance.UnregisterForFreshResetCore(Sid, registry); } finally { Console.SetError(previous); }
        // The Run value's name is not brand-exclusive, so it stays whatever its command.
        Assert.Equal(deleted ? new[] { "Read Melvania", "Delete Melvania" } : new[] { "Read Melvania" }, registry.Calls);
        Assert.Equal(deleted ? "" : "UNINSTALL_ENTRY_RETAINED|Melvania|DisplayName", error.ToString().Trim());
    }

    // The caller's SID, the executable name and the folder's form are checked before the
    // registry or any process is touched.
    [Fact]
    public void RequestsFailTheirOwnChecksBeforeRegistryOrProcesses() {
        var registry = new Registry();
        var processes = new Processes();
        // Each request fails one check. 4294967296 is one past the 32-bit range of a SID part,
        // S-1-5-18 and S-1-5-21-1-2-3 are not the expected user form, and a lowercase executable
        // name does not match exactly. A relative folder is unsafe.
        Assert.Equal("UNINSTALL_INVALID_USER_SID", Fails(() => ArkUninstallMaintenance.RegisterCore(@"C:\App", "Melvania.exe", "S-1-5-21-1-2-3-4294967296", "20240101", registry)));
        Assert.Equal("UNINSTALL_INVALID_USER_SID", Fails(() => ArkUninstallMaintenance.UnregisterCore(@"C:\App", "S-1-5-18", registry)));
        Assert.Equal("UNINSTALL_INVALID_USER_SID", Fails(() => ArkUninstallMaintenance.UnregisterForFreshResetCore("S-1-5-21-1-2-3", registry)));
        Assert.Equal("UNINSTALL_INVALID_EXECUTABLE_NAME", Fails(() => ArkUninstallMaintenance.RegisterCore(@"C:\App", "melvania.exe", Sid, "20240101", registry)));
        Assert.Equal("UNINSTALL_UNSAFE_DIRECTORY", Fails(() => ArkUninstallMaintenance.StopProcessesCore(@"App\Melvania", "Melvania.exe", 5, new string[0], processes, @"C:\Program Files\Melvania")));
        Assert.Empty(registry.Calls);
        Assert.Empty(processes.Calls);
    }

    // --uninstall-stop-processes with freshReset: no WebView2 directory means no process is looked at.
    [Fact]
    public void OrphanWebViewStopWithoutDirectoriesTouchesNoProcess() {
        // An empty list returns quietly through the public entry, and null does the same through
        // the Core variant without touching the process fake.
        ArkUninstallMaintenance.StopOrphanWebViews("Melvania.exe", 0, new string[0]);
        var processes = new Processes();
        ArkUninstallMaintenance.StopOrphanWebViewsCore("Melvania.exe", 0, null, processes);
        // A wrong executable name, seventeen directories and a relative directory each fail before
        // any process call.
        Assert.Equal("UNINSTALL_INVALID_EXECUTABLE_NAME", Fails(() => ArkUninstallMaintenance.StopOrphanWebViewsCore("Other.exe", 0, new string[0], processes)));
        Assert.Equal("UNINSTALL_INVALID_WEBVIEW_DIRECTORY", Fails(() => ArkUninstallMaintenance.StopOrphanWebViewsCore("Melvania.exe", 0, Enumerable.Repeat(@"C:\Users\u\AppData\Local\Melvania\Melvania\WebView2", 17).ToArray(), processes)));
        Assert.Equal("UNINSTALL_UNSAFE_DIRECTORY", Fails(() => ArkUninstallMaintenance.StopOrphanWebViewsCore("Melvania.exe", 0, new[] { @"Melvania\Melvania\WebView2" }, processes)));
        Assert.Empty(processes.Calls);
    }

    // The uninstall's per-user cache removal takes only a canonical user SID; its failure carries
    // the ARK_UNINSTALL_PRODUCT_DATA line the entry point prints, with control characters escaped.
    [Theory]
    [InlineData("S-1-5-18")]
    [InlineData("S-1-5-21-01-2-3-1001")]
    public void UpdateCacheRemovalRejectsANonCanonicalUser(string sid) {
        var error = Assert.Throws<IOException>(() => new ArkUninstallProductData.Removal().DeleteUpdateCaches("C:\\Data\n", sid));
        Assert.Equal("UNINSTALL_INVALID_USER", error.Message);
        Assert.Equal("ARK_UNINSTALL_PRODUCT_DATA|operation=validate;win32=none;path=C:\\Data\\u000A", error.Data[ArkUninstallProductData.Removal.DiagnosticPrefix]);
    }
}
