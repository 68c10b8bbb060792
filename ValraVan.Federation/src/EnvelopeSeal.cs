using System.Security.Cryptography;

namespace ValraVan.Federation
{
    /// <summary>
    /// Seals and opens what travels between two hosts. The signature is the identity,
    /// and the name a message is addressed to is a key fingerprint.
    /// </summary>
    public static class EnvelopeSeal
    {
        /// <summary>
        /// The largest framed message Open will read. A sealed body is held whole on
        /// both ends, and the length of a frame comes off the wire, so this is the
        /// ceiling no message may exceed.
        /// </summary>
        public const int MaximumFramedLength = 1 << 20;

        /// <summary>
        /// The longest lifetime a message may carry. Seal refuses to issue one that
        /// lives longer, and Open refuses to admit one.
        /// </summary>
        public static readonly TimeSpan MaximumLifetime = TimeSpan.FromDays(7);

        /// <summary>
        /// How far a sender's clock may run ahead of this one.
        /// </summary>
        public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Seals the body under the given keys. With no recipient the body travels in
        /// the clear.
        /// </summary>
        public static byte[] Seal(IdentityKeyPair sender, string senderFingerprint,
            FederationIdentity? recipient, string kind, string? contractId, byte[] body,
            DateTimeOffset issuedAt, TimeSpan lifetime, string? recipientFingerprint = null, string? threadId = null)
        {
            // The sender pair is what signs, so it is needed even when the body goes in the clear.
            ArgumentNullException.ThrowIfNull(sender);
            ArgumentNullException.ThrowIfNull(body);

            // Keyed off whether a recipient is present. Two text arguments so that a body
            // sealed in the clear still names its destination; when an identity is
            // supplied its own fingerprint is what is written, so the seal cannot be told
            // one destination while the encryption behind it is keyed to another.
            var to = recipient?.Fingerprint ?? recipientFingerprint
                ?? throw new ArgumentException("A message needs a recipient. Pass the "
                    + "recipient's identity, or its fingerprint when sending in the clear.", nameof(recipient));

            // Zero or negative lifetimes are refused as well, because Open refuses any message
            // whose expiry is not after its issue time.
            if (lifetime <= TimeSpan.Zero || lifetime > MaximumLifetime)
            {
                throw new ArgumentOutOfRangeException(nameof(lifetime),
                    "A lifetime must be positive and no more than " + MaximumLifetime + ". "
                    + "See MaximumLifetime for why the upper bound is not advisory.");
            }

            // The Kem, Iv and cipher fields start empty. Encrypt fills them only when there is a
            // recipient, so a clear message never carries stale encryption fields.
            var envelope = new FederationEnvelope(
                Version: 1,
                SignatureAlgorithm: "ML-DSA-65",
                From: senderFingerprint,
                To: to,
                Kind: kind,
                ContractId: contractId,
                IssuedAt: issuedAt,
                ExpiresAt: issuedAt + lifetime,
                Nonce: RandomNumberGenerator.GetBytes(16),
                BodyEncrypted: recipient is not null,
                KemAlgorithm: null,
                KemCiphertext: null,
                Iv: null,
                Body: body,
                ThreadId: threadId);

            // Encryption comes before signing, so the signature covers the encrypted form,
            // including the key encapsulation and IV.
            if (recipient is not null)
            {
                envelope = Encrypt(envelope, recipient, body);
            }

            // Only the signed bytes go to Sign. Frame then appends the signature, and Open splits
            // the two apart again before verifying.
            return envelope.Frame(sender.Sign(envelope.SignedBytes()));
        }

        /// <summary>
        /// Admits a sealed message or refuses it, with a reason that names the check
        /// that failed.
        /// </summary>
        public static OpenedEnvelope Open(ReadOnlySpan<byte> framed, string self,
            Func<string, byte[]?> resolveSenderKey, DateTimeOffset now,
            Func<string, byte[], DateTimeOffset, bool> claimNonce, IdentityKeyPair? recipient = null)
        {
            ArgumentNullException.ThrowIfNull(resolveSenderKey);
            ArgumentNullException.ThrowIfNull(claimNonce);

            // The size is checked before any parsing, so an oversized frame is refused without
            // being read.
            if (framed.Length > MaximumFramedLength)
            {
                return Refused("A message of " + framed.Length + " bytes is over the "
                    + MaximumFramedLength + " limit.");
            }

            if (!FederationEnvelope.TrySplit(framed, out var header, out var signature))
            {
                return Refused("The message is not a well-formed frame.");
            }

            if (!FederationEnvelope.TryParse(header, out var envelope))
            {
                return Refused("The message could not be read.");
            }

            // Version and algorithm are checked before the key lookup, so an unknown format never
            // reaches resolveSenderKey.
            if (envelope.Version != 1)
            {
                return Refused("Version " + envelope.Version + " is not the version this build speaks.");
            }

            if (envelope.SignatureAlgorithm != "ML-DSA-65")
            {
                return Refused("Unsupported signature algorithm '" + envelope.SignatureAlgorithm + "'.");
            }

            // The sender's key comes from outside the message; the envelope only names
            // the fingerprint it is looked up by.
            var senderKey = resolveSenderKey(envelope.From);
            if (senderKey is null)
            {
                return Refused("Nothing is known about " + envelope.From + ".");
            }

            // Everything after this point reads fields that the sender's key has vouched for.
            if (!FederationSignature.Verify(senderKey, header.ToArray(), signature.ToArray()))
            {
                return Refused("The signature does not hold.");
            }

            // A message addressed to somebody else is only refused now, after its
            // signature has been checked against the sender's key.
            if (!KeyFingerprint.Equal(envelope.To, self))
            {
                return Refused("This message is addressed to " + envelope.To + ", not to this host.");
            }

            // Nonce length is checked only after the signature, so this refusal can only come from
            // a real, known sender.
            if (envelope.Nonce.Length != 16)
            {
                return Refused("A nonce must be 16 bytes.");
            }

            if (envelope.ExpiresAt <= envelope.IssuedAt)
            {
                return Refused("The message expires no later than it was issued.");
            }

            if (envelope.ExpiresAt - envelope.IssuedAt > MaximumLifetime)
            {
                return Refused("A lifetime over " + MaximumLifetime + " is refused; see MaximumLifetime.");
            }

            // Only a future date gets slack. With now at 12:00 and a skew of 5 minutes, a message
            // issued at 12:04 passes and one issued at 12:06 is refused.
            if (envelope.IssuedAt > now + ClockSkew)
            {
                return Refused("The message is dated in the future.");
            }

            // An expiry exactly equal to now counts as expired.
            if (envelope.ExpiresAt <= now)
            {
                return Refused("The message has expired.");
            }

            // Last of the checks on the header, so a nonce is only claimed by a
            // message that passed all of them.
            if (!claimNonce(envelope.From, envelope.Nonce, envelope.ExpiresAt))
            {
                // claimNonce receives the expiry, so whatever records nonces needs to hold each
                // one only until that time; after it, the message fails the expiry check anyway.
                return Refused("This message has already been seen.");
            }

            if (!envelope.BodyEncrypted)
            {
                // A clear body goes back as it arrived, and the recipient key is ignored.
                return new OpenedEnvelope(envelope, envelope.Body, null, false);
            }

            // An encrypted body with no local key is refused even though the header passed every
            // check, and its nonce has already been claimed.
            return recipient is { } key
                ? Decrypt(envelope, key)
                : Refused("The body is encrypted and this host has no key to open it with.");
        }

