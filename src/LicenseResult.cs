namespace J2534RamLogger;

/// <summary>The licence server's answer to a check or an activation.</summary>
public sealed class LicenseResult
{
    public bool Allowed { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
    public string Features { get; set; } = "";
    public string Brands { get; set; } = "";
    public string Tier { get; set; } = "";
    public DateTime ExpiryUtc { get; set; }
    public DateTime GraceEndsUtc { get; set; }
    /// <summary>True when the server could not be reached.</summary>
    public bool Offline { get; set; }
}
