// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData): AES-CBC with HMAC-SHA256
// under a random key file per scope, <stand-in folder>/dpapi/<scope>.key, made on first use. Shared
// by the agent and the installer, so a key written by one is read by the other. Compiled only on
// non-Windows build hosts.
using WindowsStandIns;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

internal static class ProtectedData
{
    private const int IvLength = 16;
    private const int MacLength = 32;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var (encryptionKey, macKey) = LoadKeys(scope);
        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var cipher = encryptor.TransformFinalBlock(userData, 0, userData.Length);
        var body = aes.IV.Concat(cipher).ToArray();
        return body.Concat(Mac(macKey, body, optionalEntropy)).ToArray();
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var (encryptionKey, macKey) = LoadKeys(scope);
        if (encryptedData.Length < IvLength + MacLength)
            throw new CryptographicException("The data is invalid.");

        var body = encryptedData.Take(encryptedData.Length - MacLength).ToArray();
        if (!Mac(macKey, body, optionalEntropy).SequenceEqual(encryptedData.Skip(body.Length)))
            throw new CryptographicException("Key not valid for use in specified state.");

        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        aes.IV = body.Take(IvLength).ToArray();
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(body, IvLength, body.Length - IvLength);
    }

    private static byte[] Mac(byte[] key, byte[] body, byte[]? entropy)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(body.Concat(entropy ?? new byte[0]).ToArray());
    }

    private static (byte[] EncryptionKey, byte[] MacKey) LoadKeys(DataProtectionScope scope)
    {
        // This stub keeps its keys in one plain file per scope, so any process that can read the
        // file can decrypt. Windows DPAPI instead binds data to the user's credentials or to the
        // machine, so data from this stub and from Windows cannot decrypt each other.
        var path = WindowsStandIn.Combine("dpapi", scope + ".key");
        if (!File.Exists(path))
        {
            var fresh = new byte[64];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(fresh);
            File.WriteAllBytes(path, fresh);
        }

        var key = File.ReadAllBytes(path);
        return (key.Take(32).ToArray(), key.Skip(32).ToArray());
    }
}
