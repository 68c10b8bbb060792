using System.Security.Cryptography;
using ValraVan.Plugin.Abstractions.Manifest;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Host.Signing;

/// <summary>
/// Verifies plugin manifest signatures using ECDSA P-256 / SHA-256 against an
/// operator-configured set of trusted public keys. Implements the security
/// boundary that prevents an attacker with file-system write access from
/// silently swapping plugin contents — the signature lives in the manifest,
/// the public key lives in operator-controlled configuration, and verification
/// fails closed when the signature is missing or invalid (after the
/// documented <see cref="PluginSigningOptions.RequireSignature"/> migration window).
/// </summary>
/// <remarks>
/// <para>
/// <b>Algorithm choice.</b> P-256 ECDSA over SHA-256, with raw r||s signature
/// encoding (IEEE P1363 fixed-width). Matches the publisher-side implementation
/// in <c>tools/ValraVan.PluginSign/Program.cs</c>.
/// </para>
/// <para>
/// <b>Why signatures over the <i>manifest</i> rather than just the DLL hash?</b>
/// The manifest already pins the DLL hash, so signing the manifest does protect
/// the hash value itself. The signature additionally covers
/// <c>name</c>, <c>version</c>, <c>capabilities</c>, and <c>trustLevel</c> — so an
/// attacker can't merely replace the DLL <i>and</i> update the manifest hash to
/// match without re-signing. Plus, adding a new <c>trustRequest</c> advisory
/// hint to an existing plugin doesn't require a version bump or re-signing,
/// since those hints are unsigned metadata by design.
/// </para>
/// <para>
/// <b>Trust-root configuration.</b> Public keys are loaded from the
/// <see cref="PluginSigningOptions.TrustedKeys"/> list, typically injected as PEM
/// strings via the <c>PluginSigning__TrustedKeys__0__PublicKeyPem</c> environment
/// variable or <c>appsettings.json</c>. Multiple keys are supported (e.g. one for
/// periodic build signing + one for emergency revocation testing), but the
/// default-deployment posture is one key.
/// </para>
/// </remarks>
public sealed class PluginSignatureVerifier : IPluginSignatureVerifier, IDisposable
{
    private const string SupportedAlgorithm = "ecdsa-p256-sha256";

    private readonly List<LoadedKey> _keys = new();
    private readonly bool _requireSignature;
    private readonly ILogger<PluginSignatureVerifier> _logger;

    public PluginSignatureVerifier(IOptions<PluginSigningOptions> options, ILogger<PluginSignatureVerifier> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        var cfg = options?.Value ?? new PluginSigningOptions();
        _requireSignature = cfg.RequireSignature;

        // Each entry is checked independently; a bad entry is logged and skipped rather than
        // failing construction, so one malformed key leaves the others usable.
        foreach (var entry in cfg.TrustedKeys)
        {
            if (string.IsNullOrWhiteSpace(entry.KeyId))
            {
                _logger.LogWarning("Trusted key entry skipped — missing KeyId");
                continue;
            }
            // Algorithm is matched case-insensitively, so "ECDSA-P256-SHA256" is accepted as well.
            if (!string.Equals(entry.Algorithm, SupportedAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "Trusted key {KeyId} skipped — algorithm {Algorithm} not supported (expected {Expected})",
                    entry.KeyId, entry.Algorithm, SupportedAlgorithm);
                continue;
            }
            if (string.IsNullOrWhiteSpace(entry.PublicKeyPem))
            {
                _logger.LogWarning("Trusted key {KeyId} skipped — empty PublicKeyPem", entry.KeyId);
                continue;
            }

            try
            {
                // The ECDsa instance is owned by this verifier from here on and released in
                // Dispose.
                var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(entry.PublicKeyPem);
                _keys.Add(new LoadedKey(entry.KeyId, ecdsa));
                _logger.LogInformation("Loaded trusted plugin-signing key {KeyId} ({Algorithm})",
                    entry.KeyId, SupportedAlgorithm);
            }
            catch (Exception ex)
            {
                // A PEM that fails to parse only drops that key. If every entry fails, Verify
                // returns NoTrustedKeys for every manifest.
                _logger.LogError(ex, "Failed to parse PEM for trusted key {KeyId}; skipping", entry.KeyId);
            }
        }
    }

    public bool RequireSignature => _requireSignature;

    public SignatureVerificationResult Verify(PluginManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Checked before the signature itself, so with no usable keys even an unsigned manifest
        // reports NoTrustedKeys rather than Missing.
        if (_keys.Count == 0)
        {
            return new SignatureVerificationResult(
                SignatureVerificationStatus.NoTrustedKeys,
                MatchedKeyId: null,
                $"No trusted publisher keys are configured; signature verification is disabled.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Signature))
        {
            return new SignatureVerificationResult(
                SignatureVerificationStatus.Missing,
                MatchedKeyId: null,
                "Manifest has no `signature` field.");
        }

        byte[] sigBytes;
        try
        {
            sigBytes = Convert.FromBase64String(manifest.Signature);
        }
        catch (FormatException ex)
        {
            return new SignatureVerificationResult(
                SignatureVerificationStatus.VerifierError,
                MatchedKeyId: null,
                $"Signature is not valid base64: {ex.Message}");
        }

        // The canonical bytes are built once and reused for every key attempt.
        var canonical = CanonicalSignaturePayload.Build(manifest);

        // Keys are tried in configuration order; the first one that verifies is reported as the
        // signer.
        foreach (var key in _keys)
        {
            try
            {
                // IEEE P1363 expects a fixed 64-byte r||s for P-256; a DER-encoded signature will
                // not verify against this format.
                if (key.Ecdsa.VerifyData(canonical, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    return new SignatureVerificationResult(
                        SignatureVerificationStatus.Valid,
                        key.KeyId,
                        $"Verified against trusted key '{key.KeyId}'.");
                }
            }
            catch (CryptographicException ex)
            {
                // A throw from one key is treated as a non-match so the remaining keys are still
                // tried.
                _logger.LogDebug(ex, "Signature verify against key {KeyId} threw — treating as no-match",
                    key.KeyId);
                // Try next key.
            }
        }

        // Reached when every key returned false or threw.
        return new SignatureVerificationResult(
            SignatureVerificationStatus.InvalidSignature,
            MatchedKeyId: null,
            $"Signature did not verify against any of the {_keys.Count} configured trusted keys.");
    }

    /// <summary>
    /// Clearing after disposal leaves Verify reporting NoTrustedKeys instead of using disposed
    /// keys.
    /// </summary>
    public void Dispose()
    {
        foreach (var k in _keys)
            k.Ecdsa.Dispose();
        _keys.Clear();
    }

    private sealed record LoadedKey(string KeyId, ECDsa Ecdsa);
}
