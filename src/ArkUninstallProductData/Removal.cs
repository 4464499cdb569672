/*
 * Deletes files, directory trees and empty directories under a drive-rooted path, and update-cache
 * folders named for one user SID. Each entry point resets the entry counter and goes through
 * WithParent, which opens every ancestor from the drive root down and passes the last parent
 * handle to a removal callback. Remove recurses depth-first over names from ReadNames, marks each
 * object for deletion on its own handle through MarkDeleted, and retries transient errors. One
 * Stopwatch started at construction bounds all calls on an instance, while retry windows are timed
 * per operation. The shared fields entries and removingUpdateCache mean calls on one instance must
 * not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ArkUninstallProductData
{
    // Every path component is opened relative to its parent handle, so no path is trusted after
    // the parent handle is fixed. Links are removed as links and never followed.
    internal sealed class Removal
    {
        /// <summary>
        /// Used both as the Data key and as the start of the diagnostic value;
        /// DeleteUpdateCacheRoot strips it to build its "retained" result.
        /// </summary>
        internal const string DiagnosticPrefix = "ARK_UNINSTALL_PRODUCT_DATA|";
        /// <summary>
        /// Data key for the raw Win32 code as an int, so callers can classify a failure without
        /// parsing text.
        /// </summary>
        private const string Win32ErrorKey = "ArkUninstallProductData.Win32Error";
        private const uint OpenReparsePoint = 0x00200000U;
        private const uint ReadAndWriteShare = 0x00000003U;
        private const uint AncestorAccess = 0x00000020U | 0x00000080U; // traverse + attributes
        private const uint RemovalAccess = 0x00000001U | 0x00000080U | 0x00000100U | 0x00010000U;
        private const uint Directory = 0x00000010U;
        private const uint ReparsePoint = 0x00000400U;
        private const uint ReadOnly = 0x00000001U;
        /// <summary>
        /// Written through FileDispositionInfoEx in place of the plain disposition when the object
        /// has the read-only attribute.
        /// </summary>
        private const uint DeleteIgnoringReadOnly = 0x00000011U;
        private const uint OpenExisting = 3U;
        private const uint FileFlagBackupSemantics = 0x02000000U;
        private const int FileDispositionInfo = 4;
        private const int FileAttributeTagInfo = 9;
        private const int FileFullDirectoryInfo = 14;
        private const int FileFullDirectoryRestartInfo = 15;
        private const int FileDispositionInfoEx = 21;
        private const int BufferBytes = 65536;
        /// <summary>
        /// Byte offsets inside each directory record of the name length and of the name text;
        /// ReadNames checks both against the record's bounds.
        /// </summary>
        private const int DirectoryNameLengthOffset = 60;
        private const int DirectoryNameOffset = 68;
        /// <summary>
        /// Counts names seen during one entry-point call; each public entry point resets it.
        /// </summary>
        private const int MaximumEntries = 50000;
        /// <summary>
        /// Limits both the number of path components and the depth of recursion.
        /// </summary>
        private const int MaximumDepth = 128;
        /// <summary>
        /// Caps the retry window for sharing conflicts while update caches are removed: with the
        /// default 15000 ms, sharing errors give up after 1000 ms while code 5 still gets 15000 ms.
        /// </summary>
        private const int CacheSharingRetryMilliseconds = 1000;
        private readonly int retryMilliseconds;
        private readonly int totalMilliseconds;
        private bool removingUpdateCache;
        /// <summary>
        /// Started at construction, so totalMilliseconds covers all calls on this instance
        /// together, not each call.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private int entries;

        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("ntdll.dll", EntryPoint = "NtCreateFile")]
        private static extern int NtCreateFile(out IntPtr file, uint access, ref ObjectAttributes attributes, out IoStatusBlock result,
            IntPtr allocation, uint fileAttributes, uint share, uint creation, uint options, IntPtr eaBuffer, uint eaLength);

        [DllImport("ntdll.dll", EntryPoint = "RtlNtStatusToDosError")]
        private static extern int RtlNtStatusToDosError(int status);

        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out AttributeTag result, uint size);

        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, IntPtr buffer, uint size);

        [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref Disposition value, uint size);

        [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref uint value, uint size);

        /// <summary>
        /// Defaults: a 15 s window for one retry run and 60 s for the instance's whole life.
        /// </summary>
        internal Removal(int retryMilliseconds = 15000, int totalMilliseconds = 60000)
        {
            this.retryMilliseconds = retryMilliseconds;
            this.totalMilliseconds = totalMilliseconds;
        }

        private static Exception WithDiagnostic(Exception error, string operation, string path, int? win32 = null)
        {
            var safePath = Regex.Replace(path ?? "", @"[\x00-\x1f\x7f]", m => "\\u" + ((int)m.Value[0]).ToString("X4"));
            error.Data[DiagnosticPrefix] = DiagnosticPrefix + "operation=" + operation + ";win32=" + (win32 == null ? "none" : win32.Value.ToString()) + ";path=" + safePath;
            if (win32.HasValue) error.Data[Win32ErrorKey] = win32.Value;
            return error;
        }

        private static Exception NativeError(int code, string operation, string path)
        {
            return WithDiagnostic(new System.ComponentModel.Win32Exception(code), operation, path, code);
        }

        /// <summary>
        /// Rejects empty, dot and over-long names and any separator, colon or NUL, so each
        /// component can name only one direct child of its parent.
        /// </summary>
        private static void ValidateName(string name, string path)
        {
            if (name.Length == 0 || name.Length > 255 || name == "." || name == ".." ||
                name.IndexOfAny(new char[] { '\\', '/', ':', '\0' }) >= 0) {
                throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_PATH"), "validate", path);
            }
        }

        /// <summary>
        /// Reads attributes and reparse tag together; 8 is the size of the two uint fields.
        /// </summary>
        private static uint ReadAttributes(SafeFileHandle handle, string path)
        {
            AttributeTag tag;
            if (!GetFileInformationByHandleEx(handle, FileAttributeTagInfo, out tag, 8)) {
                throw NativeError(Marshal.GetLastWin32Error(), "attributes", path);
            }
            return tag.Attributes;
        }

        /// <summary>
        /// The reparse check comes first, so a link to a directory is reported as a link, not as a
        /// directory.
        /// </summary>
        private static void AssertPlainDirectory(SafeFileHandle handle, string path)
        {
            var attrs = ReadAttributes(handle, path);
            if ((attrs & ReparsePoint) != 0) {
                throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_LINK"), "validate", path);
            }
            if ((attrs & Directory) == 0) {
                throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_OBJECT"), "validate", path);
            }
        }

        /// <summary>
        /// Two limits are checked: time since construction against totalMilliseconds, and, once
        /// retryStarted is set, time since the first retry. For example, with retryStarted 2000,
        /// elapsed 3100, removingUpdateCache set and lastError 32, the limit is 1000 and the call
        /// throws. With lastError 5 the limit stays 15000. The timeout carries lastError, so a
        /// sharing conflict can still be recognised later.
        /// </summary>
        private void CheckBudget(string operation, string path, int? lastError = null, long retryStarted = -1)
        {
            var elapsed = clock.ElapsedMilliseconds;
            var currentRetryLimit = removingUpdateCache && IsSharingConflict(lastError)
                ? Math.Min(retryMilliseconds, CacheSharingRetryMilliseconds)
                : retryMilliseconds;
            if (elapsed >= totalMilliseconds ||
                (retryStarted >= 0 && elapsed - retryStarted >= currentRetryLimit)) {
                throw WithDiagnostic(new IOException("UNINSTALL_PRODUCT_DATA_TIMEOUT"), operation, path, lastError);
            }
        }

        /// <summary>
        /// Only the first wait sets the start, so the window measures the whole run of retries;
        /// each wait sleeps 25 ms.
        /// </summary>
        private void WaitToRetry(ref long retryStarted)
        {
            if (retryStarted < 0) retryStarted = clock.ElapsedMilliseconds;
            Thread.Sleep(25);
        }

        private static bool IsSharingConflict(int? error)
        {
            return error == 32 || error == 33 || error == 303;
        }

        /// <summary>
        /// Code 5 and sharing conflicts are retried; every other code is final.
        /// </summary>
        private static bool IsTemporary(int error)
        {
            return error == 5 || IsSharingConflict(error);
        }

        /// <summary>
        /// Opens name relative to the parent handle through NtCreateFile. Returns null when codes 2
        /// or 3 show the object is missing, retries temporary codes until the budget runs out and
        /// throws on the rest. The caller owns and disposes the returned handle.
        /// </summary>
        private SafeFileHandle OpenChild(SafeFileHandle parent, string name, string path, uint access)
        {
            ValidateName(name, path);
            var unicodeName = Marshal.StringToHGlobalUni(name);
            var unicodePtr = IntPtr.Zero;
            try {
                // Lengths are in bytes, and Length excludes the terminator: "abc" gives 6 and 8.
                // ValidateName's 255-character limit keeps both within ushort.
                var unicode = new UnicodeString {
                    Buffer = unicodeName,
                    Length = (ushort)(name.Length * 2),
                    MaximumLength = (ushort)((name.Length + 1) * 2)
                };
                unicodePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
                Marshal.StructureToPtr(unicode, unicodePtr, false);
                // RootDirectory is a raw handle taken from parent, so parent must stay alive until
                // NtCreateFile returns.
                var attributes = new ObjectAttributes {
                    Length = (uint)Marshal.SizeOf(typeof(ObjectAttributes)),
                    RootDirectory = parent.DangerousGetHandle(),
                    ObjectName = unicodePtr,
                    Attributes = 0x40 | 0x1000
                };
                int? lastError = null;
                var retryStarted = -1L;
                while (true) {
                    CheckBudget("open", path, lastError, retryStarted);
                    IntPtr nativeFile;
                    IoStatusBlock ioStatus;
                    var status = NtCreateFile(out nativeFile, access | 0x00100000, ref attributes, out ioStatus,
                        IntPtr.Zero, 0, ReadAndWriteShare, 0x00000001, 0x00200020, IntPtr.Zero, 0);
                    // Keeps the parent SafeFileHandle from being finalized while its raw handle is
                    // in use.
                    GC.KeepAlive(parent);
                    // A non-negative NTSTATUS is success; other values are mapped to Win32 codes
                    // for classification.
                    if (status >= 0) return new SafeFileHandle(nativeFile, true);
                    var error = RtlNtStatusToDosError(status);
                    if (error == 2 || error == 3) return null;
                    if (!IsTemporary(error)) throw NativeError(error, "open", path);
                    lastError = error;
                    WaitToRetry(ref retryStarted);
                }
            } finally {
                // Runs on every exit, including the return from inside the loop; freeing
                // IntPtr.Zero does nothing.
                Marshal.FreeHGlobal(unicodePtr);
                Marshal.FreeHGlobal(unicodeName);
            }
        }

        /// <summary>
        /// Accepts only absolute "X:\" paths up to 32760 characters and validates every component
        /// before any handle is opened. A missing ancestor ends the call without invoking remove,
        /// so a missing target counts as done. Handles are disposed innermost first.
        /// </summary>
        private void WithParent(string path, Action<SafeFileHandle, string> remove)
        {
            if (string.IsNullOrEmpty(path) || !Regex.IsMatch(path, @"\A[A-Za-z]:\\") || path.Length > 32760) {
                throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_PATH"), "validate", path);
            }
            // "C:\A\B\c.txt" gives components A, B and c.txt; A and B are opened as ancestors, and
            // c.txt goes to remove. "C:\" alone or a trailing backslash leaves an empty component,
            // which ValidateName rejects.
            var components = path.Substring(3).Split('\\');
            if (components.Length > MaximumDepth) {
                throw WithDiagnostic(new IOException("UNINSTALL_TREE_LIMIT"), "validate", path);
            }
            foreach (var component in components) ValidateName(component, path);
            var root = path.Substring(0, 3);
            var handles = new List<SafeFileHandle>();
            try {
                CheckBudget("open", root);
                var parent = CreateFile(root, AncestorAccess,
                    ReadAndWriteShare, IntPtr.Zero, OpenExisting,
                    FileFlagBackupSemantics | OpenReparsePoint, IntPtr.Zero);
                // Read straight after CreateFile, before any other call can overwrite the last
                // error.
                var rootError = Marshal.GetLastWin32Error();
                // Added before the validity check, so an invalid handle is still disposed.
                handles.Add(parent);
                if (parent.IsInvalid) throw NativeError(rootError, "open", root);
                AssertPlainDirectory(parent, root);
                for (var i = 0; i < components.Length - 1; i++) {
                    root = Path.Combine(root, components[i]);
                    parent = OpenChild(parent, components[i], root, AncestorAccess);
                    if (parent == null) return;
                    handles.Add(parent);
                    AssertPlainDirectory(parent, root);
                }
                remove(parent, components[components.Length - 1]);
            } finally {
                for (var i = handles.Count - 1; i >= 0; i--) handles[i].Dispose();
            }
        }

        /// <summary>
        /// Repeatedly fills a 64 KB buffer; the first call uses the restart class to start from the
        /// first entry, and later calls continue. Records are walked through each one's next offset
        /// and checked before use. Every real name counts toward MaximumEntries, and code 18 ends
        /// the listing.
        /// </summary>
        private List<string> ReadNames(SafeFileHandle handle, string path, int? lastError, bool firstOnly = false)
        {
            var buffer = Marshal.AllocHGlobal(BufferBytes);
            var names = new List<string>();
            try {
                var infoClass = FileFullDirectoryRestartInfo;
                while (true) {
                    CheckBudget("enumerate", path, lastError);
                    if (!GetFileInformationByHandleEx(handle, infoClass, buffer, BufferBytes)) {
                        var error = Marshal.GetLastWin32Error();
                        if (error == 18) break;
                        throw NativeError(error, "enumerate", path);
                    }
                    infoClass = FileFullDirectoryInfo;
                    var offset = 0;
                    while (true) {
                        // Ensures the name-length field and name start lie inside the buffer
                        // before either is read.
                        if (offset > BufferBytes - DirectoryNameOffset) {
                            throw WithDiagnostic(new IOException("UNINSTALL_INVALID_DIRECTORY_ENTRY"), "enumerate", path);
                        }
                        var next = Marshal.ReadInt32(buffer, offset);
                        var nameLength = Marshal.ReadInt32(buffer, offset + DirectoryNameLengthOffset);
                        // The last record has next 0 and takes the rest of the buffer: at offset
                        // 65000 that is 536 bytes.
                        var recordLength = next == 0 ? BufferBytes - offset : next;
                        // The name must be an even, non-zero byte count that fits in the record,
                        // so reading nameLength/2 characters stays inside the buffer.
                        if (recordLength < DirectoryNameOffset || recordLength > BufferBytes - offset ||
                            nameLength < 2 || nameLength > recordLength - DirectoryNameOffset || (nameLength & 1) != 0) {
                            throw WithDiagnostic(new IOException("UNINSTALL_INVALID_DIRECTORY_ENTRY"), "enumerate", path);
                        }
                        var name = Marshal.PtrToStringUni(IntPtr.Add(buffer, offset + DirectoryNameOffset), nameLength / 2);
                        // Dot entries are neither returned nor counted.
                        if (name != "." && name != "..") {
                            if (++entries > MaximumEntries)
                                throw WithDiagnostic(new IOException("UNINSTALL_TREE_LIMIT"), "enumerate", path);
                            names.Add(name);
                            if (firstOnly) break;
                        }
                        if (next == 0) break;
                        offset += next;
                    }
                    // The inner break leaves the outer loop only once a name was found; a buffer
                    // holding only dot entries leads to another read.
                    if (firstOnly && names.Count > 0) break;
                }
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
            return names;
        }

        /// <summary>
        /// Read-only objects use the extended disposition with the flag that ignores read-only;
        /// others use the plain one. Returns 0 or the last Win32 error without throwing, leaving
        /// the decision to callers. The object goes away when its last handle closes.
        /// </summary>
        private static int MarkDeleted(SafeFileHandle handle, uint attributes)
        {
            if ((attributes & ReadOnly) != 0) {
                var flags = DeleteIgnoringReadOnly;
                if (SetFileInformationByHandle(handle, FileDispositionInfoEx, ref flags,
                        (uint)Marshal.SizeOf(typeof(uint)))) {
                    return 0;
                }
            } else {
                var disposition = new Disposition { DeleteFile = 1 };
                if (SetFileInformationByHandle(handle, FileDispositionInfo, ref disposition, 1)) {
                    return 0;
                }
            }
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Returns false if name is missing and true once it is marked. expectedDirectory checks
        /// the type of non-links at the top level; children pass null. Directories have their
        /// children removed before they are marked. A 145 result triggers listing again, since
        /// entries may have appeared; temporary codes wait; anything else throws.
        /// </summary>
        private bool Remove(SafeFileHandle parent, string name, string path, int depth, bool? expectedDirectory)
        {
            if (depth > MaximumDepth) throw WithDiagnostic(new IOException("UNINSTALL_TREE_LIMIT"), "validate", path);
            using (var handle = OpenChild(parent, name, path, RemovalAccess)) {
                if (handle == null) return false;
                var listChildren = true;
                int? lastError = null;
                var retryStarted = -1L;
                while (true) {
                    CheckBudget("delete", path, lastError, retryStarted);
                    var attributes = ReadAttributes(handle, path);
                    var reparse = (attributes & ReparsePoint) != 0;
                    var isDirectory = (attributes & Directory) != 0;
                    if (!reparse && expectedDirectory != null && expectedDirectory.Value != isDirectory) {
                        throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_OBJECT"), "validate", path);
                    }
                    if (listChildren && isDirectory && !reparse) {
                        foreach (var child in ReadNames(handle, path, lastError)) {
                            // A child actually removed counts as progress and restarts the retry
                            // window.
                            if (Remove(handle, child, path + "\\" + child, depth + 1, null)) retryStarted = -1L;
                        }
                    }
                    CheckBudget("delete", path, lastError, retryStarted);
                    var marked = MarkDeleted(handle, attributes);
                    if (marked == 0) return true;
                    // Entries are listed again only for a real directory that reported 145; after
                    // other temporary errors only marking is retried.
                    listChildren = isDirectory && !reparse && marked == 145;
                    if (!IsTemporary(marked) && !listChildren) throw NativeError(marked, "delete", path);
                    lastError = marked;
                    WaitToRetry(ref retryStarted);
                }
            }
        }

        /// <summary>
        /// Resets the counter so the entry limit applies to each call separately.
        /// </summary>
        private void RemoveTarget(string path, bool directory)
        {
            entries = 0;
            WithParent(path, (parent, name) => Remove(parent, name, path, 0, directory));
        }

        internal void DeleteTree(string path) { RemoveTarget(path, true); }
        internal void DeleteFile(string path) { RemoveTarget(path, false); }

        // Returns false when the directory is not empty.
        private bool MarkDirectoryDeletedIfEmpty(SafeFileHandle directory, string path)
        {
            CheckBudget("delete", path);
            var marked = MarkDeleted(directory, ReadAttributes(directory, path));
            // Any failure other than the not-empty code throws instead of returning false.
            if (marked != 0 && marked != 145) throw NativeError(marked, "delete", path);
            return marked == 0;
        }

        /// <summary>
        /// With clean set, the directory is marked for deletion if empty; otherwise it is only
        /// checked for one entry using firstOnly. A missing path returns false, and the target must
        /// be a plain directory.
        /// </summary>
        internal bool InspectOrDeleteEmptyDirectory(string path, bool clean)
        {
            entries = 0;
            var empty = false;
            WithParent(path, (parent, name) => {
                using (var handle = OpenChild(parent, name, path, RemovalAccess)) {
                    if (handle == null) return;
                    AssertPlainDirectory(handle, path);
                    empty = clean ? MarkDirectoryDeletedIfEmpty(handle, path) :
                        ReadNames(handle, path, null, true).Count == 0;
                }
            });
            return empty;
        }

        internal void DeleteEmptyDirectory(string path) { InspectOrDeleteEmptyDirectory(path, true); }

        /// <summary>
        /// Each child whose name matches is removed as a directory, so a matching file throws. The
        /// parent is then deleted only if empty; a non-empty parent stays without error.
        /// </summary>
        internal void DeleteMatchingDirectories(string path, Regex names)
        {
            entries = 0;
            WithParent(path, (parent, name) => {
                using (var handle = OpenChild(parent, name, path, RemovalAccess)) {
                    if (handle == null) return;
                    AssertPlainDirectory(handle, path);
                    foreach (var child in ReadNames(handle, path, null)) {
                        if (names.IsMatch(child)) Remove(handle, child, Path.Combine(path, child), 1, true);
                    }
                    MarkDirectoryDeletedIfEmpty(handle, path);
                }
            });
        }

        /// <summary>
        /// Accepts only S-1-5-21 or S-1-12-1 followed by exactly four numeric parts, and also
        /// rejects any string whose canonical SecurityIdentifier form differs. The SID becomes part
        /// of a single child name under root.
        /// </summary>
        internal string DeleteUpdateCaches(string root, string userSid)
        {
            if (userSid == null || !Regex.IsMatch(userSid, @"\AS-1-(?:5-21|12-1)(?:-[0-9]{1,10}){4}\z")) {
                throw WithDiagnostic(new IOException("UNINSTALL_INVALID_USER"), "validate", root);
            }
            var sid = new SecurityIdentifier(userSid);
            if (!string.Equals(sid.Value, userSid, StringComparison.Ordinal))
                throw WithDiagnostic(new IOException("UNINSTALL_INVALID_USER"), "validate", root);
            return DeleteUpdateCacheRoot(root, sid);
        }
        /// <summary>
        /// Removes update-cache-&lt;sid&gt; under root, then root itself if empty, and returns
        /// null. If the failure carries a sharing-conflict code, for example after a timeout, it
        /// returns a "retained" diagnostic instead of throwing; other failures propagate. The flag
        /// is cleared in finally.
        /// </summary>
        private string DeleteUpdateCacheRoot(string root, SecurityIdentifier sid)
        {
            entries = 0;
            removingUpdateCache = true;
            try {
                WithParent(root, (parent, name) => {
                    using (var handle = OpenChild(parent, name, root, RemovalAccess)) {
                        if (handle == null) return;
                        AssertPlainDirectory(handle, root);
                        var child = "update-cache-" + sid.Value;
                        Remove(handle, child, Path.Combine(root, child), 0, true);
                        CheckBudget("delete", root);
                        var marked = MarkDeleted(handle, ReadAttributes(handle, root));
                        if (marked != 0 && marked != 145) throw NativeError(marked, "delete", root);
                    }
                });
                return null;
            } catch (Exception error) {
                // Exceptions without a Win32 code give null here and are rethrown.
                if (!IsSharingConflict(error.Data[Win32ErrorKey] as int?)) throw;
                var diagnostic = (string)error.Data[DiagnosticPrefix];
                // For example
                // "ARK_UNINSTALL_PRODUCT_DATA|outcome=retained;operation=delete;win32=32;path=...".
                return "ARK_UNINSTALL_PRODUCT_DATA|outcome=retained;" +
                    diagnostic.Substring(DiagnosticPrefix.Length);
            } finally {
                removingUpdateCache = false;
            }
        }

        /// <summary>
        /// Layout of the attribute-tag record; its 8-byte size is passed explicitly in
        /// ReadAttributes.
        /// </summary>
        private struct AttributeTag
        {
            public uint Attributes;
            public uint Tag;
        }

        /// <summary>
        /// A single byte, matching the size 1 passed to SetFileInformationByHandle.
        /// </summary>
        private struct Disposition
        {
            public byte DeleteFile;
        }

        private struct IoStatusBlock
        {
            public IntPtr Status;
            public IntPtr Information;
        }

        /// <summary>
        /// Field order follows the native object-attributes layout, and Length comes from the
        /// marshaled size.
        /// </summary>
        private struct ObjectAttributes
        {
            public uint Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Lengths are in bytes, and Buffer points at unmanaged UTF-16 text owned by OpenChild.
        /// </summary>
        private struct UnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }
    }
}
