/*
 * Consent levels as an enum with explicit values 0 to 18.
 */
namespace ValraVan.Plugin.Abstractions.Consent;

public enum ConsentLevel
{
    Allow = 0,
    AllowOtp = 1,
    Ask = 2,
    Block = 3,

    /// <summary>Same value as <see cref="Ask"/>.</summary>
    Prompt = Ask,

    /// <summary>Same value as <see cref="AllowOtp"/>.</summary>
    Otp = AllowOtp,

    /// <summary>
    /// Prompt and Otp reuse the values of Ask and AllowOtp, so numbering resumes at 4 and the
    /// aliases add no new values.
    /// </summary>
    None = 4,
    Low = 5,
    High = 6,
    OneShot = 7,
    Once = 8,
    Permanent = 9,
    Never = 10,
    Prune = 11,
    AllowPreview = 12,
    AllowWrite = 13,
    AutoExecute = 14,
    Prohibited = 15,
    Minimum = 16,
    Normal = 17,
    Elevated = 18,
}
