/*
 * Encrypts and decrypts strings with AES under a 32-byte key derived once, in the constructor, by
 * hashing a constant string with SHA-256. Encrypt puts a fresh random IV in front of the
 * ciphertext and Base64-encodes the whole buffer; Decrypt takes that same layout apart, so only
 * output of Encrypt under the same key can be read back.
 */
using System.Security.Cryptography;
using System.Text;
using LandeLor.Interfaces;

public class EncryptKeysService : IEncryptKeysService
{
    private readonly byte[] _key;

    private const string RawKey = "ENCRYPTION_KEY_PLACEHOLDER";
    public EncryptKeysService()
    {
        using var sha = SHA256.Create();
        // SHA-256 always yields 32 bytes, which Aes accepts as a 256-bit key.
        _key = sha.ComputeHash(Encoding.UTF8.GetBytes(RawKey));
    }

    public string Encrypt(string plainText)
    {
        // Null comes back as an empty string, and whitespace-only text is returned unchanged,
        // without encryption; Decrypt applies the same rule.
        if (string.IsNullOrWhiteSpace(plainText))
            return plainText ?? string.Empty;

        using var aes = Aes.Create();
        aes.Key = _key;
        aes.GenerateIV();

        using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        var plainBytes = Encoding.UTF8.GetBytes(plainText);

        using var msEncrypt = new MemoryStream();
        // The IV goes first, so Decrypt can recover it from the leading 16 bytes.
        msEncrypt.Write(aes.IV, 0, aes.IV.Length);

        // Disposing the CryptoStream flushes the final padded block into msEncrypt before ToArray
        // reads it.
        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
        {
            csEncrypt.Write(plainBytes, 0, plainBytes.Length);
        }

        return Convert.ToBase64String(msEncrypt.ToArray());
    }

    public string Decrypt(string cipherText)
    {
        if (string.IsNullOrWhiteSpace(cipherText))
            return cipherText ?? string.Empty;

        var fullCipher = Convert.FromBase64String(cipherText);

        using var aes = Aes.Create();
        aes.Key = _key;

        // Expects the layout from Encrypt: 16 IV bytes, then the ciphertext.
        var iv = new byte[16];
        Array.Copy(fullCipher, 0, iv, 0, iv.Length);
        aes.IV = iv;

        var cipherBytes = new byte[fullCipher.Length - iv.Length];
        Array.Copy(fullCipher, iv.Length, cipherBytes, 0, cipherBytes.Length);

        using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        using var msDecrypt = new MemoryStream(cipherBytes);
        using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
        using var srDecrypt = new StreamReader(csDecrypt, Encoding.UTF8);

        return srDecrypt.ReadToEnd();
    }
}
