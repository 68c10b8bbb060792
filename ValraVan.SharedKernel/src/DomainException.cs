namespace ValraVan.SharedKernel;

/// <summary>
/// A broken domain rule, carrying a stable machine-readable <see cref="Code"/> (see
/// <see cref="ErrorCodes"/>) that error responses surface alongside the message.
/// </summary>
public class DomainException : Exception
{
    public DomainException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public DomainException(string code, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }

    /// <summary>The machine-readable error code.</summary>
    public string Code { get; }
}
