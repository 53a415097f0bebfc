// Stand-in for Windows' data protection (DPAPI), compiled into the Linux test build only: the real
// System.Security.Cryptography.ProtectedData throws PlatformNotSupportedException off Windows.
// Data is sealed with AES-GCM under a key derived from the current user and machine, so a blob
// sealed here opens only for the same user, and a changed blob fails as DPAPI's would.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static byte[] Key(byte[]? entropy, DataProtectionScope scope) => SHA256.HashData(Encoding.UTF8.GetBytes(
        (scope == DataProtectionScope.CurrentUser ? Environment.UserName : "") + "|" + Environment.MachineName + "|"
        + Convert.ToBase64String(entropy ?? [])));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] result = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using AesGcm aes = new(Key(optionalEntropy, scope), 16);
        aes.Encrypt(result.AsSpan(0, 12), userData, result.AsSpan(28), result.AsSpan(12, 16));
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is invalid.");
        byte[] result = new byte[encryptedData.Length - 28];
        using AesGcm aes = new(Key(optionalEntropy, scope), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), result);
        return result;
    }
}
