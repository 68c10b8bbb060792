using ValraVan.Federation;
using ValraVan.Infrastructure.Federation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace ValraVan.Api.Extensions;

/// <summary>
/// The operator surface of federation.
/// 
/// <para>
/// These are ordinary endpoints in the app every other operator endpoint lives in, gated the same
/// way — none of this is reachable anonymously or by an ordinary user.
/// </para>
/// 
/// <para>
/// Where a federation call has to reach *out* to a relay, this goes through `IFederationSender`
/// rather than holding a base url and a `HttpClient`.
/// </para>
/// </summary>
public static class FederationEndpoints
{


    public static void MapFederation( this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull( app );

        // Both role names are accepted. Every endpoint below inherits this policy and the filter
        // after it, so a route mapped on app rather than on federation would escape both.
        RouteGroupBuilder federation = app.MapGroup( "/api/admin/federation" )
            .RequireAuthorization( new AuthorizeAttribute { Roles = "admin,ValraVan-admin" } );

        // A disabled subsystem answers 503, not by happening to find a missing service later.
        federation.AddEndpointFilter( async (context, next) =>
        {
            // GetService rather than GetRequiredService, so an app with no relay options
            // registered still gets the 503 instead of an exception.
            RelayOptions? options = context.HttpContext.RequestServices
                .GetService<IOptionsMonitor<RelayOptions>>()?.CurrentValue;

            // Only an explicit true lets the request through. A missing options registration and
            // an unconfigured relay both produce the 503, and the check runs on every request, so
            // a change to the monitored options applies without remapping.
            return options?.IsConfigured == true
                ? await next( context )
                : Results.Json(
                    new
                    {
                        error = "Federation is not configured on this instance.",
                        detail = "Set Federation:Relay:BaseUrl (and BearerSecret if the relay requires one), then restart. Nothing federation-related is registered without it."
                    },
                    statusCode: StatusCodes.Status503ServiceUnavailable );
        } );

        // ----- identity -------------------------------------------------------------------------

        federation.MapGet( "/identity", async (
            [FromServices] IFederationIdentityProvider identities,
            CancellationToken ct) =>
        {
            IdentityKeyPair key = await identities.GetAsync( ct );
            FederationIdentity identity = key.Publish();

            // The base64 of the signed bytes and of the self-signature are what another instance
            // posts to `/peers` to trust this one, so they have to be reproducible from the JSON alone.
            return Results.Json( new
            {
                fingerprint = key.Fingerprint,
                generation = identity.Generation,
                createdAt = identity.CreatedAt,
                signedBytes = Convert.ToBase64String( identity.SignedBytes() ),
                selfSignature = Convert.ToBase64String( identity.SelfSignature )
            } );
        } );

        /// <summary>
        /// Sign a counterparty's enrolment challenge with this instance's key, under the
        /// *enrolment* context. The server decides the context, so the caller cannot choose it.
        /// </summary>
        federation.MapPost( "/enrolment-response", async (
            [FromBody] EnrolmentChallengeRequest? request,
            [FromServices] IFederationIdentityProvider identities,
            CancellationToken ct) =>
        {
            // Challenge is declared non-nullable but JSON can still omit it, so null and blank are
            // both checked.
            if( request is null || string.IsNullOrWhiteSpace( request.Challenge ) )
                return Results.BadRequest( new { error = "The challenge is required." } );

            byte[] challenge;

            try
            {
                // Whitespace-only input was refused above; other malformed base64 lands in the
                // catch. Any decoded length is accepted.
                challenge = Convert.FromBase64String( request.Challenge );
            }
            catch( FormatException )
            {
                return Results.BadRequest( new { error = "The challenge must be base64." } );
            }

            IdentityKeyPair key = await identities.GetAsync( ct );

            return Results.Json( new
            {
                fingerprint = key.Fingerprint,
                signature = Convert.ToBase64String( key.Sign( challenge, FederationAlgorithms.EnrolmentContext ) )
            } );
        } );

        // ----- peering --------------------------------------------------------------------------

        federation.MapGet( "/peers", async (
            HttpContext http,
            CancellationToken ct) =>
        {
            IReadOnlyList<FederationPeerSummary> peers =
                await Peers( http ).ListAsync( ct );

            return Results.Json( peers );
        } );

        federation.MapPost( "/peers", async (
            [FromBody] TrustPeerRequest? request,
            HttpContext http,
            CancellationToken ct) =>
        {
            if( request is null || string.IsNullOrWhiteSpace( request.Document ) )
                return Results.BadRequest( new { error = "An identity document is required." } );

            byte[] document;
            byte[] selfSignature;

            try
            {
                document = Convert.FromBase64String( request.Document );
                // A missing self-signature decodes to an empty array rather than failing here,
                // leaving TryParse to reject it.
                selfSignature = Convert.FromBase64String( request.SelfSignature ?? string.Empty );
            }
            catch( FormatException )
            {
                return Results.BadRequest( new { error = "The document and signature must be base64." } );
            }

            FederationIdentity identity;

            // Both a false result and a null out value are treated as unreadable, so identity is
            // never null past this point.
            if( !FederationIdentity.TryParse( document, selfSignature, out FederationIdentity? parsed ) || parsed is null )
                return Results.BadRequest( new { error = "That is not a readable identity document." } );

            identity = parsed;

            // The label is stored as given, null included; a non-null string from the store is a
            // refusal to trust, reported as 400.
            string? error = await Peers( http ).TrustAsync( identity, request.Label, ct );

            return error is null
                ? Results.Ok( new { fingerprint = identity.Fingerprint, label = request.Label } )
                : Results.BadRequest( new { error } );
        } );

        federation.MapDelete( "/peers/{fingerprint}", async (
            string fingerprint,
            [FromQuery] string? reason,
            HttpContext http,
            CancellationToken ct) =>
        {
            // The reason defaults to a fixed text when the query string leaves it out; only a
            // false result, meaning no such peer, becomes 404.
            bool found = await Peers( http ).RevokeAsync(
                fingerprint, reason ?? "revoked by an operator", ct );

            return found
                ? Results.Ok( new { fingerprint, revoked = true } )
                : Results.NotFound( new { error = "No trusted peer with that fingerprint." } );
        } );

        // ----- asking ---------------------------------------------------------------------------

        /// <summary>
        /// Ask a counterparty to approve something.
        /// 
        /// <para>
        /// The request travels as a *signed* object, carrying the `originId` handed back — which is
        /// how the answer finds its way home, since it says what it is an answer to.
        /// </para>
        /// </summary>
        federation.MapPost( "/peers/{fingerprint}/ask", async (
            string fingerprint,
            [FromBody] AskPeerRequest? request,
            HttpContext http,
            CancellationToken ct) =>
        {
            if( request is null
                || string.IsNullOrWhiteSpace( request.Prompt )
                || string.IsNullOrWhiteSpace( request.Action ) )
                return Results.BadRequest( new { error = "A prompt and an action are required." } );

            // Minted here, not by the relay.
            var originId = Guid.NewGuid().ToString( "N" );

            var payload = new ApprovalRequestPayload( request.Prompt, request.Action, originId );

            // Sending to a fingerprint that is not a trusted peer is left to the sender to refuse;
            // its message comes back as a 400.
            string? error = await Sender( http ).SendAsync(
                fingerprint, FederatedObjectTypes.ApprovalRequest, payload.ToBytes(), ct );

            // 202, not 200 — this hands an outbound object to the transport. It has NOT been
            // delivered, and it certainly has not been answered.
            return error is null
                ? Results.Accepted( $"/api/admin/federation/peers/{fingerprint}", new { originId } )
                : Results.BadRequest( new { error } );
        } );

        // ----- propose a contract -----------------------------------------------------------------

        /// <summary>
        /// Propose that a counterparty's process be governed by this contract.
        /// 
        /// <para>
        /// Posting it does not commit anything — the counterparty has not agreed — so it stays open
        /// until they answer.
        /// </para>
        /// </summary>
        federation.MapPost( "/peers/{fingerprint}/propose", async (
            string fingerprint,
            [FromBody] ProposeTermsRequest? request,
            HttpContext http,
            CancellationToken ct) =>
        {
            // Null request, null Permits and an empty list all land here; after this line request
            // and request.Permits are known to be non-null.
            if( request?.Permits is not { Count: > 0 } )
                return Results.BadRequest( new { error = "A proposal has to permit something." } );

            // Checked before any permit is resolved, so an oversized list is refused without
            // walking it. The limit and the message name the same number and must change together.
            if( request.Permits.Count > 256 )
                return Results.BadRequest( new
                {
                    error = "A contract carries at most 256 permits."
                } );

            // The first refusal inside the loop returns at once, so nothing is proposed unless
            // every permit resolves; the partly built list is simply dropped.
            var permits = new List<ContractPermit>( request.Permits.Count );

            foreach( ProposedPermit requested in request.Permits )
            {
                // Validated HERE, not left to the reader: a kind that cannot be resolved is refused
                // before anything is sent.
                string? refusal = FederatedObjectTypes.Resolve( requested.Kind, out FederatedObjectType kind );

                if( refusal is not null )
                    return Results.BadRequest( new { error = refusal } );

                // Enum.TryParse also accepts numeric strings such as "0" or "7", including values
                // outside the defined members, so Direction is not limited to the two names in the
                // message. A null Direction fails and is refused.
                if( !Enum.TryParse( requested.Direction, ignoreCase: true, out ContractDirection direction ) )
                    return Results.BadRequest( new
                    {
                        error = $"'{requested.Direction}' is not a direction. Use {nameof( ContractDirection.AToB )} or {nameof( ContractDirection.BToA )}."
                    } );

                // MaxPerDay is passed through unchecked; null means unlimited and zero or negative
                // values reach ProposeAsync as sent.
                permits.Add( new ContractPermit( kind.Kind, direction, requested.MaxPerDay ) );
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Both bounds fall back independently, so a ValidFrom more than a year ahead with no
            // ValidUntil yields until earlier than from; the range is passed on as given and is
            // not ordered here.
            DateTimeOffset from = request.ValidFrom ?? now;
            // With neither date supplied the window is one year from the request: a proposal made
            // at 2024-03-01T12:00Z runs until 2025-03-01T12:00Z. The clock is read once so both
            // defaults share the same instant.
            DateTimeOffset until = request.ValidUntil ?? now.AddYears( 1 );

            string? error = await Negotiation( http ).ProposeAsync(
                fingerprint, permits, from, until, request.Note ?? string.Empty, ct );

            // 202, not 200 — the proposal is sent, NOT applied. It stays open until the
            // counterparty accepts it; until then it commits to nothing.
            return error is null
                ? Results.Accepted( $"/api/admin/federation/peers/{fingerprint}" )
                : Results.BadRequest( new { error } );
        } );

        /// <summary>Accept a contract the counterparty proposed.</summary>
        federation.MapPost( "/contracts/{contractId}/accept", async (
            string contractId,
            HttpContext http,
            CancellationToken ct) =>
        {
            // Whether the contract exists and came from the counterparty is decided inside
            // AcceptAsync; any refusal here becomes 400, never 404.
            string? error = await Negotiation( http ).AcceptAsync( contractId, ct );

            return error is null
                ? Results.Ok( new { contractId, accepted = true } )
                : Results.BadRequest( new { error } );
        } );
    }

    /// <summary>
    /// Resolved per request rather than injected into the handler, so these services need only
    /// exist once the filter has let the call through.
    /// </summary>
    static IFederationPeerStore Peers(HttpContext http)
        => http.RequestServices.GetRequiredService<IFederationPeerStore>();

    static IFederationSender Sender(HttpContext http)
        => http.RequestServices.GetRequiredService<IFederationSender>();

    static IFederationNegotiation Negotiation(HttpContext http)
        => http.RequestServices.GetRequiredService<IFederationNegotiation>();

    // ----- request shapes -------------------------------------------------------------------------

    /// <param name="Document">The identity document, base64 — exactly what another instance serves
    /// from `GET /api/admin/federation/identity`.</param>
    /// <param name="SelfSignature">Base64. See `IFederationPeerStore.TrustAsync`.</param>
    /// <param name="Label">Operator-chosen, since a fingerprint is not something a human can hold.</param>
    public sealed record TrustPeerRequest( string Document, string SelfSignature, string? Label );

    /// <summary>A counterparty's enrolment challenge, base64.</summary>
    public sealed record EnrolmentChallengeRequest( string Challenge );

    /// <summary>What a counterparty is asked to approve.</summary>
    public sealed record AskPeerRequest( string Prompt, string Action );

    /// <summary>
    /// A proposed contract between two instances. Permits here is the whole of the contract.
    /// </summary>
    /// <param name="ValidFrom">When it takes effect. Defaults to now.</param>
    /// <param name="ValidUntil">When it stops being governed by it. Defaults to a year from now.</param>
    /// <param name="Note">Operator-chosen.</param>
    public sealed record ProposeTermsRequest(
        IReadOnlyList<ProposedPermit> Permits,
        DateTimeOffset? ValidFrom,
        DateTimeOffset? ValidUntil,
        string? Note );

    /// <param name="Kind">Validated against a proposable kind server-side.</param>
    /// <param name="Direction">`AToB` or `BToA`.</param>
    /// <param name="MaxPerDay">Null is unlimited, not zero.</param>
    public sealed record ProposedPermit( string Kind, string Direction, int? MaxPerDay );
}
