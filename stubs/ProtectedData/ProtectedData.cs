// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws off Windows on
// .NET and under Mono can't read what .NET wrote. Same namespace and members as the package. The data is
// really encrypted: AES-CBC with a MAC (HMAC-SHA256 over IV, ciphertext and entropy), under a random key
// made on first use and kept in the common application data folder. Only the machine scope, the one
// OutageLog calls. One format for .NET and Mono, so both read each other's files.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    LocalMachine,
}

public static class ProtectedData
{
    const int IvLength = 16, MacLength = 32;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var (encKey, macKey) = Keys();
        using var aes = Aes.Create();
        aes.Key = encKey;
        aes.GenerateIV();
        byte[] cipher;
        using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(userData, 0, userData.Length);
        var result = new byte[IvLength + cipher.Length + MacLength];
        Buffer.BlockCopy(aes.IV, 0, result, 0, IvLength);
        Buffer.BlockCopy(cipher, 0, result, IvLength, cipher.Length);
        var mac = Mac(macKey, result, IvLength + cipher.Length, optionalEntropy);
        Buffer.BlockCopy(mac, 0, result, IvLength + cipher.Length, MacLength);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var (encKey, macKey) = Keys();
        int bodyLength = encryptedData.Length - MacLength;
        if (bodyLength < IvLength + 16) throw new CryptographicException("The data is not protected data.");
        var mac = Mac(macKey, encryptedData, bodyLength, optionalEntropy);
        int diff = 0;
        for (int i = 0; i < MacLength; i++) diff |= mac[i] ^ encryptedData[bodyLength + i];
        if (diff != 0) throw new CryptographicException("The data is damaged, or was protected with another key or entropy.");
        using var aes = Aes.Create();
        aes.Key = encKey;
        var iv = new byte[IvLength];
        Buffer.BlockCopy(encryptedData, 0, iv, 0, IvLength);
        aes.IV = iv;
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(encryptedData, IvLength, bodyLength - IvLength);
    }

    static byte[] Mac(byte[] key, byte[] data, int length, byte[]? entropy)
    {
        using var hmac = new HMACSHA256(key);
        hmac.TransformBlock(data, 0, length, null, 0);
        var e = entropy ?? new byte[0];
        hmac.TransformFinalBlock(e, 0, e.Length);
        return hmac.Hash!;
    }

    /// <summary>The machine's two 32-byte keys, from its key file, made on first use.</summary>
    static (byte[] Enc, byte[] Mac) Keys()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create);
        var path = Path.Combine(folder, "dpapi-stand-in", "machine.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var fresh = new byte[64];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(fresh);
            try
            {
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                file.Write(fresh, 0, fresh.Length);
#if NET
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
#endif
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process made it first; its key is the one to use.
            }
        }
        var all = File.ReadAllBytes(path);
        if (all.Length != 64) throw new CryptographicException("The key file is damaged: " + path);
        return (all.Take(32).ToArray(), all.Skip(32).ToArray());
    }
}
