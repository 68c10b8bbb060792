namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// An interaction an inbox plugin extends to automations — today's packet in the
/// Carrier starter: one "export event_packet" action in the dialog's dropdown for every
/// package notification, built from the archived aggregate and submitted with the
/// message's own CorrelationId, exactly like hand-running the endpoint.
/// </summary>
/// <remarks>
/// Composition over interfaces: one row IS one extra invocation — the same
/// opType/optype (ALU, GET, POST, TRG), message, job and delivery tile as the base
/// action this blueprint names. So the extension surface grows with the host's OWN
/// API — no fixed verb list, and no governed-API redesign when a server gets a new
/// operation kind. (Deliveries are asynchronous outcomes, not interactions — the
/// message template owns how a trigger's notification READS.) The host merely
/// validates the blueprint exists, test-invokes it with the row's archived aggregate
/// in scope (a request without its data is exactly the broken notification this
/// exists to prevent), and stamps the relationship on the saved tile.
/// </remarks>
/// <param name="Operation">Native verb of the base action this blueprint extends.</param>
/// <param name="Label">Option text in the dropdown ("Export events packet").</param>
/// <param name="Parameters">
/// Base-action parameters the offered action varies — e.g. <c>accessMode: HTTP</c>
/// on a Carrier '<c>ALU</c>' export-events offer, versus OCCI on the package's own
/// '<c>ALU</c>'.
/// </param>
/// <param name="Confirm">
/// The offer actuates an OUTBOUND delivery (a webhook patch) — the dropdown gates it
/// behind an explicit confirm, so the action is never the easiest click in the menu.
/// </param>
/// <param name="Tone">
/// Visual register for the dropdown option — currently "danger" (a live delivery),
/// so it reads as live rather than benign among the buttons.
/// </param>
public sealed record InboxOfferedAction(
    string Operation,
    string Label,
    IReadOnlyDictionary<string, string> Parameters = null,
    bool Confirm = false,
    string Tone = null);
