/*
 * The short SHA-256 label of the image a flash writes, kept apart from the customisation seam so
 * the flash page can use it while the customisation engine is not in the build.
 */
namespace J2534RamLogger.Avalonia.Services;

public static partial class ServedFileCustomise
{
    /// <summary>A short identity for a post-customisation image: the first eight hex digits of its SHA-256. Empty for a
    /// null or empty image.</summary>
    public static string ShortSha(byte[] image)
    {
        // Null and empty images return "" without hashing.
        if (image == null || image.Length == 0) return "";
        string hex = FlashCustomisations.Sha256Hex(image);
        // A hex string shorter than eight characters is returned whole.
        return hex.Length < 8 ? hex : hex.Substring(0, 8);
    }
}
