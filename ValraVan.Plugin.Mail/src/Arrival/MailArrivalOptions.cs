/*
 * Mail arrival settings, defaulting to enabled, a one-minute interval and 25 per poll.
 */
namespace ValraVan.Plugin.Mail.Arrival;

public sealed class MailArrivalOptions
{
    public bool Enabled { get; set; } = true;
    public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(1);
    public int MaxPerPoll { get; set; } = 25;
}
