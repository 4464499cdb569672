using System;
using System.Linq;

internal static class Program
{
    private static void Main()
    {
        // What MachineUse found on this machine, sorted, one entry a line.
        foreach(string entry in MachineUse.Read(new Desktop()).OrderBy(entry => entry, StringComparer.Ordinal))
            Console.WriteLine(entry);
    }
}
