/*
 * The plain types the flash page and its customisation offer name. The customisation engine
 * (FlashCustomisations: probe, apply, preview, verify) is not in this build, so these carry only
 * what the flash page reads; the engine adds its members to these partial classes.
 */
using System.Threading.Tasks;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger
{
    /// <summary>The exact build a customisation profile matched (filled by the engine).</summary>
    public sealed partial class CustomisationMatch;

    /// <summary>The edits the person chose (filled by the engine).</summary>
    public sealed partial class CustomisationRequest;

    /// <summary>A customised image with its one-line summary for the flash report.</summary>
    public sealed partial class CustomisationResult
    {
        public byte[] Image = [];
        public string Sha256BeforeShort = "";
        public List<string> Changes = [];
        public string OneLine() => "Customised: " + string.Join(", ", Changes);
    }
}

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>Whether the offered image is a local file or one the vendor served.</summary>
    public enum FlashCustomisationsMode { LocalFile, ServedFile }

    /// <summary>The person's answer on the customisation screen.</summary>
    public enum FlashCustomisationsChoice { Apply, Cancel, FlashAsSupplied }

    /// <summary>A view model whose flash may offer customisation through a dialog the view wires in.</summary>
    public interface ICustomisationHost
    {
        Func<FlashCustomisationsOffer, Task<FlashCustomisationsOutcome>>? CustomiseHook { get; set; }
    }
}

namespace J2534RamLogger
{
    public static partial class FlashCustomisations
    {
        /// <summary>Lower-case hex SHA-256 of the data.</summary>
        public static string Sha256Hex(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
    }
}
