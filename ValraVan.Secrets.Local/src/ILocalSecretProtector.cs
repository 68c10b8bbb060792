namespace ValraVan.Secrets.Local;


/// <summary>
/// Authenticated encryption for the on-disk secret store.
///
/// An abstraction rather than hard-coding AES, so another implementation can slot in here without
/// disturbing the provider or the store.
/// </summary>
public interface ILocalSecretProtector
{
    /// <summary>Returns <c>nonce || ciphertext || tag</c>.</summary>
    byte[] Protect(byte[] plaintext);

    /// <exception cref="System.Security.Cryptography.CryptographicException">
    /// The blob was tampered with, was written under a different key, or is otherwise corrupt.
    /// That is the desired behaviour — a store that fails to authenticate must never be treated as
    /// readable.
    /// </exception>
    byte[] Unprotect(byte[] ciphertext);
}