        // ML-KEM-768 then AES-GCM over the body. The envelope's own header is the
        // associated data, so the ciphertext, the key-encapsulation and the iv cannot
        // be swapped into another message.
        private static FederationEnvelope Encrypt(FederationEnvelope envelope,
            FederationIdentity recipient, byte[] body)
        {
            using var kem = MLKem.ImportEncapsulationKey(
                MLKemAlgorithm.MLKem768, recipient.KemPublicKey);

            kem.Encapsulate(out var ciphertext, out var shared);
            try
            {
                // A fresh random IV for every message, because one shared key under AES-GCM must
                // never see the same IV twice.
                var iv = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);

                // The header carries the algorithm, the key encapsulation and the IV,
                // and the body is encrypted under it as associated data.
                var addressed = envelope with { KemAlgorithm = "ML-KEM-768", KemCiphertext = ciphertext, Iv = iv };
                // These header bytes include the KEM fields just set. Decrypt recomputes them from
                // the received envelope, so any change to those fields makes authentication fail.
                var header = addressed.HeaderBytes();

                var cipher = new byte[body.Length];
                var tag = new byte[AesGcm.TagByteSizes.MaxSize];
                using var aes = new AesGcm(shared, tag.Length);
                aes.Encrypt(iv, body, cipher, tag, header);

                // The body becomes ciphertext followed by the tag. A 100-byte body becomes 116
                // bytes with the 16-byte maximum tag.
                return addressed with { Body = [.. cipher, .. tag] };
            }
            finally
            {
                // The shared secret is wiped whether encryption succeeds or throws.
                CryptographicOperations.ZeroMemory(shared);
            }
        }

        private static OpenedEnvelope Decrypt(FederationEnvelope envelope, IdentityKeyPair recipient)
        {
            if (envelope.KemAlgorithm is null || envelope.KemCiphertext is null || envelope.Iv is null)
            {
                return Refused("The message says it is encrypted but carries no encapsulation.");
            }

            if (envelope.KemAlgorithm != "ML-KEM-768")
            {
                return Refused("Unsupported key-encapsulation algorithm '" + envelope.KemAlgorithm + "'.");
            }

            // A body of exactly the tag's length is accepted and decrypts to an empty plaintext.
            if (envelope.Body.Length < AesGcm.TagByteSizes.MaxSize)
            {
                return Refused("The encrypted body is too short to hold its own tag.");
            }

            byte[] shared;
            try
            {
                // A malformed or foreign encapsulation becomes a refusal instead of an exception.
                shared = recipient.Decapsulate(envelope.KemCiphertext);
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                return Refused("The encapsulation could not be opened with this host's key.");
            }

            try
            {
                // The plaintext has the same length as the ciphertext, which is the body minus the
                // trailing tag.
                var cipher = new byte[envelope.Body.Length - AesGcm.TagByteSizes.MaxSize];

                using var aes = new AesGcm(shared, AesGcm.TagByteSizes.MaxSize);
                aes.Decrypt(envelope.Iv,
                    envelope.Body.AsSpan(0, cipher.Length),
                    envelope.Body.AsSpan(cipher.Length),
                    cipher, envelope.HeaderBytes());

                return new OpenedEnvelope(envelope, cipher, null, false);
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                // A failed tag check lands here, so tampering and a wrong key give the same
                // reason.
                return Refused("The encrypted body did not authenticate.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(shared);
            }
        }

        private static OpenedEnvelope Refused(string why)
        {
            // A refusal carries only its reason, with no envelope and no body.
            return new OpenedEnvelope(null, null, why, false);
        }
    }

}
