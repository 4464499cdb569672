/*
 * Deletes an installed application folder after the process that asked for it exits, running from
 * its own copy of the executable inside a per-run folder under a maintenance root. Run checks that
 * copy's layout, owners and ACLs, reads a JSON plan from beside it, and rejects targets that are,
 * contain or sit inside system and product folders. It opens every entry of the target tree and
 * records each one's volume and file index, confirms the parent by image path, creation time and
 * liveness, then waits for it to exit. It then deletes the tree bottom-up through handles whose
 * path and identity are checked again. Results go to cleanup.ready, cleanup.done or cleanup.error,
 * and on success the run folder is queued for deletion at reboot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace ArkUninstallCleanupImplementation {
    internal sealed class Cleanup {
        private const string ServiceExeName = "ElbeTec.exe";
        private const string StampName = "Melvania.install.ok";
        private const string LegacyStampName = "syrevia.install.ok";
        /// <summary>
        /// Passed to SHGetKnownFolderPath so the folder path is returned without checking that it
        /// exists; used for one entry of the forbidden list.
        /// </summary>
        private const uint KnownFolderDontVerify = 0x00004000;
        /// <summary>
        /// Five minutes for the parent to exit after cleanup.ready is written; past that Run fails
        /// with UNINSTALL_PARENT_TIMEOUT.
        /// </summary>
        private const uint ParentWaitMilliseconds = 300000;
        /// <summary>
        /// Measured by deletionClock, which starts only after the parent has exited, so pinning and
        /// waiting do not count against it.
        /// </summary>
        private const int DeletionBudgetMilliseconds = 60000;
        /// <summary>
        /// Checked against entryCount, which is never reset, so it caps entries pinned before
        /// deletion and entries discovered during deletion together.
        /// </summary>
        private const int MaximumEntries = 50000;
        /// <summary>
        /// While false, Run requires an administrator, ACLs are checked, the maintenance root and
        /// product folders are forbidden targets, and reboot-time self removal is scheduled.
        /// </summary>
        private static readonly bool IsolatedTesting = false;
        private static readonly bool UnifiedStorage = true;
        private static readonly string BootstrapRoot = Path.Combine(KnownFolder("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97"), "Melvania", "TunBootstrap");
        private static readonly string MaintenanceRoot = Path.Combine(KnownFolder("905E63B6-C1BF-494E-B29C-65B732D3D21A"), "MelvaniaSetupMaintenance");
        private static readonly string[] ProductChildren = {"TunService", "TunService-Staging", "TunBootstrap"};

        /// <summary>
        /// Handles on the snapshot's ancestors, the plan file, the running executable and the
        /// target's ancestors, released in reverse order only in Run's finally block.
        /// </summary>
        private readonly List<SafeFileHandle> pins = new List<SafeFileHandle>();
        /// <summary>
        /// The 64K character limit matches the 65536-byte limit ReadPlan applies to the plan file.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024, RecursionLimit = 16 };
        private readonly Stopwatch deletionClock = new Stopwatch();

        /// <summary>
        /// Pinned tree of the target folder; each Node's Handle is set to null once that entry has
        /// been deleted or released.
        /// </summary>
        private Node target;
        private string snapshot;
        private string selfPath;
        private string nonce;
        private int parentPid;
        private int entryCount;
        private bool snapshotValidated;
        /// <summary>
        /// Set by ValidateTarget when the target is the shared product folder; the root is then
        /// kept and its ProductChildren entries are left out of listing and deletion.
        /// </summary>
        private bool preserveProductRoot;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)] private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, out Information information);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint size, uint flags);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref Disposition value, uint size);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref BasicInformation value, uint size);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern uint GetModuleFileName(IntPtr module, StringBuilder value, uint size);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool QueryFullProcessImageName(IntPtr handle, uint flags, StringBuilder name, ref uint size);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetProcessTimes(IntPtr process, out System.Runtime.InteropServices.ComTypes.FILETIME created, out System.Runtime.InteropServices.ComTypes.FILETIME exited, out System.Runtime.InteropServices.ComTypes.FILETIME kernel, out System.Runtime.InteropServices.ComTypes.FILETIME user);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool MoveFileEx(string existing, string replacement, uint flags);
        [DllImport("shell32.dll", CharSet=CharSet.Unicode)] private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr value);

        private static string KnownFolder(string identifier, uint flags = 0) {
            Guid guid = new Guid(identifier);
            IntPtr raw;
            // A failed HRESULT becomes an exception here, so callers never see a null path.
            int hr = SHGetKnownFolderPath(ref guid, flags, IntPtr.Zero, out raw);
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
            try { return Canonical(Marshal.PtrToStringUni(raw)); } finally { Marshal.FreeCoTaskMem(raw); }
        }

        private static string Canonical(string path) {
            // Rejecting wildcard, quote and NUL characters up front means none of them can reach
            // the Win32 calls that later use the result.
            if (string.IsNullOrEmpty(path) || path.Length > 32760 || path.IndexOfAny(new[] { '\0', '"', '*', '?', '<', '>', '|' }) >= 0) throw new IOException("UNINSTALL_UNSAFE_PATH");
            string raw;
            if (path.StartsWith("\\\\", StringComparison.Ordinal)) {
                // Device and long-path prefixes and any colon in a UNC path are refused, so only
                // \\server\share\... forms pass; both the server and share parts must be
                // non-empty.
                if (path.StartsWith("\\\\.\\", StringComparison.Ordinal) || path.StartsWith("\\\\?\\", StringComparison.Ordinal) || path.IndexOf(':') >= 0) throw new IOException("UNINSTALL_UNSAFE_PATH");
                string[] parts = path.Substring(2).Replace('/', '\\').Split(new[] { '\\' });
                if (parts.Length < 2 || parts[0].Length == 0 || parts[1].Length == 0) throw new IOException("UNINSTALL_UNSAFE_PATH");
                // Empty components are refused except after a trailing separator: \\srv\share\
                // passes, \\srv\\share fails.
                for (int i = 0; i < parts.Length - 1; i++) if (parts[i].Length == 0) throw new IOException("UNINSTALL_UNSAFE_PATH");
                raw = path.Substring(2).Replace('/', '\\');
            } else {
                // Only a drive letter followed by a separator is accepted, so relative forms such
                // as C:foo and stream names such as a.txt:x are rejected.
                if (!System.Text.RegularExpressions.Regex.IsMatch(path, "^[a-zA-Z]:[\\\\/]") || path.IndexOf(':', 2) >= 0) throw new IOException("UNINSTALL_UNSAFE_PATH");
                raw = path.Substring(3).Replace('/', '\\');
            }
            foreach (string part in raw.Split(new[] { '\\' })) {
                // A component of . or .., or one ending in a dot or space, could name a different
                // object once Windows normalizes it, so such paths are rejected instead of being
                // rewritten.
                if (part == "." || part == ".." || (part.Length > 0 && (part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)))) throw new IOException("UNINSTALL_UNSAFE_PATH");
                foreach (char character in part) if (character < 0x20) throw new IOException("UNINSTALL_UNSAFE_PATH");
            }
            // Trailing separators are trimmed so comparisons are stable, and a bare drive gets one
            // back: C:\ normalizes to C: and is returned as C:\ again.
            string result = Path.GetFullPath(path).TrimEnd('\\', '/');
            if (result.Length == 2 && result[1] == ':') result += "\\";
            return result;
        }
        private static bool Equal(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Matches only strict descendants, with the separator appended so C:\App does not match
        /// C:\Apple.
        /// </summary>
        private static bool Within(string child, string root) { return child.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase); }
        private static Exception Win32() { return new Win32Exception(Marshal.GetLastWin32Error()); }

        /// <summary>
        /// Confirms an open handle names exactly the expected object: not a reparse point, not a
        /// file with extra hard links, of the requested kind when directory is non-null, and with a
        /// final path equal to expected after canonicalization. The returned information supplies
        /// the volume and file index that SameIdentity compares.
        /// </summary>
        private static Information Validate(SafeFileHandle handle, string expected, bool? directory) {
            if (handle.IsInvalid) throw Win32();
            Information info;
            if (!GetFileInformationByHandle(handle, out info)) throw Win32();
            bool isDirectory = (info.Attributes & 0x00000010) != 0;
            // Directory hard links are unsupported on NTFS; files may carry spoofing links.
            if ((info.Attributes & 0x00000400) != 0 || (!isDirectory && info.Links != 1)) throw new IOException("UNINSTALL_UNSAFE_LINK");
            if (directory.HasValue && directory.Value != isDirectory) throw new IOException("UNINSTALL_UNSAFE_OBJECT");
            var raw = new StringBuilder(32768);
            uint written = GetFinalPathNameByHandle(handle, raw, (uint)raw.Capacity, 0);
            if (written == 0 || written >= (uint)raw.Capacity) throw new IOException("UNINSTALL_UNSAFE_HANDLE");
            string final = raw.ToString();
            // Final paths come back as \\?\C:\... or \\?\UNC\server\share\...; both are reduced to
            // the plain forms Canonical accepts, and any other prefix, such as a volume GUID path,
            // is refused.
            if (final.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) final = "\\\\" + final.Substring(8);
            else if (final.StartsWith("\\\\?\\", StringComparison.Ordinal)) final = final.Substring(4);
            else throw new IOException("UNINSTALL_UNSAFE_HANDLE");
            if (!Equal(Canonical(final), Canonical(expected))) throw new IOException("UNINSTALL_UNSAFE_PATH");
            return info;
        }

        private static SafeFileHandle Open(string path, uint access, bool? directory, uint creation) {
            // Opens with backup semantics so directories can be opened, and with
            // open-reparse-point so a link is opened as itself and then rejected by Validate.
            // Delete sharing is not granted.
            var handle = CreateFile(path, access, 3, IntPtr.Zero, creation, 0x02000000 | 0x00200000 | 0x00000080, IntPtr.Zero);
            try { Validate(handle, path, directory); return handle; } catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// Every ancestor up to the drive root stays open until Run ends, so none of them can be
        /// renamed or replaced while the tree below is checked and deleted. A handle with attribute
        /// access alone takes no share access and blocks nothing, so list access (0x01) is asked too.
        /// </summary>
        private void PinAncestors(string path) {
            DirectoryInfo dir = new DirectoryInfo(path);
            // The walk ends after the drive root, whose Parent is null; each level is opened as a
            // directory and validated, so a link anywhere in the chain aborts the run.
            while (dir != null) {
                var handle = Open(dir.FullName, 0x00000081, true, 3);
                pins.Add(handle);
                dir = dir.Parent;
            }
        }

        /// <summary>
        /// Accepts LocalSystem, the built-in Administrators group and one fixed service SID.
        /// </summary>
        internal static bool TrustedSid(string value) {
            return value == "S-1-5-18" || value == "S-1-5-32-544" || value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
        }

        /// <summary>
        /// Requires a trusted owner and refuses any allow entry that applies to the object itself
        /// and grants delete, permission-change or ownership rights to another SID. Deny entries
        /// are not examined. Entries that are only inherited downward are skipped because they do
        /// not affect this object.
        /// </summary>
        private static void AssertProtectedAcl(string path, bool ancestor) {
            if (IsolatedTesting) return;
            CommonObjectSecurity security = Directory.Exists(path) ? (CommonObjectSecurity)Directory.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner) : File.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner);
            if (!TrustedSid(security.GetOwner(typeof(SecurityIdentifier)).Value)) throw new IOException("UNINSTALL_UNTRUSTED_SNAPSHOT_OWNER");
            FileSystemRights mask = FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            // Ancestors may grant write to others, since that lets them add entries but not
            // replace the checked ones; the snapshot, the maintenance root and the checked files
            // may not.
            if (!ancestor) mask |= FileSystemRights.Write;
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                if (rule.AccessControlType == AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 && (rule.FileSystemRights & mask) != 0 && !TrustedSid(rule.IdentityReference.Value)) throw new IOException("UNINSTALL_UNTRUSTED_SNAPSHOT_ACL");
            }
        }

        private string ReadPlan() {
            string path = Path.Combine(snapshot, "cleanup.request.json");
            // This handle stays in pins until Run ends and does not share delete, so the plan
            // cannot be renamed or deleted while it is in use.
            var handle = Open(path, 0x80000000, false, 3);
            pins.Add(handle);
            AssertProtectedAcl(path, false);
            // Read sharing only: the open fails if anyone holds the plan open for writing, and no
            // writer can open it while it is read.
            using (var opened = CreateFile(path, 0x80000000, 1, IntPtr.Zero, 3, 0x00200080, IntPtr.Zero)) {
                Validate(opened, path, false);
                using (var stream = new FileStream(opened, FileAccess.Read)) {
                    if (stream.Length > 65536) throw new IOException("UNINSTALL_PLAN_TOO_LARGE");
                    // The decoder throws on malformed UTF-8. That exception is not an IOException,
                    // so Run reports it as UNINSTALL_INVALID_PLAN.
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Must run first in Run: it fills selfPath and snapshot, which ReadPlan and WriteResult
        /// depend on, and sets snapshotValidated only after every check has passed.
        /// </summary>
        private void InitializeSnapshot() {
            var raw = new StringBuilder(32768);
            uint written = GetModuleFileName(IntPtr.Zero, raw, (uint)raw.Capacity);
            if (written == 0 || written >= (uint)raw.Capacity) throw new IOException("UNINSTALL_EXECUTABLE_UNAVAILABLE");
            selfPath = Canonical(raw.ToString());
            // The snapshot is the folder holding the running executable, so the plan and result
            // files are always read and written beside this copy.
            snapshot = Canonical(Path.GetDirectoryName(selfPath));
            string maintenance = Canonical(MaintenanceRoot);
            // The expected layout is <maintenance root>\<32 hex digits>\ElbeTec.exe on a
            // drive-letter path.
            if (!System.Text.RegularExpressions.Regex.IsMatch(selfPath, "^[a-zA-Z]:\\\\") || !System.Text.RegularExpressions.Regex.IsMatch(maintenance, "^[a-zA-Z]:\\\\") || !Equal(Path.GetDirectoryName(snapshot), maintenance) || !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(snapshot), "^[0-9a-fA-F]{32}$") || !Equal(Path.GetFileName(selfPath), ServiceExeName)) throw new IOException("UNINSTALL_UNTRUSTED_SNAPSHOT_PATH");
            PinAncestors(snapshot);
            var dir = new DirectoryInfo(snapshot);
            while (dir != null) {
                // The snapshot and the maintenance root are checked with write included; every
                // other ancestor up to the drive root is checked with the looser mask.
                AssertProtectedAcl(dir.FullName, !Equal(dir.FullName, snapshot) && !Equal(dir.FullName, maintenance));
                dir = dir.Parent;
            }
            var self = Open(selfPath, 0x80000000, false, 3);
            pins.Add(self);
            AssertProtectedAcl(selfPath, false);
            snapshotValidated = true;
        }

        private static string Text(Dictionary<string, object> plan, string key) {
            object value;
            // A missing key, a null value and a non-string value are all rejected the same way.
            if (!plan.TryGetValue(key, out value) || !(value is string)) throw new IOException("UNINSTALL_INVALID_PLAN");
            return (string)value;
        }

        /// <summary>
        /// Throws unless the target is safe to delete: not a drive root, not equal to or an
        /// ancestor of any known system folder, the temp folder or a caller-supplied protected
        /// root, not below the folder held in windows, and not overlapping the maintenance root or
        /// any product folder. It also decides preserveProductRoot.
        /// </summary>
        private void ValidateTarget(string app, string[] protectedRoots) {
            string drive = Canonical(Path.GetPathRoot(app));
            if (Equal(app, drive)) throw new IOException("UNINSTALL_UNSAFE_ROOT");
            string windows = KnownFolder("F38BF404-1D43-42F2-9305-67DE0B28FC23"), programFiles = KnownFolder("905E63B6-C1BF-494E-B29C-65B732D3D21A");
            string localAppData = KnownFolder("F1B32785-6FBA-4FCF-9D55-7B8E7F157091"), localPrograms = Path.Combine(localAppData, "Programs");
            var roots = new List<string> { windows, programFiles, KnownFolder("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97"), KnownFolder("5E6C858F-0E22-4760-9AFE-EA3317B67173"), localAppData, localPrograms, KnownFolder("5CD7AEE2-2219-4A67-B85D-6C9CE15660CB", KnownFolderDontVerify), KnownFolder("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D"), Canonical(Path.GetTempPath()) };
            // This folder is optional: a COMException from its lookup leaves it off the list,
            // while other failures still propagate.
            try { roots.Add(KnownFolder("7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E")); } catch (System.Runtime.InteropServices.COMException) { }
            foreach (string protectedRoot in protectedRoots) roots.Add(Canonical(protectedRoot));
            foreach (string root in roots) if (Equal(app, root) || Within(root, app)) throw new IOException("UNINSTALL_UNSAFE_ROOT");
            if (Within(app, windows)) throw new IOException("UNINSTALL_UNSAFE_ROOT");
            string canonicalBootstrap = Canonical(BootstrapRoot);
            // BootstrapRoot ends in TunBootstrap, so legacyRoot is its parent product folder.
            string legacyRoot = Equal(Path.GetFileName(canonicalBootstrap), "TunBootstrap") ? Path.GetDirectoryName(canonicalBootstrap) : null;
            string legacyLocal = IsolatedTesting ? Path.GetDirectoryName(legacyRoot ?? canonicalBootstrap) : programFiles;
            if (UnifiedStorage && !IsolatedTesting) {
                if (Equal(app, legacyRoot) || Within(app, legacyRoot) || Within(legacyRoot, app)) throw new IOException("UNINSTALL_UNSAFE_ROOT");
            }
            string sharedRoot = Canonical(Path.Combine(programFiles, "Melvania"));
            // Example: a target equal to programFiles\Melvania keeps that folder and its
            // TunService, TunService-Staging and TunBootstrap children, and removes everything
            // else inside it.
            preserveProductRoot = Equal(app, legacyRoot) || (UnifiedStorage && !IsolatedTesting && Equal(app, sharedRoot));
            var traversal = new List<string>();
            if (!IsolatedTesting) traversal.Add(Canonical(MaintenanceRoot));
            if (legacyRoot == null) traversal.Add(canonicalBootstrap);
            else {
                if (!preserveProductRoot) foreach (string child in ProductChildren) traversal.Add(Path.Combine(legacyRoot, child));
            }
            // The shared product children are forbidden only when the target is some other folder;
            // when the target is the shared root, ChildPaths skips them instead.
            if (UnifiedStorage && !IsolatedTesting && !Equal(app, sharedRoot)) foreach (string child in ProductChildren) traversal.Add(Path.Combine(sharedRoot, child));
            foreach (string child in new[] { "SpeedTunBootstrap", "RalnebexTunBootstrap", "SpeedTunService", "RalnebexTunService" }) traversal.Add(Canonical(Path.Combine(legacyLocal, child)));
            foreach (string stagingRoot in new[] { "SpeedTunService", "RalnebexTunService" }) traversal.Add(Canonical(Path.Combine(legacyLocal, stagingRoot + "-Staging")));
            string speedRoot = Canonical(Path.Combine(legacyLocal, "Speed"));
            if (!Equal(speedRoot, legacyRoot)) foreach (string child in ProductChildren) traversal.Add(Canonical(Path.Combine(speedRoot, child)));
            foreach (string root in traversal) {
                // Equal and contained targets are refused as well as ancestors, so the target can
                // neither be nor hold nor sit inside any of these folders.
                if (Equal(app, root) || Within(app, root) || Within(root, app)) throw new IOException("UNINSTALL_UNSAFE_ROOT");
            }
        }

        /// <summary>
        /// Lists a directory lazily, canonicalizing every entry, so an entry name Canonical
        /// rejects, such as one ending in a dot, aborts the whole run. At depth 0 with
        /// preserveProductRoot set, the ProductChildren names are skipped.
        /// </summary>
        private IEnumerable<string> ChildPaths(string directory, int depth) {
            foreach (string raw in Directory.GetFileSystemEntries(directory)) {
                string child = Canonical(raw);
                if (!preserveProductRoot || depth != 0 || !Array.Exists(ProductChildren, delegate (string name) { return Equal(name, Path.GetFileName(child)); })) yield return child;
            }
        }
        /// <summary>
        /// Recursively opens every entry below path and records its identity. Directories are
        /// recognized from the handle's attributes, not the path. If any descendant fails, the part
        /// already opened is released before rethrowing.
        /// </summary>
        private Node PinTree(string path, int depth) {
            if (++entryCount > MaximumEntries || depth > 128) throw new IOException("UNINSTALL_TREE_LIMIT");
            // Read-attributes access only, so this handle keeps the object's identity without
            // blocking other openers.
            var handle = Open(path, 0x00000080, null, 3);
            var info = Validate(handle, path, null);
            var node = new Node { Path = path, Handle = handle, Identity = info, Directory = (info.Attributes & 0x00000010) != 0 };
            try {
                if (node.Directory) foreach (string child in ChildPaths(path, depth)) node.Children.Add(PinTree(child, depth + 1));
                return node;
            } catch { DisposeTree(node); throw; }
        }
        private static void DisposeTree(Node node) { if (node == null) return; foreach (var child in node.Children) DisposeTree(child); if (node.Handle != null) { node.Handle.Dispose(); node.Handle = null; } }
        /// <summary>
        /// Volume serial number plus file index identify one object on disk, so a same-named
        /// replacement does not match.
        /// </summary>
        private static bool SameIdentity(Information first, Information second) { return first.Volume == second.Volume && first.IndexHigh == second.IndexHigh && first.IndexLow == second.IndexLow; }
        private void CheckBudget() { if (deletionClock.ElapsedMilliseconds >= DeletionBudgetMilliseconds) throw new IOException("UNINSTALL_DELETE_TIMEOUT"); }
        /// <summary>
        /// Information class 4 is the delete disposition; the last Win32 error is returned instead
        /// of thrown so callers can retry some codes.
        /// </summary>
        private static int SetDeleteDisposition(SafeFileHandle handle, ref Disposition disposition) {
            if (SetFileInformationByHandle(handle, 4, ref disposition, (uint)Marshal.SizeOf(typeof(Disposition)))) return 0;
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Swaps the pinning handle for one with delete and attribute-write access. Access-denied,
        /// sharing and lock violations (5, 32, 33) are retried every 50 ms until the deletion
        /// budget runs out. Any reopened object whose path, kind or file identity differs from the
        /// pinned one is refused.
        /// </summary>
        private SafeFileHandle OpenForDelete(Node node) {
            node.Handle.Dispose();
            node.Handle = null;
            while (true) {
                CheckBudget();
                var opened = CreateFile(node.Path, 0x00000080 | 0x00000100 | 0x00010000, 3, IntPtr.Zero, 3, 0x02000000 | 0x00200000 | 0x00000080, IntPtr.Zero);
                if (!opened.IsInvalid) {
                    try { if (!SameIdentity(Validate(opened, node.Path, node.Directory), node.Identity)) throw new IOException("UNINSTALL_OBJECT_REPLACED"); return opened; }
                    catch { opened.Dispose(); throw; }
                }
                int error = Marshal.GetLastWin32Error();
                opened.Dispose();
                if (error != 5 && error != 32 && error != 33) throw new Win32Exception(error);
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Deletes children first, then marks the node for deletion on its own handle; the object
        /// disappears when that handle is closed in finally. A null Handle afterwards tells the
        /// parent's next listing that this child is finished. With preserveProductRoot at depth 0,
        /// the root keeps its pinning handle and is only emptied.
        /// </summary>
        private void DeleteTree(Node node, int depth) {
            CheckBudget();
            bool preserveRoot = preserveProductRoot && depth == 0;
            if (!preserveRoot) node.Handle = OpenForDelete(node);
            try {
                while (true) {
                    CheckBudget();
                    bool discovered = false;
                    if (node.Directory) foreach (string raw in ChildPaths(node.Path, depth)) {
                        Node child = null;
                        // Children pinned earlier are matched by path. Entries that appeared after
                        // pinning are pinned now and deleted like the rest. A child already deleted
                        // stays listed while another process holds a handle to it; its removal is
                        // pending and it cannot be opened again, so it is skipped.
                        foreach (var pinned in node.Children) if (Equal(pinned.Path, raw)) { child = pinned; break; }
                        if (child != null && child.Handle == null) continue;
                        if (child == null) { child = PinTree(raw, depth + 1); node.Children.Add(child); }
                        DeleteTree(child, depth + 1);
                        discovered = true;
                    }
                    // Rechecked after the children are handled and right before the node itself is
                    // changed, so a swap made in the meantime stops the run.
                    Information info = Validate(node.Handle, node.Path, node.Directory);
                    if (!SameIdentity(info, node.Identity)) throw new IOException("UNINSTALL_OBJECT_REPLACED");
                    if (preserveRoot) {
                        // When any child was processed, the root is listed again to catch new
                        // entries; it returns once a pass finds nothing new to delete.
                        if (discovered) continue;
                        return;
                    }
                    if ((info.Attributes & 1) != 0) {
                        var basic = new BasicInformation { Attributes = info.Attributes & ~0x00000001U };
                        // In the basic information, zero attributes and zero times mean leave
                        // unchanged, so clearing read-only on an otherwise plain file needs the
                        // normal attribute, 0x80, written explicitly.
                        if (basic.Attributes == 0) basic.Attributes = 0x00000080;
                        if (!SetFileInformationByHandle(node.Handle, 0, ref basic, (uint)Marshal.SizeOf(typeof(BasicInformation)))) throw Win32();
                    }
                    var disposition = new Disposition { DeleteFile = 1 };
                    int deleteResult = SetDeleteDisposition(node.Handle, ref disposition);
                    if (deleteResult == 0) return;
                    if (deleteResult == 5 || deleteResult == 32 || deleteResult == 33) { System.Threading.Thread.Sleep(50); continue; }
                    // Error 145, directory not empty, is retried for directories, since entries
                    // that appeared late or are still pending removal remain listed. The loop
                    // lists the directory again.
                    if (!node.Directory || deleteResult != 145) throw new Win32Exception(deleteResult);
                    System.Threading.Thread.Sleep(25);
                }
            } finally { node.Handle.Dispose(); node.Handle = null; }
        }

        /// <summary>
        /// Writes one of the three fixed result files in the snapshot folder, creating it if
        /// needed, truncating it and writing UTF-8 without a byte order mark. Validate refuses the
        /// file if it is a link or has extra hard links.
        /// </summary>
        private void WriteResult(string name, string value) {
            if (!snapshotValidated || Array.IndexOf(new[] { "cleanup.ready", "cleanup.error", "cleanup.done" }, name) < 0) throw new IOException("UNINSTALL_INVALID_RESULT_PATH");
            using (var handle = Open(Path.Combine(snapshot, name), 0x40000000, false, 4))
            using (var stream = new FileStream(handle, FileAccess.Write)) {
                stream.SetLength(0);
                byte[] data = new UTF8Encoding(false).GetBytes(value);
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Used for both cleanup.ready and cleanup.done; it echoes the plan's nonce and parentPid
        /// alongside this process's id.
        /// </summary>
        private string ReadyJson() {
            return json.Serialize(new Dictionary<string, object> {
                { "schema", 1 },
                { "parentPid", parentPid },
                { "workerPid", Process.GetCurrentProcess().Id },
                { "nonce", nonce }
            });
        }

        /// <summary>
        /// Turns an exception into a single code string. A Win32Exception with code 5 gives
        /// UNINSTALL_WIN32_ERROR:5; a message such as UNINSTALL_TREE_LIMIT is passed through
        /// unchanged; anything else gives UNINSTALL_CLEANUP_FAILED plus the type name. Schedule
        /// failures are tested first so their reason is kept.
        /// </summary>
        private static string ErrorText(Exception error) {
            if (error is SnapshotScheduleException) return "UNINSTALL_SNAPSHOT_SCHEDULE_FAILED:" + ((SnapshotScheduleException)error).Reason;
            if (error is Win32Exception) return "UNINSTALL_WIN32_ERROR:" + ((Win32Exception)error).NativeErrorCode;
            string text = error.Message ?? "";
            if (System.Text.RegularExpressions.Regex.IsMatch(text, "^UNINSTALL_[A-Z_]+$")) return text;
            return "UNINSTALL_CLEANUP_FAILED:" + error.GetType().Name;
        }
        private sealed class SnapshotScheduleException : Exception { public readonly string Reason; public SnapshotScheduleException(string reason) : base("UNINSTALL_SNAPSHOT_SCHEDULE_FAILED") { Reason = reason; } }

        /// <summary>
        /// Queues the snapshot's files, then the snapshot folder, then the maintenance root for
        /// deletion through queueDelete. Errors on single files are collected so the remaining
        /// files are still queued. Only the first rejection is reported, and the maintenance root
        /// is queued only when nothing before it failed.
        /// </summary>
        private void ScheduleSelfCleanup(Func<string, bool> queueDelete) {
            string firstRejection = null;
            foreach (string name in new[] { "cleanup.request.json", "cleanup.ready", "cleanup.error", "cleanup.done", ServiceExeName }) {
                try {
                    string path = Path.Combine(snapshot, name);
                    if (!File.Exists(path)) continue;
                    // Each file is opened and validated first, so a link or a replaced file is
                    // reported instead of being queued.
                    using (Open(path, 0x00000080, false, 3)) if (!queueDelete(path) && firstRejection == null) firstRejection = "WIN32_" + Marshal.GetLastWin32Error();
                } catch (Exception error) { if (firstRejection == null) firstRejection = ErrorText(error); }
            }
            if (!queueDelete(snapshot) && firstRejection == null) firstRejection = "WIN32_" + Marshal.GetLastWin32Error();
            if (firstRejection != null) throw new SnapshotScheduleException(firstRejection);
            if (!queueDelete(MaintenanceRoot)) throw new SnapshotScheduleException("WIN32_" + Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Returns 0 only when the tree is deleted and self removal is scheduled; every failure
        /// returns 1 and, once the snapshot is validated, writes its code to cleanup.error. A
        /// scheduling failure can therefore leave both cleanup.done and cleanup.error behind.
        /// </summary>
        public int Run() {
            IntPtr parent = IntPtr.Zero;
            try {
                if (!IsolatedTesting) {
                    using (var identity = WindowsIdentity.GetCurrent()) if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new IOException("UNINSTALL_ADMIN_REQUIRED");
                }
                InitializeSnapshot();
                Dictionary<string, object> plan;
                // IOExceptions keep their own codes; any other parse failure becomes
                // UNINSTALL_INVALID_PLAN.
                try { plan = json.DeserializeObject(ReadPlan()) as Dictionary<string, object>; } catch (IOException) { throw; } catch { throw new IOException("UNINSTALL_INVALID_PLAN"); }
                // Exactly eight keys are allowed: schema, parentPid, appDir, executableName,
                // nonce, userSid, parentCreationTime and protectedRoots, so an extra key fails as
                // surely as a missing one. The serializer yields int only for values within Int32
                // range.
                if (plan == null || plan.Count != 8 || !plan.TryGetValue("schema", out object schema) || !(schema is int) || (int)schema != 1 || !plan.TryGetValue("parentPid", out object rawPid) || !(rawPid is int) || (int)rawPid <= 0) throw new IOException("UNINSTALL_INVALID_PLAN");
                parentPid = (int)rawPid;
                if (parentPid == Process.GetCurrentProcess().Id) throw new IOException("UNINSTALL_INVALID_PARENT");
                string app = Canonical(Text(plan, "appDir"));
                string executableName = Text(plan, "executableName");
                if (string.IsNullOrEmpty(executableName) || !Equal(Path.GetFileName(executableName), executableName) || executableName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || !executableName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("UNINSTALL_INVALID_EXECUTABLE");
                nonce = Text(plan, "nonce");
                if (!System.Text.RegularExpressions.Regex.IsMatch(nonce, "^[0-9a-fA-F]{32}$")) throw new IOException("UNINSTALL_INVALID_NONCE");
                if (!System.Text.RegularExpressions.Regex.IsMatch(Text(plan, "userSid"), "^S-1-(?:5-21|12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$")) throw new IOException("UNINSTALL_INVALID_USER");
                ulong expectedParentTime;
                // The creation time arrives as a decimal string, since a 64-bit file time can
                // exceed the range the JSON number types here read exactly.
                if (!ulong.TryParse(Text(plan, "parentCreationTime"), out expectedParentTime) || expectedParentTime == 0) throw new IOException("UNINSTALL_INVALID_PARENT");
                if (!plan.TryGetValue("protectedRoots", out object rawRoots) || !(rawRoots is object[])) throw new IOException("UNINSTALL_INVALID_PLAN");
                object[] roots = (object[])rawRoots;
                if (roots.Length > 32) throw new IOException("UNINSTALL_INVALID_PLAN");
                var protectedRoots = new List<string>();
                foreach (object raw in roots) { if (!(raw is string)) throw new IOException("UNINSTALL_INVALID_PLAN"); protectedRoots.Add((string)raw); }
                ValidateTarget(app, protectedRoots.ToArray());
                PinAncestors(Path.GetDirectoryName(app));
                // The target's ancestors and the whole tree are pinned while the parent is still
                // running, before its identity is checked.
                target = PinTree(app, 0);
                if (!target.Directory) throw new IOException("UNINSTALL_UNSAFE_OBJECT");
                bool productMarker = false;
                // Only a file named by one of the stamp constants directly inside the target
                // counts; a directory with that name or a deeper file does not.
                foreach (var child in target.Children) { string name = Path.GetFileName(child.Path); if (!child.Directory && (Equal(name, StampName) || Equal(name, LegacyStampName))) productMarker = true; }
                if (!productMarker) throw new IOException("UNINSTALL_PRODUCT_MARKER_MISSING");
                // Synchronize plus limited query access is enough for the image-name, time and
                // wait calls below.
                parent = OpenProcess(0x00100000 | 0x00001000, false, (uint)parentPid);
                if (parent == IntPtr.Zero) throw Win32();
                var image = new StringBuilder(32768);
                uint imageSize = (uint)image.Capacity;
                if (!QueryFullProcessImageName(parent, 0, image, ref imageSize)) throw Win32();
                if (!Equal(Canonical(image.ToString()), Canonical(Path.Combine(app, executableName)))) throw new IOException("UNINSTALL_PARENT_IMAGE_MISMATCH");
                System.Runtime.InteropServices.ComTypes.FILETIME created, ignored1, ignored2, ignored3;
                if (!GetProcessTimes(parent, out created, out ignored1, out ignored2, out ignored3)) throw Win32();
                // The high part goes through uint before shifting so a negative int does not
                // sign-extend; for example high 1 and low 2 give 4294967298. A zero-timeout wait
                // must return 258, meaning the process is still running, which together with the
                // creation time rules out a reused process id.
                if ((((ulong)(uint)created.dwHighDateTime << 32) | (uint)created.dwLowDateTime) != expectedParentTime || WaitForSingleObject(parent, 0) != 258) throw new IOException("UNINSTALL_PARENT_IDENTITY_MISMATCH");

                WriteResult("cleanup.ready", ReadyJson());
                uint wait = WaitForSingleObject(parent, ParentWaitMilliseconds);
                if (wait == 258) throw new IOException("UNINSTALL_PARENT_TIMEOUT");
                // Only 0, meaning the parent exited, lets deletion start; any other result is
                // reported as a Win32 error.
                if (wait != 0) throw Win32();
                deletionClock.Start();
                DeleteTree(target, 0);
                WriteResult("cleanup.done", ReadyJson());
                if (!IsolatedTesting) ScheduleSelfCleanup(path => MoveFileEx(path, null, 0x00000004));
                return 0;
            } catch (Exception error) {
                if (snapshotValidated) try { WriteResult("cleanup.error", ErrorText(error)); } catch { }
                return 1;
            } finally {
                if (parent != IntPtr.Zero) CloseHandle(parent);
                DisposeTree(target);
                // Pins are released in reverse order of acquisition, after the target tree's own
                // handles.
                for (int i = pins.Count - 1; i >= 0; i--) pins[i].Dispose();
            }
        }
        /// <summary>
        /// Layout for the delete-disposition class; DeleteFile set to 1 marks the object for
        /// removal when its last handle closes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Disposition { public byte DeleteFile; }
        /// <summary>
        /// Layout for the basic-information class; the times are left at zero so they are not
        /// changed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct BasicInformation { public long Created, Accessed, Written, Changed; public uint Attributes; }
        /// <summary>
        /// Layout of the by-handle file information: Volume holds the volume serial number and
        /// IndexHigh and IndexLow hold the file index that SameIdentity compares.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Information { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
        /// <summary>
        /// Identity holds the information taken when the entry was pinned; every later reopen is
        /// compared against it.
        /// </summary>
        private sealed class Node { public string Path; public bool Directory; public SafeFileHandle Handle; public Information Identity; public readonly List<Node> Children = new List<Node>(); }
    }
}
