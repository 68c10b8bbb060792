using System.Security.Cryptography;


namespace ValraVan.Secrets.Local;


/// <summary>
/// AES-256-GCM. A fresh random 96-bit nonce per <see cref="Protect"/> call — reusing a nonce under
/// GCM with the same key is catastrophic (it leaks the keystream), and our store is re-encrypted on
/// every write, so this is not a theoretical concern.
///
/// Output layout: <c>nonce (12) || ciphertext || tag (16)</c>.
/// </summary>
public sealed class AesGcmSecretProtector : ILocalSecretProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;

    public AesGcmSecretProtector(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != 32)
            throw new ArgumentException("Key must be 32 bytes (AES-256).", nameof(key));
        // Copied so that later changes to the caller's array, such as zeroing it, cannot alter the
        // key this instance encrypts with.
        _key = (byte[])key.Clone();
    }


    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // GCM ciphertext is the same length as the plaintext, so no padding is allowed for.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);

        // Example: a 10-byte plaintext gives a blob of 12 + 10 + 16 = 38 bytes. An empty plaintext
        // still gives 28 bytes.
        var blob = new byte[NonceSize + ciphertext.Length + TagSize];
        nonce.CopyTo(blob, 0);
        ciphertext.CopyTo(blob, NonceSize);
        tag.CopyTo(blob, NonceSize + ciphertext.Length);
        return blob;
    }


    public byte[] Unprotect(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        // Below 28 bytes there is no room for a nonce and a tag. Exactly 28 is valid and decrypts
        // to an empty array.
        if (ciphertext.Length < NonceSize + TagSize)
            throw new CryptographicException("Ciphertext too short.");

        var nonce = ciphertext.AsSpan(0, NonceSize);
        var tag = ciphertext.AsSpan(ciphertext.Length - TagSize, TagSize);
        var body = ciphertext.AsSpan(NonceSize, ciphertext.Length - NonceSize - TagSize);
        var plaintext = new byte[body.Length];

        using var aes = new AesGcm(_key, TagSize);
        // Throws CryptographicException on a tag mismatch, which is exactly what we want: a corrupt
        // or wrong-key store must fail loudly, not decrypt into garbage.
        aes.Decrypt(nonce, body, tag, plaintext);
        return plaintext;
    }
}
