using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal static class WindowsIO
{
    [DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string root);
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string name,
        uint access,
        uint share,
        IntPtr security,
        uint disposition,
        uint flags,
        IntPtr template
    );

    internal static bool Local(string path)
    {
        // Only a drive-absolute path such as C:\x qualifies. UNC, device and relative paths never
        // reach the drive check. 3 is DRIVE_FIXED, so mapped network drives are not local.
        return path.Length >= 3 && path[1] == ':' && path[2] == '\\'
            && GetDriveTypeW(path.Substring(0, 3)) == 3;
    }

    internal static string Check(string path, bool follow)
    {
        // Access 0 reads no content and all share modes (7) leave other users undisturbed. 3 is
        // OPEN_EXISTING. 0x02000000 is FILE_FLAG_BACKUP_SEMANTICS, so folders open too, and
        // 0x00200000 is FILE_FLAG_OPEN_REPARSE_POINT, which opens a link itself, not its target.
        using(SafeFileHandle handle = CreateFileW(path, 0, 7, IntPtr.Zero, 3, follow ? 0x02000000u : 0x02200000u, IntPtr.Zero))
        {
            if(!handle.IsInvalid) return "存在";
            int error = Marshal.GetLastWin32Error();
            // 2 is ERROR_FILE_NOT_FOUND and 3 is ERROR_PATH_NOT_FOUND.
            return error == 2 || error == 3 ? "不存在" : "无法核对（Win32 " + error + "）";
        }
    }
}
