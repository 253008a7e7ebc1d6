/*
 * Opens the vendor's flash-file envelopes: the wrapped file key and the file itself are each
 * AES-256-GCM, laid out as a 12-byte nonce, the ciphertext and the 16-byte tag.
 */
using System.Security.Cryptography;

namespace RamLogger;

public static class FlashfileCrypto
{
    /// <summary>Decrypts nonce|ciphertext|tag with the key; a wrong key or damaged data throws.</summary>
    public static byte[] DecryptWithKey(byte[] data, byte[] key)
    {
        if (data.Length < 28) throw new CryptographicException("the encrypted data is too short");
        var plain = new byte[data.Length - 28];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length), data.AsSpan(data.Length - 16), plain);
        return plain;
    }
}
