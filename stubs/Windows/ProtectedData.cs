// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which .NET has only on Windows:
// AES-GCM under a random key kept per scope (user: the user's application-data folder; machine: the common one).
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;
    static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    /// <summary>Hedh <see cref="CryptographicException"/> për fushë, entropi ose të dhëna të gabuara.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Të dhënat e mbrojtura janë të dëmtuara.");
        var data = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), data, optionalEntropy);
        return data;
    }

    static byte[] Key(DataProtectionScope scope)
    {
        var folder = Path.Combine(Environment.GetFolderPath(scope == DataProtectionScope.CurrentUser
            ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create), "NorvoRio DPAPI");
        var path = Path.Combine(folder, scope + ".key");
        lock (Gate)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(folder);
            var key = RandomNumberGenerator.GetBytes(32);
            try
            {
                // një proces tjetër mund ta krijojë njëkohësisht: çelësi i parë mbetet
                using var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(f.SafeFileHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                f.Write(key);
                return key;
            }
            catch (IOException) when (File.Exists(path)) { return File.ReadAllBytes(path); }
        }
    }
}
