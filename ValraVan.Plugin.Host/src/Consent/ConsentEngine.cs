using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// Evaluates a consent request against the merged rules: the most specific unexpired matching
/// rule decides (ties: the closer source, then the stricter level); with no rule the plugin's
/// trust level decides (Internal → allowed, External → denied, else ask). A valid signed consent
/// token for the same plugin, operation and user turns an ask/OTP verdict into allowed; it never
/// lifts a denial.
/// </summary>
public sealed class ConsentEngine : IConsentEngine
{
    private readonly byte[] _key;
    private readonly TimeSpan _lifetime;

    public ConsentEngine(IOptions<ConsentEngineOptions>? options = null)
    {
        var o = options?.Value ?? new ConsentEngineOptions();
        // An empty or missing key means a fresh random 32-byte key for each engine instance, so
        // another instance or process cannot verify the tokens this one mints.
        _key = string.IsNullOrEmpty(o.TokenSigningKey)
            ? RandomNumberGenerator.GetBytes(32)
            : Encoding.UTF8.GetBytes(o.TokenSigningKey);
        // A zero or negative lifetime falls back to 15 minutes, so every token gets an expiry in
        // the future.
        _lifetime = o.TokenLifetime > TimeSpan.Zero ? o.TokenLifetime : TimeSpan.FromMinutes(15);
    }

    /// <inheritdoc/>
    public ConsentDecision Evaluate(ConsentContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Prune-level rules never decide. Ties break by specificity, then source rank, then
        // strictness: of two equally specific User rules, one Allow and one Block, the Block wins.
        var rule = context.EffectiveRules
            .Where(r => !r.IsExpired && r.Level != ConsentLevel.Prune &&
                        r.Matches(context.PluginName, context.Capability, context.Operation, context.OperationString))
            .OrderByDescending(r => r.Specificity)
            .ThenByDescending(r => SourceRank(r.Source))
            .ThenByDescending(r => Strictness(ToOutcome(r.Level)))
            .FirstOrDefault();

        var decision = rule is not null
            ? new ConsentDecision
            {
                Outcome = ToOutcome(rule.Level),
                MatchedRule = rule,
                Reason = $"{rule.Source} rule {rule.Level}",
            }
            : context.PluginTrustLevel switch
            {
                TrustLevel.Internal => new ConsentDecision { Outcome = ConsentOutcome.Allowed, Reason = "no rule; Internal plugin" },
                TrustLevel.External => new ConsentDecision { Outcome = ConsentOutcome.Denied, Reason = "no rule; External plugin" },
                _ => new ConsentDecision { Outcome = ConsentOutcome.AskUser, Reason = $"no rule; {context.PluginTrustLevel} plugin" },
            };

        // Only AskUser and OtpRequired can be lifted by a token; Denied and Allowed pass through
        // unchanged.
        if (decision.Outcome is ConsentOutcome.AskUser or ConsentOutcome.OtpRequired &&
            TokenAuthorizes(context))
        {
            return decision with { Outcome = ConsentOutcome.Allowed, Reason = "consent token" };
        }

        return decision;
    }

    /// <inheritdoc/>
    public string CreateSignedToken(string type, string userId, string pluginName, string operation, string correlationId)
    {
        // Exp is an absolute Unix time in seconds: minted at 1,000,000 with 15 minutes gives
        // 1,000,900.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new TokenPayload(
            type, userId, pluginName, operation, correlationId,
            DateTimeOffset.UtcNow.Add(_lifetime).ToUnixTimeSeconds()));
        var body = Base64Url(payload);
        // The format is "body.signature". The HMAC covers the base64url body text, not the raw
        // JSON, and verification recomputes it over the same text.
        return body + "." + Base64Url(Sign(body));
    }

    /// <summary>Maps a rule level to the verdict it gives.</summary>
    internal static ConsentOutcome ToOutcome(ConsentLevel level) => level switch
    {
        ConsentLevel.Allow or ConsentLevel.Low or ConsentLevel.Minimum or ConsentLevel.Normal or
            ConsentLevel.AllowWrite or ConsentLevel.AutoExecute or ConsentLevel.Permanent => ConsentOutcome.Allowed,
        ConsentLevel.AllowOtp or ConsentLevel.Elevated => ConsentOutcome.OtpRequired,
        ConsentLevel.Block or ConsentLevel.Never or ConsentLevel.Prohibited => ConsentOutcome.Denied,
        _ => ConsentOutcome.AskUser, // Ask, High, OneShot, Once, AllowPreview, None
    };

    /// <summary>
    /// A higher number means stricter; it is used only as the last tie-break.
    /// </summary>
    private static int Strictness(ConsentOutcome outcome) => outcome switch
    {
        ConsentOutcome.Denied => 3,
        ConsentOutcome.OtpRequired => 2,
        ConsentOutcome.AskUser => 1,
        _ => 0,
    };

    /// <summary>
    /// A higher rank wins a tie in specificity; Ephemeral beats every other source.
    /// </summary>
    private static int SourceRank(ConsentRuleSource source) => source switch
    {
        ConsentRuleSource.Ephemeral => 6,
        ConsentRuleSource.User or ConsentRuleSource.UserGranted => 5,
        ConsentRuleSource.Admin or ConsentRuleSource.Tenant => 4,
        ConsentRuleSource.AppConfig => 3,
        ConsentRuleSource.Manifest or ConsentRuleSource.PluginDeclared => 2,
        ConsentRuleSource.ManifestDefault => 1,
        _ => 0,
    };

    private bool TokenAuthorizes(ConsentContext context)
    {
        var token = context.ConsentToken;
        if (string.IsNullOrEmpty(token)) return false;
        var dot = token.IndexOf('.');
        // This rejects a token with no dot or an empty body. The signature is everything after the
        // first dot.
        if (dot <= 0) return false;

        var body = token[..dot];
        byte[] signature;
        TokenPayload? payload;
        try
        {
            signature = FromBase64Url(token[(dot + 1)..]);
            payload = JsonSerializer.Deserialize<TokenPayload>(FromBase64Url(body));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }

        // A signature of the wrong length or with any differing byte fails; the comparison has no
        // early exit on the first mismatch.
        if (payload is null || !CryptographicOperations.FixedTimeEquals(signature, Sign(body))) return false;
        // The token is still accepted during the Exp second itself.
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > payload.Exp) return false;
        if (!string.Equals(payload.Plugin, context.PluginName, StringComparison.OrdinalIgnoreCase)) return false;
        // When the context has no user id, the user in the token is not checked.
        if (!string.IsNullOrEmpty(context.UserId) && !string.Equals(payload.User, context.UserId, StringComparison.Ordinal))
            return false;
        // The token's Op may name either the operation string or the capability.
        return string.Equals(payload.Op, context.OperationString, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(payload.Op, context.Capability, StringComparison.OrdinalIgnoreCase);
    }

    private byte[] Sign(string body) => HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(body));

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        // This restores the padding stripped by Base64Url: 22 chars gain 2 '=' to make 24. A
        // length of 1 mod 4 still throws FormatException, which the caller treats as invalid.
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }

    private sealed record TokenPayload(string Type, string User, string Plugin, string Op, string Cid, long Exp);
}
