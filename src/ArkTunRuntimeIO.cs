/*
 * Confines writes, deletes and ACL changes to a fixed set of runtime files under a work directory.
 * Each target is opened through Win32 handles that do not follow reparse points, and the handle's
 * attributes, link count and final path are checked before use. Write, WriteWithPolicy, Delete and
 * WriteAtomic normalise paths with FullPath and ValidateTarget, pin the directory chain with
 * PinParents, do their work, then dispose the pins in reverse order. Log, startup, warmup and
 * rollback writes are also gated by CheckLogPolicy, which reads an enable flag and an expiry
 * stamp. WriteAtomic and WriteHostCrash write a sibling file and rename it over the destination
 * with MoveFileEx.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

public static class ArkTunRuntimeIO
{
    private const uint FileReadAttributes = 0x00000080u;
    private const uint GenericRead = 0x80000000u;
    private const uint GenericWrite = 0x40000000u;
    private const uint FileShareRead = 0x00000001u;
    private const uint FileShareWrite = 0x00000002u;
    private const uint OpenAlways = 4u;
    private const uint OpenExisting = 3u;
    private const uint FileAttributeDirectory = 0x00000010u;
    private const uint FileAttributeNormal = 0x00000080u;
    private const uint FileAttributeReparsePoint = 0x00000400u;
    private const uint FileFlagBackupSemantics = 0x02000000u;
    private const uint FileFlagOpenReparsePoint = 0x00200000u;
    private const uint DeleteAccess = 0x00010000u;
    private const uint ReplaceExisting = 1u;
    private const uint WriteThrough = 8u;
    private const int FileDispositionInfoClass = 4;
    private const uint OwnerSecurityInformation = 0x00000001;
    private const uint Dacl = 0x00000004;
    private const uint ProtectedDacl = 0x80000000;
    /// <summary>
    /// When true, CheckLogPolicy also demands an unexpired host.log_expires_at, and WriteHostCrash
    /// does nothing unless this is set.
    /// </summary>
    public static readonly bool RequiresLogGrant = true;
    /// <summary>
    /// Selects the expected host.log_enabled value ("1" when true, "2" when false), makes WriteCore
    /// encode diagnostic logs through ArkEncryptedLog, and decides whether an existing log must be
    /// recovered or reset because its format no longer matches.
    /// </summary>
    public static readonly bool EncryptLogFiles = true;

    public static bool CanWriteLogs(string workDirectory)
    {
        // Passing !EncryptLogFiles means that with encryption on and no grant required, logging is
        // allowed without reading any file. With both fields at their current true values, the
        // flag and expiry files are still read.
        return CheckLogPolicy(workDirectory, !EncryptLogFiles);
    }

    public static bool CaptureEnabled(string workDirectory)
    {
        // Always reads host.log_enabled, even when RequiresLogGrant is false, because the capture
        // switch is demanded.
        return CheckLogPolicy(workDirectory, true);
    }

    /// <summary>
    /// Returns true without I/O only when neither the switch nor a grant is needed. Otherwise
    /// host.log_enabled must trim to the expected value and, when a grant is required,
    /// host.log_expires_at must parse as Unix seconds later than now. Any read or parse failure,
    /// including a missing file, gives false rather than an exception.
    /// </summary>
    private static bool CheckLogPolicy(string workDirectory, bool requireCaptureSwitch)
    {
        if (!requireCaptureSwitch && !RequiresLogGrant)
        {
            return true;
        }
        try
        {
            string expected = EncryptLogFiles ? "1" : "2";
            if (File.ReadAllText(Path.Combine(workDirectory, "host.log_enabled")).Trim() != expected)
            {
                return false;
            }
            if (!RequiresLogGrant)
            {
                return true;
            }
            long expiry;
            if (!long.TryParse(File.ReadAllText(Path.Combine(workDirectory, "host.log_expires_at")).Trim(), out expiry))
            {
                return false;
            }
            // Converts UTC ticks to Unix seconds: 621355968000000000 is the tick count at the Unix
            // epoch and 10,000,000 ticks make one second. The comparison is strict, so a stored
            // expiry equal to the current second already counts as expired.
            long now = (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000L;
            return expiry > now;
        }
        catch
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInfo info);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder name, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string replacement, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, ref FileDispositionInfo information, uint size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetSecurityDescriptorOwner(IntPtr descriptor, out IntPtr owner, out bool defaulted);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetSecurityDescriptorDacl(IntPtr descriptor, out bool present, out IntPtr dacl, out bool defaulted);

    [DllImport("advapi32.dll")]
    private static extern uint SetSecurityInfo(SafeFileHandle handle, int objectType, uint information, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);

    /// <summary>
    /// Mirrors the native disposition structure. A DeleteFile byte of 1, passed to
    /// SetFileInformationByHandle, marks the open file for deletion when its last handle closes.
    /// </summary>
    private struct FileDispositionInfo
    {
        public byte DeleteFile;
    }

    internal static void WriteHostCrash(DateTime occurredAt, uint exitCode)
    {
        // Runs only while a grant is required, SpeedTunService classifies the exit code as a host
        // crash, and the process identity is LocalSystem (S-1-5-18). Otherwise it returns
        // silently.
        if (!RequiresLogGrant || !SpeedTunService.IsHostCrashExit((int)exitCode)
            || WindowsIdentity.GetCurrent().User.Value != "S-1-5-18")
        {
            return;
        }
        string codeDir = ArkTunNativePaths.CodeDir;
        // The manifest assertion runs before any path under the code directory is built or opened.
        ArkTunNativeSecurity.AssertTrustedManifest(codeDir, ArkTunNativePaths.WorkDir);
        string stateDirectory = FullPath(Path.Combine(codeDir, "state"));
        string target = Path.Combine(stateDirectory, "host.crash.Melvanialog");
        string pending = Path.Combine(stateDirectory, "host.crash.pending.Melvanialog");
        byte[] crashRecord = EncodeHostCrash(occurredAt, exitCode);
        // Opening these directories without delete sharing keeps other openers from renaming or
        // deleting them until the handles are disposed in the finally block.
        List<SafeFileHandle> parents = PinParents(stateDirectory);
        try
        {
            // Probes an existing target with read-attributes access and full sharing (7 is read,
            // write and delete). A reparse point, hard link or redirected path then fails before
            // the rename replaces it. Error 2 (file not found) is accepted because the first crash
            // creates the file.
            using (SafeFileHandle existing = CreateFile(target, FileReadAttributes, 7u,
                IntPtr.Zero, OpenExisting,
                FileAttributeNormal | FileFlagOpenReparsePoint,
                IntPtr.Zero))
            {
                if (!existing.IsInvalid)
                {
                    ValidateHandle(existing, target, false);
                }
                else if (Marshal.GetLastWin32Error() != 2)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            // FileFlagOpenReparsePoint opens a reparse point at this name as itself, so
            // ValidateHandle can reject it instead of writing through it.
            using (SafeFileHandle handle = CreateFile(pending, GenericWrite, FileShareRead, IntPtr.Zero, OpenAlways,
                FileAttributeNormal | FileFlagOpenReparsePoint, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                ValidateHandle(handle, pending, false);
                using (FileStream stream = new FileStream(handle, FileAccess.Write))
                {
                    // Truncation drops leftover bytes from an earlier, longer pending file that
                    // OpenAlways would otherwise keep.
                    stream.SetLength(0);
                    stream.Write(crashRecord, 0, crashRecord.Length);
                    // Flush(true) pushes the record to disk before the rename makes it visible
                    // under the target name.
                    stream.Flush(true);
                }
            }

            // WriteThrough makes MoveFileEx return only after the move has been flushed;
            // ReplaceExisting lets it overwrite an earlier crash record.
            if (!MoveFileEx(pending, target, ReplaceExisting | WriteThrough))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            for (int index = parents.Count - 1; index >= 0; index--)
            {
                parents[index].Dispose();
            }
        }
    }

    /// <summary>
    /// Mirrors the native by-handle file information layout, so field order and types must not
    /// change. Only Attributes and Links are read here.
    /// </summary>
    private struct FileInfo
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created;
        public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        public System.Runtime.InteropServices.ComTypes.FILETIME Written;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }

    private static string FullPath(string path)
    {
        // Rejects null, empty and relative paths. Any colon after the drive letter is refused:
        // "C:\work\host.status" passes, while "C:\work\host.status:x" fails.
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        if (path.IndexOf(':', 2) >= 0)
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (ArgumentException)
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        catch (NotSupportedException)
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        // Repeats the colon check after normalisation and refuses extended-length and device
        // namespace prefixes, so results always use a plain drive or UNC form.
        if (full.StartsWith("\\\\?\\", StringComparison.Ordinal)
            || full.StartsWith("\\\\.\\", StringComparison.Ordinal)
            || full.IndexOf(':', 2) >= 0)
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        return full;
    }

    /// <summary>
    /// A file or directory passes only if it is not a reparse point and its directory bit matches
    /// the caller's expectation. A file must also have exactly one link, so a hard-linked file is
    /// refused. Its final path must equal the expected path, ignoring case and trailing
    /// backslashes.
    /// </summary>
    internal static void ValidateHandle(SafeFileHandle handle, string expected, bool directory)
    {
        FileInfo info;
        if (!GetFileInformationByHandle(handle, out info))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        if ((info.Attributes & FileAttributeReparsePoint) != 0
            || (!directory && info.Links != 1))
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_LINK");
        }
        if (((info.Attributes & FileAttributeDirectory) != 0) != directory)
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        // A buffer of 32768 characters covers the longest extended path. A return value at or
        // above the capacity means the name did not fit and is treated as failure.
        StringBuilder builder = new StringBuilder(32768);
        uint length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        if (length == 0 || length >= builder.Capacity)
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_HANDLE");
        }
        string actual = builder.ToString();
        // Turns the returned path into the form FullPath produces: "\\?\UNC\server\share\x"
        // becomes "\\server\share\x" and "\\?\C:\x" becomes "C:\x".
        if (actual.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase))
        {
            actual = "\\\\" + actual.Substring(8);
        }
        else if (actual.StartsWith("\\\\?\\", StringComparison.Ordinal))
        {
            actual = actual.Substring(4);
        }
        if (!string.Equals(actual.TrimEnd('\\'), expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
    }

    /// <summary>
    /// Case-insensitive allow-list of runtime file names. It also accepts the temporary names
    /// "host.status.&lt;pid&gt;.tmp" and "host.core-state.status.&lt;pid&gt;.tmp" that WriteAtomic
    /// produces.
    /// </summary>
    private static bool Allowed(string name)
    {
        switch (name.ToLowerInvariant())
        {
            case "host.status": case "host.command": case "host.protect":
            case "host.lock": case "host.instance": case "host.protocol": case "host.logs.out": case "host.core-state.status":
            case "host.core-state.command": case "host.launch.log": case "melvania.running":
            case "melvania-callback.log": case "arknet-callback.log":
            case "host.log_expires_at": case "host.owner.pid": case "arknet.running": case "host.pid":
            case "host.log_enabled":
            case "host.warmup.json": case "host.tls_insecure":
            case "host.startup.json": case "host.rollback.json":
                return true;
            default:
                // Picks which prefix to strip. Any name lacking the core-state prefix is measured
                // against "host.status." and fails below unless it starts with it.
                string root = name.StartsWith("host.core-state.status.", StringComparison.OrdinalIgnoreCase)
                    ? "host.core-state.status." : "host.status.";
                if (!name.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    || !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                    || name.Length <= root.Length + 4)
                {
                    return false;
                }
                string digits = name.Substring(root.Length, name.Length - root.Length - 4);
                int pid;
                // The digits must form a canonical positive integer: "host.status.42.tmp" passes,
                // but "host.status.042.tmp", "host.status.+42.tmp" and "host.status.0.tmp" fail
                // because parsing or the round-trip differs.
                return int.TryParse(digits, out pid) && pid > 0 && digits == pid.ToString();
        }
    }

    /// <summary>
    /// Walks from root up to the volume root, opening each directory with backup semantics (needed
    /// for a directory handle) without following reparse points. Each one is validated as a real
    /// directory at its expected path. Handles come back in child-to-root order, and callers
    /// dispose them from last to first.
    /// </summary>
    internal static List<SafeFileHandle> PinParents(string root)
    {
        List<SafeFileHandle> handles = new List<SafeFileHandle>();
        try
        {
            for (DirectoryInfo item = new DirectoryInfo(root); item != null; item = item.Parent)
            {
                SafeFileHandle handle = CreateFile(item.FullName, FileReadAttributes, FileShareRead | FileShareWrite,
                    IntPtr.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint,
                    IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // The handle is added before validation so the catch block disposes it too if
                // ValidateHandle throws.
                handles.Add(handle);
                ValidateHandle(handle, item.FullName, true);
            }
            return handles;
        }
        catch
        {
            // On any failure every handle opened so far is released before the exception is
            // rethrown, so callers receive either a complete chain or nothing.
            for (int index = handles.Count - 1; index >= 0; index--)
            {
                handles[index].Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Applies only to diagnostic logs: a single encoded write larger than this is dropped, and a
    /// recovery copy is truncated to this size.
    /// </summary>
    private const uint MaxRuntimeLogBytes = 5 * 1024 * 1024;

    private static void WriteCore(string full, string value, bool append, string policyDirectory = null)
    {
        string name = Path.GetFileName(full);
        // Diagnostic logs are names ending ".log" plus host.logs.out; policy writes add the
        // startup, warmup and rollback JSON files. Other allowed names are written without any
        // policy check.
        bool diagnosticLog = name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || name == "host.logs.out";
        bool policyWrite = diagnosticLog || name == "host.startup.json"
            || name == "host.warmup.json" || name == "host.rollback.json";
        policyDirectory = policyDirectory ?? Path.GetDirectoryName(full);
        // The rollback file, and diagnostic logs when encryption is off, require the capture
        // switch; policyDirectory defaults to the file's own directory.
        bool requireCaptureSwitch = name == "host.rollback.json" || diagnosticLog && !EncryptLogFiles;
        // Policy is checked before opening, after the stream exists and again just before writing.
        // An expired stamp or cleared flag at any point returns silently with nothing written.
        if (policyWrite && !CheckLogPolicy(policyDirectory, requireCaptureSwitch))
        {
            return;
        }
        UTF8Encoding encoding = new UTF8Encoding(false);
        byte[] content = encoding.GetBytes(value ?? "");
        // Each call is encoded as its own unit, and empty content is left unencoded.
        if (diagnosticLog && EncryptLogFiles && content.Length != 0)
        {
            content = ArkEncryptedLog.Encode(content);
        }
        if (diagnosticLog && content.Length > MaxRuntimeLogBytes)
        {
            return;
        }
        // Logs also need read access so HasMagic and IsComplete can inspect the existing bytes and
        // the ciphertext can be copied out.
        uint access = diagnosticLog ? GenericWrite | GenericRead : GenericWrite;
        using (SafeFileHandle handle = CreateFile(full, access, FileShareRead,
            IntPtr.Zero, OpenAlways,
            FileAttributeNormal | FileFlagOpenReparsePoint, IntPtr.Zero))
        {
            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            ValidateHandle(handle, full, false);
            using (FileStream stream = new FileStream(handle,
                diagnosticLog ? FileAccess.ReadWrite : FileAccess.Write))
            {
                if (policyWrite && !CheckLogPolicy(policyDirectory, requireCaptureSwitch))
                {
                    return;
                }
                if (diagnosticLog && stream.Length > 0)
                {
                    bool wasEncrypted = ArkEncryptedLog.HasMagic(stream);
                    // An encrypted log is set aside before it is emptied. This happens when
                    // encryption is now off, or when appending to one that ArkEncryptedLog does
                    // not report as complete. Its bytes, capped at 5 MiB, go to a
                    // ".recovered.Melvanialog" sibling.
                    if (wasEncrypted && (!EncryptLogFiles || append
                        && !ArkEncryptedLog.IsComplete(stream)))
                    {
                        stream.Position = 0;
                        // The cast cannot overflow because the length is capped at 5 MiB. The loop
                        // keeps reading because a single Read may return fewer bytes than asked
                        // for.
                        byte[] exactCiphertext = new byte[(int)Math.Min(stream.Length,
                            MaxRuntimeLogBytes)];
                        int exactRead = 0;
                        while (exactRead < exactCiphertext.Length)
                        {
                            int read = stream.Read(exactCiphertext, exactRead,
                                exactCiphertext.Length - exactRead);
                            if (read == 0)
                            {
                                break;
                            }
                            exactRead += read;
                        }
                        // When the recovery copy is not allowed, the whole write is abandoned and
                        // the existing log is left untouched.
                        if (!WriteRecovery(full + ".recovered.Melvanialog", exactCiphertext, policyDirectory))
                        {
                            return;
                        }
                        stream.SetLength(0);
                    }
                    // Resets the file when its format differs from the current setting, or when
                    // appending would pass the cap. For example, 4 MiB already stored plus 2 MiB
                    // of new content exceeds 5 MiB, so the file is emptied and the new content
                    // starts it afresh.
                    if (wasEncrypted != EncryptLogFiles
                        || stream.Length + content.Length > MaxRuntimeLogBytes)
                    {
                        stream.SetLength(0);
                    }
                }
                // Append writes after the existing bytes; otherwise the file is truncated so no
                // stale tail survives a shorter value.
                if (append)
                {
                    stream.Seek(0, SeekOrigin.End);
                }
                else
                {
                    stream.SetLength(0);
                }
                if (policyWrite && !CheckLogPolicy(policyDirectory, requireCaptureSwitch))
                {
                    return;
                }
                stream.Write(content, 0, content.Length);
                // Flush() hands buffered bytes to the operating system but, unlike Flush(true) in
                // WriteHostCrash, does not request a flush to disk.
                stream.Flush();
            }
        }
    }

    /// <summary>
    /// Returns false when CanWriteLogs refuses, so WriteCore abandons the log write. Otherwise it
    /// opens the file in the same reparse-point-aware way and fully overwrites any earlier recovery
    /// file.
    /// </summary>
    private static bool WriteRecovery(string full, byte[] ciphertext, string policyDirectory)
    {
        if (!CanWriteLogs(policyDirectory))
        {
            return false;
        }
        using (SafeFileHandle handle = CreateFile(full, GenericWrite, FileShareRead,
            IntPtr.Zero, OpenAlways,
            FileAttributeNormal | FileFlagOpenReparsePoint, IntPtr.Zero))
        {
            if (handle.IsInvalid)
            {
                throw new IOException("LOG_RECOVERY_UNAVAILABLE");
            }
            ValidateHandle(handle, full, false);
            using (FileStream stream = new FileStream(handle, FileAccess.Write))
            {
                stream.SetLength(0);
                stream.Write(ciphertext, 0, ciphertext.Length);
                stream.Flush();
            }
        }
        return true;
    }

    /// <summary>
    /// The target must sit directly inside root, not in a subdirectory, and carry an allowed name.
    /// Root is already trimmed of trailing backslashes to match what Path.GetDirectoryName returns.
    /// </summary>
    private static string ValidateTarget(string root, string path)
    {
        string full = FullPath(path);
        if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase)
            || !Allowed(Path.GetFileName(full)))
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        return full;
    }

    public static void Write(string workDirectory, string path, string value, bool append)
    {
        // Uses the work directory itself as the place where the log policy files are read.
        WriteWithPolicy(workDirectory, path, value, append, workDirectory);
    }

    /// <summary>
    /// Lets the policy files live in a directory other than the one being written. Steps run in
    /// order: validate the target, pin the directory chain, write, then release the pins in
    /// reverse.
    /// </summary>
    public static void WriteWithPolicy(string workDirectory, string path, string value,
        bool append, string policyDirectory)
    {
        string root = FullPath(workDirectory).TrimEnd('\\');
        string full = ValidateTarget(root, path);
        List<SafeFileHandle> parents = PinParents(root);
        try
        {
            WriteCore(full, value, append, policyDirectory);
        }
        finally
        {
            for (int index = parents.Count - 1; index >= 0; index--)
            {
                parents[index].Dispose();
            }
        }
    }

    /// <summary>
    /// Builds one JSON line with the exit code as eight lowercase hex digits (255 becomes
    /// "0x000000ff") and a round-trip "O" timestamp. The line is always passed through
    /// ArkEncryptedLog.Encode, whatever EncryptLogFiles says.
    /// </summary>
    internal static byte[] EncodeHostCrash(DateTime occurredAt, uint exitCode)
    {
        string json = "{\"kind\":\"native-crash\",\"source\":\"windows-tun-host\",\"code\":\"0x"
            + exitCode.ToString("x8", CultureInfo.InvariantCulture)
            + "\",\"occurredAt\":\"" + occurredAt.ToString("O", CultureInfo.InvariantCulture) + "\"}\n";
        return ArkEncryptedLog.Encode(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// A missing file (error 2) counts as success. Otherwise the file is opened with delete access
    /// without following reparse points and validated. A delete disposition is then set on that
    /// handle, so the file removed is the one checked, once the handle closes at the end of the
    /// using block.
    /// </summary>
    public static void Delete(string workDirectory, string path)
    {
        string root = FullPath(workDirectory).TrimEnd('\\');
        string full = ValidateTarget(root, path);
        List<SafeFileHandle> parents = PinParents(root);
        try
        {
            using (SafeFileHandle handle = CreateFile(full, DeleteAccess | FileReadAttributes, FileShareRead | FileShareWrite,
                IntPtr.Zero, OpenExisting, FileAttributeNormal | FileFlagOpenReparsePoint, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 2)
                    {
                        return;
                    }
                    throw new Win32Exception(error);
                }
                ValidateHandle(handle, full, false);
                FileDispositionInfo info = new FileDispositionInfo { DeleteFile = 1 };
                if (!SetFileInformationByHandle(handle, FileDispositionInfoClass, ref info,
                    (uint)Marshal.SizeOf(typeof(FileDispositionInfo))))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }
        finally
        {
            for (int index = parents.Count - 1; index >= 0; index--)
            {
                parents[index].Dispose();
            }
        }
    }

    /// <summary>
    /// Unlike ValidateTarget, this accepts the directory itself or any path beneath it. The
    /// descriptor must be at least 20 bytes and parse with an owner and a DACL before any file is
    /// touched. Each named step runs through ArkTunDeploymentDetails.Run under its label.
    /// </summary>
    public static void ApplyAcl(string directory, string path, byte[] securityDescriptor)
    {
        string root = FullPath(directory).TrimEnd('\\');
        string full = FullPath(path).TrimEnd('\\');
        if (!string.Equals(root, full, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        if (securityDescriptor == null || securityDescriptor.Length < 20)
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_ACL");
        }
        ArkTunDeploymentDetails.Run("aclDescriptorRead", () =>
        {
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(securityDescriptor, 0);
            if (descriptor.Owner == null || descriptor.DiscretionaryAcl == null)
            {
                throw new IOException("TUN_UNTRUSTED_RUNTIME_ACL");
            }
        });
        List<SafeFileHandle> parents;
        using (ArkTunDeploymentDetails.RuntimeObject(null, "runtimeAncestor"))
        {
            // Pins the chain above the target rather than the target itself, because the target
            // may be a file or a directory and is opened separately below.
            parents = ArkTunDeploymentDetails.Run("ancestorPins",
                () => PinParents(Path.GetDirectoryName(full)));
        }
        try
        {
            using (ArkTunDeploymentDetails.RuntimeObject(full, "runtimeEntry"))
            using (SafeFileHandle target = ArkTunDeploymentDetails.Run("identityOpen", () =>
            {
                SafeFileHandle handle = CreateFile(full, 0x02000000u, FileShareRead | FileShareWrite,
                    IntPtr.Zero, OpenExisting,
                    FileFlagBackupSemantics | FileFlagOpenReparsePoint | FileAttributeNormal, IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    int error = Marshal.GetLastWin32Error();
                    handle.Dispose();
                    throw new Win32Exception(error);
                }
                return handle;
            }))
            {
                ArkTunDeploymentDetails.Run("identityValidate", () =>
                {
                    FileInfo info;
                    if (!GetFileInformationByHandle(target, out info))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // The directory flag comes from the handle's own attributes, so the
                    // single-link rule is enforced only when the target is a file.
                    ValidateHandle(target, full, (info.Attributes & FileAttributeDirectory) != 0);
                });
                // The owner and DACL pointers returned below point into this array, so it stays
                // pinned until SetSecurityInfo returns and is freed in the finally block.
                GCHandle pinned = GCHandle.Alloc(securityDescriptor, GCHandleType.Pinned);
                try
                {
                    IntPtr descriptor = pinned.AddrOfPinnedObject();
                    IntPtr owner;
                    IntPtr dacl;
                    bool ownerDefaulted;
                    bool daclPresent;
                    bool daclDefaulted;
                    if (!GetSecurityDescriptorOwner(descriptor, out owner, out ownerDefaulted)
                        || !GetSecurityDescriptorDacl(descriptor, out daclPresent, out dacl,
                            out daclDefaulted))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // A present but null DACL would leave the object open to everyone, so it is
                    // rejected along with a missing owner.
                    if (owner == IntPtr.Zero || !daclPresent || dacl == IntPtr.Zero)
                    {
                        throw new IOException("TUN_UNTRUSTED_RUNTIME_ACL");
                    }
                    ArkTunDeploymentDetails.Run("aclApply", () =>
                    {
                        // Object type 1 is a file object. ProtectedDacl blocks inherited entries,
                        // owner and DACL are replaced, and group and SACL stay as they are. The
                        // function returns its error code directly instead of through the
                        // last-error value.
                        uint result = SetSecurityInfo(target, 1, ProtectedDacl | Dacl | OwnerSecurityInformation,
                            owner, IntPtr.Zero, dacl, IntPtr.Zero);
                        if (result != 0)
                        {
                            throw new Win32Exception((int)result);
                        }
                    });
                }
                finally
                {
                    pinned.Free();
                }
            }
        }
        finally
        {
            ArkTunDeploymentDetails.Run("handlesCleanup", () =>
            {
                for (int index = parents.Count - 1; index >= 0; index--)
                {
                    parents[index].Dispose();
                }
            });
        }
    }

    public static void WriteAtomic(string workDirectory, string path, string value)
    {
        // Only host.status and host.core-state.status may be replaced this way; every other
        // allowed name is refused.
        string root = FullPath(workDirectory).TrimEnd('\\');
        string destination = ValidateTarget(root, path);
        string name = Path.GetFileName(destination).ToLowerInvariant();
        if (name != "host.status" && name != "host.core-state.status")
        {
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        List<SafeFileHandle> parents = PinParents(root);
        try
        {
            // Same probe as in WriteHostCrash: an existing destination that is a link or resolves
            // elsewhere fails before being replaced, and only "file not found" is tolerated.
            using (SafeFileHandle existing = CreateFile(destination, FileReadAttributes, 7u,
                IntPtr.Zero, OpenExisting,
                FileFlagBackupSemantics | FileFlagOpenReparsePoint | FileAttributeNormal, IntPtr.Zero))
            {
                if (!existing.IsInvalid)
                {
                    ValidateHandle(existing, destination, false);
                }
                else if (Marshal.GetLastWin32Error() != 2)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            // The temporary name matches the pattern Allowed accepts, for example
            // "host.status.4312.tmp" for process 4312. A leftover file from an earlier run with
            // the same id is truncated by WriteCore.
            string temporary = destination + "." + Process.GetCurrentProcess().Id + ".tmp";
            // Neither status name is a policy write, so WriteCore writes without consulting the
            // log policy and reopens and validates the temporary file itself.
            WriteCore(temporary, value, false);
            // The pins stay held across the rename, so the directory chain cannot be renamed away
            // between writing the temporary file and moving it into place.
            if (!MoveFileEx(temporary, destination, ReplaceExisting | WriteThrough))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            for (int index = parents.Count - 1; index >= 0; index--)
            {
                parents[index].Dispose();
            }
        }
    }
}
