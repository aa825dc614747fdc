// Stand-in for the Windows Registry (Microsoft.Win32): HKLM\SOFTWARE\Microsoft\Cryptography value
// MachineGuid answers this machine's /etc/machine-id as a GUID; every other key or value is absent.
// Compiled only on non-Windows build hosts.
namespace Microsoft.Win32;

internal enum RegistryHive
{
    LocalMachine = unchecked((int)0x80000002),
}

internal enum RegistryView
{
    Default = 0,
    Registry64 = 0x100,
}

internal sealed class RegistryKey : IDisposable
{
    private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
    private readonly string _path;

    private RegistryKey(string path)
    {
        _path = path;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => new(hKey.ToString());

    public RegistryKey? OpenSubKey(string name) =>
        _path == nameof(RegistryHive.LocalMachine) && string.Equals(name, CryptographyKey, StringComparison.OrdinalIgnoreCase)
            ? new RegistryKey(CryptographyKey)
            : null;

    public object? GetValue(string? name)
    {
        if (_path != CryptographyKey || !string.Equals(name, "MachineGuid", StringComparison.OrdinalIgnoreCase)
            || !File.Exists("/etc/machine-id"))
            return null;

        return Guid.TryParseExact(File.ReadAllText("/etc/machine-id").Trim(), "N", out var id) ? id.ToString("D") : null;
    }

    public void Dispose()
    {
    }
}
