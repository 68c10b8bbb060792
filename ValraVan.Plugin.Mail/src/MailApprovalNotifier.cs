/*
 * Sends an approval request as a plain-text email to the approver's own mailbox and returns true
 * only when the send call succeeds. DeliverAsync builds an authenticated scope from the request's
 * user id and tenant. It asks the client factory for an HttpClient, a send-support flag and an
 * account base URL, then composes the message and posts it to that base plus "/sendMail". Every
 * failure path returns false instead of throwing: a user id without '@', a factory exception, an
 * unsupported provider, a non-success status or a thrown request. The primary hostname, read once
 * at construction, decides whether the body carries a direct inbox link.
 */
using System.Net.Http.Json;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Plugin.Mail.Handlers;
using ValraVan.Ambient.Abstractions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Mail;

/// <summary>
/// Delivers approval prompts by email through the Mail plugin's Graph
/// connection (<c>POST /me/sendMail</c>). Only performs the Graph call when
/// the routed <see cref="ApprovalRequest.UserId"/> is itself an email address
/// (an approver whose ValraVan identity is their email — the common personal
/// case). Providers without send support return <c>false</c>.
///
/// Delivery-only: recipients reply by opening the ValraVan link in the
/// message.
/// </summary>
public sealed class MailApprovalNotifier : IApprovalNotifier
{
    private readonly MailClientFactory _clients;
    private readonly TenantHostingOptions _hosting;
    private readonly ILogger<MailApprovalNotifier> _logger;

    public string ChannelKey => "email";

    public MailApprovalNotifier(
        MailClientFactory clients,
        IOptions<TenantHostingOptions> hosting,
        ILogger<MailApprovalNotifier> logger)
    {
        _clients = clients;
        _hosting = hosting.Value;
        _logger = logger;
    }

    public async Task<bool> DeliverAsync(ApprovalRequest request, CancellationToken ct = default)
    {
        // Only approvers whose user id is an email address can be mailed.
        if (string.IsNullOrEmpty(request.UserId) || !request.UserId.Contains('@'))
            return false;

        HttpClient http;
        bool supported;
        string accountBase;
        try
        {
            var scope = ValraVan.Plugin.Abstractions.ScopeContext.FromAuthenticated(
                request.UserId, request.TenantId, request.UserId);
            var (client, isSupported, accountRoot) =
                await _clients.CreateAsync(scope, ct: ct);
            http = client;
            supported = isSupported;
            accountBase = accountRoot;
        }
        catch (Exception)
        {
            // Any exception from scope or client creation ends delivery with false and writes no
            // log entry.
            return false;
        }

        if (!supported)
        {
            _logger.LogDebug("Mail approval delivery skipped for {UserId}: provider lacks send support.", request.UserId);
            return false;
        }

        var host = _hosting.PrimaryHostname;
        // The request id is percent-escaped, so a space becomes %20. A null or empty hostname
        // gives no link, and the body points to the inbox instead.
        var link = string.IsNullOrEmpty(host)
            ? null
            : $"https://{host}/inbox?approval={Uri.EscapeDataString(request.RequestId)}";

        // The u format prints the expiry as a sortable date and time ending in Z.
        var text = $"Approval requested\n\n{request.Prompt}\n\n" +
                   $"Action: {request.Action}\n" +
                   $"Expires: {request.ExpiresAt:u}\n\n" +
                   (link is null
                       ? "Open your ValraVan inbox to approve or deny."
                       : $"Approve or deny here: {link}");

        // Anonymous-type property names serialize as written and form the sendMail body: one
        // message with a subject, a text body and a single recipient, the user id.
        var payload = new
        {
            message = new
            {
                subject = "Approval requested: " + request.Action,
                body = new { contentType = "Text", content = text },
                toRecipients = new[]
                {
                    new { emailAddress = new { address = request.UserId } },
                },
            },
        };

        try
        {
            var resp = await http.PostAsJsonAsync(accountBase + "/sendMail", payload, ct);
            // A non-success status is logged with its numeric code and reported as false. The
            // response body is not read.
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Mail approval delivery failed for request {RequestId} (user {UserId}): {Status}",
                    request.RequestId, request.UserId, (int)resp.StatusCode);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Mail approval delivery threw for request {RequestId} (user {UserId})",
                request.RequestId, request.UserId);
            return false;
        }

        _logger.LogInformation(
            "Approval {RequestId} delivered by email to {UserId}",
            request.RequestId, request.UserId);
        return true;
    }
}
