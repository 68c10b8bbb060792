/*
 * Hashes a code together with its challenge id into a string.
 */
namespace ValraVan.Application.Abstractions;

public interface IOtpCodeHasher
{
    string Hash(string challengeId, string code);
}
