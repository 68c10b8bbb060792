/*
 * Tests plugin manifest signing. Each test signs the canonical payload with an ECDSA P-256 key in
 * fixed-field format. It then checks PluginSignatureVerifier against trusted public keys given as
 * PEM. The tests check that a valid signature survives reordered capabilities and a hash in
 * another letter case. They also check that a change to any signed field is refused, and each
 * status given for an unverified manifest. HashVerifier is checked against a temporary file.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.Plugin.Host.Signing;

namespace ValraVan.Tests.Plugins.Signing;

public class PluginSignatureVerifierTests
{
    /// <summary>
    /// The base manifest is unsigned, and tests derive signed or altered copies from it with
    /// with-expressions.
    /// </summary>
    private static readonly PluginManifest Manifest = new()
    {
        Name = "acme",
        Version = "1.2.0",
        Hash = new ManifestHash { Algorithm = "sha256", Value = "AB12" },
        TrustLevel = TrustLevel.Standard,
        Capabilities = ["net", "fs"],
    };

    /// <summary>
    /// Signs the same canonical bytes the verifier is expected to rebuild. IeeeP1363 gives r and s
    /// concatenated at fixed width instead of DER.
    /// </summary>
    private static string Sign(ECDsa key, PluginManifest manifest) => Convert.ToBase64String(
        key.SignData(CanonicalSignaturePayload.Build(manifest), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    private static PluginSignatureVerifier Verifier(params TrustedPublicKey[] keys) => new(
        Options.Create(new PluginSigningOptions { TrustedKeys = [.. keys] }),
        NullLogger<PluginSignatureVerifier>.Instance);

    /// <summary>
    /// The default algorithm label is one the verifier supports. The public key is exported as
    /// SubjectPublicKeyInfo PEM.
    /// </summary>
    private static TrustedPublicKey Trusted(string id, ECDsa key, string algorithm = "ecdsa-p256-sha256") =>
        new() { KeyId = id, Algorithm = algorithm, PublicKeyPem = key.ExportSubjectPublicKeyInfoPem() };

    [Fact]
    public void Signed_manifest_verifies_against_the_trusted_key_whatever_the_capability_order()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The non-matching key is listed first, so the verifier must try further keys and report
        // the one that matched.
        using var verifier = Verifier(Trusted("other", other), Trusted("release", key));

        // The signature covers the original manifest, yet capabilities are reversed and the hash's
        // letter case changed. Because Valid is expected, the canonical payload must not depend on
        // either.
        var signed = Manifest with { Signature = Sign(key, Manifest), Capabilities = ["fs", "net"], Hash = new() { Algorithm = "SHA256", Value = "ab12" } };
        var result = verifier.Verify(signed);

        Assert.Equal((SignatureVerificationStatus.Valid, "release"), (result.Status, result.MatchedKeyId));
    }

    public static TheoryData<string> Tampers => new() { "version", "hash", "capability", "trust" };

    [Theory]
    [MemberData(nameof(Tampers))]
    public void Changing_a_signed_field_after_signing_is_refused(string field)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var verifier = Verifier(Trusted("release", key));
        var signed = Manifest with { Signature = Sign(key, Manifest) };

        // Each case changes exactly one signed field after signing.
        var tampered = field switch
        {
            "version" => signed with { Version = "1.2.1" },
            "hash" => signed with { Hash = new ManifestHash { Algorithm = "sha256", Value = "ab13" } },
            "capability" => signed with { Capabilities = ["net", "fs", "exec"] },
            _ => signed with { TrustLevel = TrustLevel.System },
        };
        var result = verifier.Verify(tampered);

        Assert.Equal(SignatureVerificationStatus.InvalidSignature, result.Status);
        // A failed check reports no matched key.
        Assert.Null(result.MatchedKeyId);
    }

    [Theory]
    [InlineData("no-keys", SignatureVerificationStatus.NoTrustedKeys)]
    [InlineData("unsupported-algorithm", SignatureVerificationStatus.NoTrustedKeys)]
    [InlineData("unsigned", SignatureVerificationStatus.Missing)]
    [InlineData("not-base64", SignatureVerificationStatus.VerifierError)]
    [InlineData("untrusted-signer", SignatureVerificationStatus.InvalidSignature)]
    public void Verification_reports_why_a_manifest_is_not_verified(string setup, SignatureVerificationStatus expected)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A key whose algorithm the verifier does not support leaves it with no usable key, the
        // same status as an empty list.
        using var verifier = setup switch
        {
            "no-keys" => Verifier(),
            "unsupported-algorithm" => Verifier(Trusted("release", key, "ml-dsa-65")),
            _ => Verifier(Trusted("release", key)),
        };
        // "%%%" cannot be base64-decoded, so it is expected as a verifier error. A well-formed
        // signature from an untrusted key is expected as an invalid signature instead.
        var manifest = setup switch
        {
            "unsigned" => Manifest,
            "not-base64" => Manifest with { Signature = "%%%" },
            "untrusted-signer" => Manifest with { Signature = Sign(stranger, Manifest) },
            _ => Manifest with { Signature = Sign(key, Manifest) },
        };

        Assert.Equal(expected, verifier.Verify(manifest).Status);
    }

    [Fact]
    public void Entrypoint_hash_matches_only_the_unchanged_file()
    {
        // The temp file is deleted in finally, even when an assert fails.
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "plugin bytes");
            // The stored hash is uppercased to check that the comparison ignores case.
            var hash = new ManifestHash { Algorithm = "SHA256", Value = HashVerifier.ComputeHash(path).ToUpperInvariant() };
            Assert.True(HashVerifier.Verify(path, hash));
            Assert.False(HashVerifier.Verify(path, hash with { Value = "zz" }));

            File.AppendAllText(path, "!");
            Assert.False(HashVerifier.Verify(path, hash));
            // An unsupported algorithm throws instead of returning false.
            Assert.Throws<ArgumentException>(() => HashVerifier.Verify(path, hash with { Algorithm = "md5" }));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
