/*
 * Holds one trouble-code table row whose four text values are set once in the constructor and stay
 * fixed afterwards.
 */
namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>
    /// Immutable view-friendly entry for the DTC table — code, status,
    /// description and an optional manufacturer code.
    /// </summary>
    public sealed class DtcRow
    {
        public string Code { get; }
        public string Status { get; }
        public string Description { get; }
        public string MfrCode { get; }
        /// <summary>
        /// True whenever the manufacturer code has at least one character, so a row built without
        /// passing one reports false.
        /// </summary>
        public bool HasMfrCode => MfrCode.Length > 0;

        public DtcRow(string code, string status, string description, string mfrCode = "")
        {
            Code = code;
            Status = status;
            Description = description;
            MfrCode = mfrCode;
        }
    }
}
