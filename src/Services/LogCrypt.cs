/*
 * Seals bytes for a support upload in the session log's format (see SealedLogWriter): the header
 * with the wrapped AES key, then the whole payload as one record. Only the holder of the vendor's
 * private key can open it; nothing here reads it back.
 */
namespace J2534RamLogger.Avalonia.Services;

public static class LogCrypt
{
    /// <summary>Seals with the public key that the session log embeds.</summary>
    public static byte[] Seal(byte[] data) => Seal(data, AppLogService.SealedLogPublicKeyPem);

    public static byte[] Seal(byte[] data, string publicKeyPem)
    {
        var ms = new MemoryStream();
        using (var w = new SealedLogWriter(ms, publicKeyPem)) w.Append(data);
        return ms.ToArray();
    }
}
