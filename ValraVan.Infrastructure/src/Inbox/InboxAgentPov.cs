/*
 * Asks the configured triage chat model for a short assessment of one inbox item and records that
 * assessment on the item's thread. AskAsync first checks the triage runtime. It then builds a
 * two-message JSON-format chat request whose user message Describe assembles from the item's
 * fields and its stored presented view, and reads back a structured reply. A usable reply is
 * attached as an "agent.pov" event through AttachAsync before the result is returned. An
 * unconfigured runtime or a blank assessment yields an unsuccessful result carrying an explanatory
 * message instead.
 */
using System.Text;
using System.Text.Json;
using ValraVan.AI.Embeddings;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Heartbeat;
using ValraVan.Inbox.Contracts;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// The per-item agent point of view, over the single configured chat runtime.
/// </summary>
/// <remarks>
/// Built on <see cref="ITriageChatClient.ChatStructuredAsync{T}"/> and the one configured triage
/// model — no provider, no memory, no tools. When triage is unconfigured the result says so
/// plainly; nobody-home is never dressed up as an answer.
/// </remarks>
public sealed class InboxAgentPov : IInboxAgentPov
{
    /// <summary>
    /// The model is told it has no memory of the item, so its reply must not claim earlier
    /// handling; the three requested keys are read back as PovAnswer's Assessment, SuggestedAction
    /// and Urgency.
    /// </summary>
    private const string PovSystemPrompt = """
        You are reviewing ONE work item for its operator. Give a concise, useful point of view.

        Judge only from the item below. You have no memory of this item and no record of anyone
        having looked at it before, so never claim it was seen, reviewed or handled previously.

        Respond with JSON only:
        {"assessment":"2-3 sentences: what this is, what matters about it","suggested_action":"one short imperative, or null when none","urgency":"low|medium|high"}
        """;

    /// <summary>
    /// Maximum number of body characters sent in the prompt; for example, a 10,000-character body
    /// is cut to 4,000 and followed by a "4000 of 10000 characters shown" note.
    /// </summary>
    private const int PromptBodyLimit = 4_000;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive matching when reading the stored
    /// PresentedJson.
    /// </summary>
    private static readonly JsonSerializerOptions PresentedViewJson = new(JsonSerializerDefaults.Web);

    private readonly ITriageChatClient _chat;
    private readonly IHeartbeatTriageRuntime _runtime;
    private readonly IInboxAggregateStore _aggregates;
    private readonly ILogger<InboxAgentPov> _logger;

    public InboxAgentPov(
        ITriageChatClient chat,
        IHeartbeatTriageRuntime runtime,
        IInboxAggregateStore aggregates,
        ILogger<InboxAgentPov> logger)
    {
        _chat = chat;
        _runtime = runtime;
        _aggregates = aggregates;
        _logger = logger;
    }

    public async Task<InboxPovResult> AskAsync(InboxItem item, string tenantId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);

        var effective = await _runtime.GetAsync(ct).ConfigureAwait(false);
        // This returns before any request is built, so an unconfigured runtime never reaches the
        // chat client; the result carries false, three nulls and the message.
        if (!effective.ClassifierConfigured)
        {
            return new InboxPovResult(
                false, null, null, null,
                "No triage model is configured — a point of view needs one. "
                + "Configure it under Ops → Triage Model.");
        }

        // Model, temperature and token limit all come from the effective options read just above,
        // and Format "json" asks for a JSON reply.
        var request = new ChatRequest
        {
            Model = effective.Options.ChatModel,
            Format = "json",
            Stream = false,
            Options = new ChatOptions
            {
                Temperature = effective.Options.Temperature,
                NumPredict = effective.Options.MaxTokens,
            },
            Messages =
            [
                new ChatMessage { Role = "system", Content = PovSystemPrompt },
                new ChatMessage { Role = "user", Content = Describe(item) },
            ],
        };

        var answer = await _chat.ChatStructuredAsync<PovAnswer>(request, ct).ConfigureAwait(false);
        // A null reply or a blank assessment counts as no answer, and nothing is attached to the
        // thread in that case.
        if (answer is null || string.IsNullOrWhiteSpace(answer.Assessment))
        {
            return new InboxPovResult(
                false, null, null, null,
                "The agent did not answer — see the instance log for the reason.");
        }

        // Attaching happens before returning, but AttachAsync logs every failure except
        // cancellation, so a storage error still leaves the caller with a successful result.
        await AttachAsync(tenantId, item, answer, ct).ConfigureAwait(false);
        return new InboxPovResult(
            true, answer.Assessment, answer.SuggestedAction, answer.Urgency, null);
    }

    internal static string Describe(InboxItem item)
    {
        var sb = new StringBuilder()
            .Append("Item: ").AppendLine(item.Title)
            .Append("Source: ").Append(item.Source ?? "unknown")
            .Append(" | ").AppendLine(item.ContentType)
            .Append("Status: ").Append(item.Status)
            .Append(" | Priority: ").AppendLine(item.Priority)
            .Append("Summary: ").AppendLine(item.Summary ?? "N/A");

        // The stored presentation keeps the prompt about what the operator sees.
        var view = StoredView(item);
        // Each stored field becomes a "Label: Value" line; with no view or no fields, nothing is
        // added.
        foreach (var field in view?.Fields ?? [])
            sb.Append(field.Label).Append(": ").AppendLine(field.Value);

        if (!string.IsNullOrWhiteSpace(view?.Body))
        {
            var body = view.Body;
            var truncated = body.Length > PromptBodyLimit;
            sb.AppendLine().AppendLine("Content:")
              .AppendLine(truncated ? body[..PromptBodyLimit] : body);
            // The note reports BodyLength when the view carries it and the sent body's own length
            // otherwise, so the model can see how much was left out.
            if (truncated)
                sb.Append("(content truncated — ").Append(PromptBodyLimit)
                  .Append(" of ").Append(view.BodyLength ?? body.Length)
                  .AppendLine(" characters shown)");
        }

        return sb.ToString();
    }

    /// <summary>
    /// The projected presentation, or null when none is stored or it is not deserializable.
    /// </summary>
    private static PresentedView? StoredView(InboxItem item)
    {
        // A blank PresentedJson skips parsing entirely.
        if (string.IsNullOrWhiteSpace(item.PresentedJson))
            return null;
        try
        {
            return JsonSerializer.Deserialize<PresentedView>(item.PresentedJson, PresentedViewJson);
        }
        catch (JsonException)
        {
            return null; // tolerant across a contract change
        }
    }

    private async Task AttachAsync(string tenantId, InboxItem item, PovAnswer answer, CancellationToken ct)
    {
        try
        {
            // Without a tenant or aggregate key there is no thread to attach to, so the point of
            // view is not recorded.
            if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(item.AggregateKey))
                return;
            // Each attach carries a new random "pov-" SourceId, and the urgency tag falls back to
            // "low" when the model gave none.
            await _aggregates.AttachEventAsync(
                tenantId,
                item.AggregateKey,
                new InboxItemDraft
                {
                    Title = "Agent POV: " + answer.Assessment,
                    Summary = answer.SuggestedAction,
                    ContentType = "agent.pov",
                    Source = "agent",
                    SourceId = "pov-" + Guid.NewGuid().ToString("N"),
                    Category = "triage",
                    Tags = ["agent-pov", "urgency:" + (answer.Urgency ?? "low")],
                },
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not attach the agent POV to thread {AggregateKey}", item.AggregateKey);
        }
    }
}
