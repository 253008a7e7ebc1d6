/*
 * Writes a session log that only the holder of the vendor's private key can read. The file starts
 * with the magic "ULOG", a version byte (1), a 2-byte big-endian length and the RSA-OAEP-SHA256
 * encryption of a fresh 32-byte AES key under the embedded public key. Each appended line follows
 * as one record: a 12-byte nonce, a 4-byte big-endian ciphertext length, the AES-256-GCM
 * ciphertext of the UTF-8 line and its 16-byte tag. Every record is flushed at once, so a crash
 * loses at most the line being written.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace J2534RamLogger.Avalonia.Services;

public sealed class SealedLogWriter : IDisposable
{
    public static readonly byte[] Magic = "ULOG"u8.ToArray();
    public const byte Version = 1;

    private readonly Stream _stream;
    private readonly AesGcm _aes;

    public SealedLogWriter(Stream stream, string publicKeyPem)
    {
        _stream = stream;
        var key = RandomNumberGenerator.GetBytes(32);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        var wrapped = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        var head = new byte[Magic.Length + 3];
        Magic.CopyTo(head, 0);
        head[4] = Version;
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(5), (ushort)wrapped.Length);
        _stream.Write(head);
        _stream.Write(wrapped);
        _stream.Flush();
        _aes = new AesGcm(key, 16);
    }

    public void Append(string line) => Append(Encoding.UTF8.GetBytes(line));

    /// <summary>One record of raw bytes: a sealed upload is a single record holding the gzip.</summary>
    public void Append(byte[] plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        _aes.Encrypt(nonce, plain, cipher, tag);
        var len = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, cipher.Length);
        _stream.Write(nonce);
        _stream.Write(len);
        _stream.Write(cipher);
        _stream.Write(tag);
        _stream.Flush();
    }

    public void Dispose()
    {
        _aes.Dispose();
        _stream.Dispose();
    }
}
