/*
 * Shows a peer's proposed federation terms taken from the inbox item's content and lets the user
 * countersign them. BuildRenderTree reads the contract id, proposer, claimed name, note, validity
 * and permits fresh on every render, and Permits turns the JSON "permits" array into display
 * labels. AcceptAsync sends the contract id to the negotiation service and records the result in
 * _agreed and _outcome. The next render shows that result as a chip and hides the button once the
 * terms are agreed. _busy covers the pending call, disabling the button and blocking a second
 * send.
 */
using System.Text.Json;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.InboxRendering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Shared.Inbox;

/// <summary>
/// <c>InboxPayloadKind.FederationContractProcess</c> — a peer proposes the terms of a
/// working understanding, and you countersign them.
/// <para>
/// The panel shows who proposed the terms, what the peer calls itself, which message kinds in
/// which direction would be permitted, how long the terms run and the peer's own note, so the
/// user countersigns with the terms in front of them. Nothing is permitted until they do.
/// </para>
/// </summary>
[Authorize]
public class FederationContractProposalDetail : ComponentBase
{
    /// <summary>
    /// Supplied by the parent; nothing from it is cached, so every render and every accept reads
    /// its content again.
    /// </summary>
    [Parameter] public UiInboxItem Item { get; set; } = null!;

    [Inject] private IUiFederationNegotiationService Negotiation { get; set; } = null!;

    /// <summary>
    /// True only while AcceptAsync awaits the service; it disables the button, swaps its label and
    /// makes a second click return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only when the service returns a null reason; once true, the countersign block stops
    /// rendering and the outcome chip uses the success style.
    /// </summary>
    private bool _agreed;
    /// <summary>
    /// Null means no chip is shown; otherwise it holds either the service's refusal text or the
    /// success message.
    /// </summary>
    private string? _outcome;

    /// <summary>
    /// Read by both the render and AcceptAsync, so the button's visibility and the accept call test
    /// the same value against Missing.
    /// </summary>
    private string ContractId => InboxContentAccessors.ContentField(Item, "contractId");

    /// <summary>
    /// Used for the optional claimed name and note, which are hidden when absent or only
    /// whitespace.
    /// </summary>
    private static bool IsShown(string value) =>
        value != InboxContentAccessors.Missing && !string.IsNullOrWhiteSpace(value);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string contractId = ContractId;
        string proposer = InboxContentAccessors.ContentField(Item, "from");
        string claimedName = InboxContentAccessors.ContentField(Item, "claimedName");
        string claimedNote = InboxContentAccessors.ContentField(Item, "claimedNote");
        string validUntil = InboxContentAccessors.ContentField(Item, "validUntil");
        var permits = Permits();
        // The button depends only on the id not being Missing; the other fields can be absent and
        // the user can still countersign.
        bool canAccept = contractId != InboxContentAccessors.Missing;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col");
        builder.AddAttribute(2, "style", "gap:12px");

