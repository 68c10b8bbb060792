/*
 * Reports whether workers run in the API's process, which is true when Workers:RunInProcess is
 * true or when Hosting:Profile is Standalone in any letter case. It also supplies matching advice
 * for callers' error messages.
 */
using Microsoft.Extensions.Configuration;

namespace ValraVan.Hosting;

/// <summary>
/// Whether the workers share the API's process — explicitly, or because the Standalone profile always runs them there.
/// </summary>
public static class WorkerColocation
{
    public const string Key = "Workers:RunInProcess";
    private const string ProfileKey = "Hosting:Profile";
    private const string Standalone = "Standalone";

    public static bool AreCoLocated(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // A missing key reads as false, while a value that is not a boolean makes GetValue throw.
        return configuration.GetValue<bool>(Key) || IsStandalone(configuration);
    }

    public static string HowToCoLocate(IConfiguration configuration) =>
        IsStandalone(configuration)
            ? "set Workers:RunInProcess=true"
            : "set Workers:RunInProcess=true, or run the Standalone profile";

    private static bool IsStandalone(IConfiguration configuration) =>
        string.Equals(configuration[ProfileKey], WorkerColocation.Standalone, StringComparison.OrdinalIgnoreCase);
}
