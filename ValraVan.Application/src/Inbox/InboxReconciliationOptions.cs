namespace ValraVan.Application.Inbox;

/// <summary>
/// Operator-supplied rule shape for the inbox. Each rule names sources, content types,
/// an optional title pattern and a correlation template.
/// </summary>
public sealed class InboxRulesOptions
{
    public List<InboxRuleEntry> Rules { get; set; }
}

public sealed class InboxRuleEntry
{
    public string Name { get; set; }
    /// <summary>
    /// Sources and ContentTypes may be null. TitlePattern is the optional filter named in the class
    /// summary.
    /// </summary>
    public List<string>? Sources { get; set; }
    public List<string>? ContentTypes { get; set; }
    public string? TitlePattern { get; set; }
    public string CorrelationTemplate { get; set; }
}