        // Who is proposing
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col");
        builder.AddAttribute(5, "style", "gap:4px");
        builder.AddMarkupContent(6, "<span class=\"uppercase-label\">Proposed by</span>\n        ");
        builder.OpenElement(7, "code");
        builder.AddAttribute(8, "style", "font-size:12px;word-break:break-all");
        builder.AddContent(9, proposer);
        builder.CloseElement();
        if (IsShown(claimedName))
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "style", "font-size:12px;color:var(--text-2)");
            builder.AddMarkupContent(12, "\n                calls itself &ldquo;");
            builder.AddContent(13, claimedName);
            builder.AddMarkupContent(14, "&rdquo; &mdash; their own word for it, checked by nothing\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n    ");

        // What the terms would let through
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "col");
        builder.AddAttribute(18, "style", "gap:4px");
        builder.AddMarkupContent(19, "<span class=\"uppercase-label\">Would permit</span>");
        // An empty list means ContentJson was null, "permits" was absent or not an array, or every
        // entry was skipped by Permits.
        if (permits.Count == 0)
        {
            builder.AddMarkupContent(20, "<span style=\"font-size:12px;color:var(--text-2)\">nothing this build could read</span>");
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "row");
            builder.AddAttribute(23, "style", "flex-wrap:wrap;gap:4px");
            // The same sequence numbers repeat for each chip, which the render tree diff accepts
            // for elements emitted in a loop.
            foreach (var permit in permits)
            {
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "chip");
                builder.AddContent(26, permit);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Only the Missing check applies here, unlike IsShown, so a blank but present validUntil
        // still renders as "until " with nothing after it.
        if (validUntil != InboxContentAccessors.Missing)
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "style", "font-size:12px;color:var(--text-2)");
            builder.AddContent(29, "until ");
            builder.AddContent(30, validUntil);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The peer's own note
        if (IsShown(claimedNote))
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "col");
            builder.AddAttribute(33, "style", "gap:4px");
            builder.AddMarkupContent(34, "<span class=\"uppercase-label\">They say</span>\n            ");
            builder.OpenElement(35, "blockquote");
            builder.AddAttribute(36, "style", "font-size:12px;color:var(--text-2);margin:0;padding-left:10px;border-left:2px solid var(--border)");
            builder.AddContent(37, claimedNote);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Stays visible after a failure, so the refusal text sits above a button that is still
        // enabled for a retry.
        if (_outcome is not null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", _agreed ? "chip success" : "chip warn");
            builder.AddAttribute(40, "style", "align-self:flex-start");
            builder.AddContent(41, _outcome);
            builder.CloseElement();
        }

        // A refused accept leaves _agreed false, so the button stays and the user can try again.
        if (canAccept && !_agreed)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "col");
            builder.AddAttribute(44, "style", "gap:6px;align-items:flex-start");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "class", "btn btn-sm");
            builder.AddAttribute(47, "disabled", _busy);
            // Creating the callback with this as receiver makes the component re-render when the
            // handler yields and again when it finishes, so the "Countersigning…" label appears
            // during the await.
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptAsync));
            builder.AddContent(49, _busy ? "Countersigning…" : "Countersign these terms");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n            ");
            builder.AddMarkupContent(51, "<span style=\"font-size:11px;color:var(--text-2)\">\n                Nothing is permitted until you do. After this, messages of these kinds from this peer\n                are accepted for as long as the terms run.\n            </span>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one label per usable entry. For example, {"kind":"note","direction":"in"} gives "note
    /// (in)", {"kind":"note"} gives "note", and an entry without a string kind, or one that is not
    /// an object, is dropped.
    /// </summary>
    private List<string> Permits()
    {
        var outList = new List<string>();
        // The null-conditional also covers a null Item, so the render still lists nothing instead
        // of throwing here.
        if (Item?.ContentJson is null) return outList;
        if (!Item.ContentJson.RootElement.TryGetProperty("permits", out var permits) ||
            permits.ValueKind != JsonValueKind.Array) return outList;

        foreach (var p in permits.EnumerateArray())
        {
            if (p.ValueKind != JsonValueKind.Object) continue;
            // Only string values are read. A non-string "kind" skips the entry, and a non-string
            // "direction" is treated as missing.
            string? kind = p.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            string? direction = p.TryGetProperty("direction", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            if (kind is null) continue;
            outList.Add(direction is null ? kind : $"{kind} ({direction})");
        }
        return outList;
    }

    private async Task AcceptAsync()
    {
        string id = ContractId;
        // Re-checks the id and the busy flag, so a click that arrives during a pending call sends
        // nothing.
        if (id == InboxContentAccessors.Missing || _busy) return;
        _busy = true;
        // Clears the previous result so an old refusal does not stay on screen while the new call
        // is pending.
        _outcome = null;
        try
        {
            // A null reason means the terms were accepted; any string is treated as the refusal
            // text and shown as the outcome.
            string? reason = await Negotiation.AcceptAsync(id);
            _agreed = reason is null;
            _outcome = reason ?? "Agreed. These permits are now in force.";
        }
        finally
        {
            // Resets the flag even if the service throws; the exception is not caught here and
            // goes on to the event dispatcher.
            _busy = false;
        }
    }
}
