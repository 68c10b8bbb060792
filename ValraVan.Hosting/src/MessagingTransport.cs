using Microsoft.Extensions.Configuration;

namespace ValraVan.Hosting;

/// <summary>
/// The messaging transport choices and why a chosen one cannot work in a given configuration.
/// </summary>
public static class MessagingTransport
{
    public const string Key = "Messaging:Transport";
    public const string InProcess = "inprocess";
    public const string RabbitMq = "rabbitmq";

    /// <summary>
    /// A function naming why the chosen transport is unusable, or <c>null</c> when it is fine.
    /// </summary>
    public static Func<string, string?> WhyUnavailable(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        return chosen =>
        {
            // The comparison ignores case, so "InProcess" is also checked; any other transport, or
            // co-located workers, passes unchecked.
            if (!string.Equals(chosen, InProcess, StringComparison.OrdinalIgnoreCase) || WorkerColocation.AreCoLocated(configuration))
                return null;

            return "the in-process bus cannot cross a process boundary, and the workers run separately in this configuration, so they would never see what the API publishes. Either " + WorkerColocation.HowToCoLocate(configuration) + ", or choose 'rabbitmq'.";
        };
    }
}
