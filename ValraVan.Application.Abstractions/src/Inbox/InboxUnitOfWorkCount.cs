namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>One unit-of-work bucket for the scenario-09 per-thread count
/// correlation (FUNC-INBOX-11 / PRD §F-U25-INBOX-01 acceptance 4).</summary>
public sealed record InboxUnitOfWorkCount(string UnitOfWork, int ActiveCount);
