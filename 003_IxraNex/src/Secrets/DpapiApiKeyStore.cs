/*
 * Keeps the agent API key in a file encrypted with DPAPI. Path and scope are resolved from the
 * current options on every call, so changing either one between saving and loading makes the load
 * return false.
 */
using System.Security.Cryptography;
using System.Text;
using IxraNex.Configuration;
using Microsoft.Extensions.Options;

namespace IxraNex.Secrets;

/// <summary>
/// API-ключ, зашифрованный DPAPI, в <see cref="AgentOptions.ResolveEncryptedApiKeyPath"/>; область из
/// Agent:DataProtectionScope ("LocalMachine", иначе CurrentUser).
/// </summary>
public sealed class DpapiApiKeyStore
{
    private readonly IOptionsMonitor<AgentOptions> _options;

    public DpapiApiKeyStore(IOptionsMonitor<AgentOptions> options)
    {
        _options = options;
    }

    /// <summary>
    /// Any failure, such as a missing file, a wrong scope or damaged bytes, gives false with null.
    /// A key that decrypts to whitespace also gives false, but leaves apiKey as an empty string.
    /// </summary>
    public bool TryLoadApiKey(out string? apiKey)
    {
        apiKey = null;
        try
        {
            var path = _options.CurrentValue.ResolveEncryptedApiKeyPath();
            if (!File.Exists(path))
            {
                return false;
            }

            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, ResolveScope());
            apiKey = Encoding.UTF8.GetString(plain).Trim();
            return apiKey.Length > 0;
        }
        catch
        {
            apiKey = null;
            return false;
        }
    }

    /// <summary>Returns the path of the written key file.</summary>
    public string SaveApiKey(string apiKey)
    {
        var path = _options.CurrentValue.ResolveEncryptedApiKeyPath();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // No entropy is passed here, which matches the null in TryLoadApiKey; if the two calls
        // disagreed, Unprotect would fail.
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey.Trim()), null, ResolveScope()));
        return path;
    }

    /// <summary>
    /// A null value, or any value other than "LocalMachine" in any letter case, selects
    /// CurrentUser.
    /// </summary>
    private DataProtectionScope ResolveScope() =>
        string.Equals(_options.CurrentValue.DataProtectionScope, "LocalMachine", StringComparison.OrdinalIgnoreCase)
            ? DataProtectionScope.LocalMachine
            : DataProtectionScope.CurrentUser;
}
