namespace ValraVan.Configuration.Abstractions;

/// <summary>A setting or secret could not be read or is malformed.</summary>
public class ConfigurationException : Exception
{
    public ConfigurationException(string message)
        : base(message)
    {
    }

    public ConfigurationException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
