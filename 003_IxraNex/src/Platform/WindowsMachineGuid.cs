/*
 * Reads the machine's MachineGuid value from the 64-bit registry view, even from a 32-bit process,
 * and trims it; a missing key or value, a non-string or blank value, or any exception gives false
 * and an empty string.
 */
using Microsoft.Win32;

namespace IxraNex.Platform;

public static class WindowsMachineGuid
{
    public static bool TryGetFromRegistry(out string machineGuid)
    {
        machineGuid = "";
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = (key?.GetValue("MachineGuid") as string)?.Trim() ?? "";
            return machineGuid.Length > 0;
        }
        catch
        {
            machineGuid = "";
            return false;
        }
    }
}
