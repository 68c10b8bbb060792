using Dispatch.IO.SSE;
using Microsoft.AspNetCore.Http.Features;
using ValraVan.Api.Inbox;
using ValraVan.Identity.Abstractions;

namespace ValraVan.Api.Extensions;

/// <summary>
/// <c>GET /api/events/stream</c>: the signed-in user's server-sent event stream, which the UI's
/// <c>DispatchSse</c> helper opens. The connection joins the SSE connection manager under the
/// user, and the tenant-wide and unrouted inbox groups of the user's tenant, until the client
/// goes away; the SSE gateways then write events such as <c>InboxItemEmitted</c> and
/// <c>FocusRealtimeEvent</c> to it.
/// </summary>
public static class EventStreamEndpoint
{
    public const string Path = "/api/events/stream";

    public static void MapEventStream(this IEndpointRouteBuilder app)
    {
        app.MapGet(Path, async (HttpContext context, ISseConnectionManager connections, IIdentityProvider identity) =>
        {
            var userId = identity.GetUserId(context.User);
            var tenantId = identity.GetTenantId(context.User);

            context.Response.ContentType = "text/event-stream";
            context.Response.Headers.CacheControl = "no-cache";
            context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

            var connectionId = Guid.NewGuid().ToString("N");
            connections.AddConnection(connectionId, new SseClientWriter(context.Response.Body, userId));
            if (!string.IsNullOrEmpty(tenantId))
            {
                connections.JoinGroup(connectionId, "tenant:" + tenantId);
                connections.JoinGroup(connectionId, InboxSseAddressing.Unrouted(tenantId));
            }

            try
            {
                // A comment line opens the stream on the client before the first event.
                await context.Response.WriteAsync(": connected\n\n", context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                await Task.Delay(Timeout.Infinite, context.RequestAborted);
            }
            catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
            {
            }
            finally
            {
                connections.RemoveConnection(connectionId);
            }
        }).RequireAuthorization();
    }
}
