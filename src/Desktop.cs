using System;
using System.Collections.Generic;
using Microsoft.Win32;

internal sealed class Desktop
{
    /// <summary>
    /// Windows names and paths compare without regard to case.
    /// </summary>
    internal static readonly StringComparer Same = StringComparer.OrdinalIgnoreCase;
    // The known folders come back full and without a trailing backslash, for example C:\Program
    // Files and C:\ProgramData, as Reference's Path.Combine and Same comparisons expect.
    internal string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    internal string Machine = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    internal static HashSet<string> Services()
    {
        // Every key under Services is taken as a name. A key with no service behind it fails the
        // SCM lookup with 1060 and is skipped there. The set is new, so the caller may add to it.
        using(RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services"))
            return new HashSet<string>(key == null ? new string[0] : key.GetSubKeyNames(), Same);
    }
}
