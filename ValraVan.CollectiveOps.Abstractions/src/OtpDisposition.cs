namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// Whether the sensitive-action OTP gate applies (decision point 17).
/// </summary>
public enum OtpDisposition
{
    /// <summary>Exit/exclude run with no OTP.</summary>
    NotGated,

    /// <summary>Exit/exclude require the OTP factor.</summary>
    OtpRequired,
}
