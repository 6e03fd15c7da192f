/*
 * Reads two hardware identifiers from Windows for the licence class: the processor name stored for
 * CPU 0 in the registry, and the serial number of the volume that holds the system directory. Both
 * readers catch every exception and return an empty string instead.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AiObrada;

public static partial class LicencaService
{
    /// <summary>Naziv procesora iz registra, ili prazan string.</summary>
    private static string CpuId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return key?.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Serijski broj sistemskog diska (volumena sa Windows folderom), ili prazan string.</summary>
    private static string DiskId()
    {
        try
        {
            string korijen = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
            // X8 always gives eight uppercase, zero-padded hex digits, e.g. serial 0x00AB12CD
            // becomes "00AB12CD".
            return GetVolumeInformation(korijen, null, 0, out uint serijski, out _, out _, null, 0)
                ? serijski.ToString("X8")
                : "";
        }
        catch { return ""; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string korijen, char[]? naziv, int duzinaNaziva,
        out uint serijski, out uint maxDuzina, out uint zastavice, char[]? sistem, int duzinaSistema);
}
