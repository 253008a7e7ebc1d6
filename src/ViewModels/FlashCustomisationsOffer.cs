/*
 * Two immutable carriers around the flash confirmation. The offer bundles the stock image, the
 * match that proved it, the mode and the file name. The outcome records the person's choice and,
 * for a customised flash, the request to apply.
 */
using System;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>The stock image we may offer to flash, together with the exact match that proved it.</summary>
    public sealed class FlashCustomisationsOffer
    {
        public byte[] Image { get; }
        public CustomisationMatch Match { get; }
        public FlashCustomisationsMode Mode { get; }
        public string FileName { get; }

        public FlashCustomisationsOffer(byte[] image, CustomisationMatch match,
            FlashCustomisationsMode mode, string fileName)
        {
            // The image and the match are required, and a null for either throws
            // ArgumentNullException. A null file name becomes "", so readers can test Length
            // without a null check.
            Image = image ?? throw new ArgumentNullException(nameof(image));
            Match = match ?? throw new ArgumentNullException(nameof(match));
            Mode = mode;
            FileName = fileName ?? "";
        }
    }

    /// <summary>What the person chose on the confirmation screen.</summary>
    public sealed class FlashCustomisationsOutcome
    {
        public FlashCustomisationsChoice Choice { get; }
        /// <summary>Null for <see cref="FlashCustomisationsChoice.FlashAsSupplied"/> and
        /// <see cref="FlashCustomisationsChoice.Cancel"/>.</summary>
        public CustomisationRequest Request { get; }

        public FlashCustomisationsOutcome(FlashCustomisationsChoice choice, CustomisationRequest request)
        {
            Choice = choice;
            Request = request;
        }

        /// <summary>
        /// Shared instances for the two choices that carry no request, so callers reuse them
        /// instead of building new ones.
        /// </summary>
        public static FlashCustomisationsOutcome Cancelled { get; } =
            new FlashCustomisationsOutcome(FlashCustomisationsChoice.Cancel, null);
        public static FlashCustomisationsOutcome AsSupplied { get; } =
            new FlashCustomisationsOutcome(FlashCustomisationsChoice.FlashAsSupplied, null);
    }
}
