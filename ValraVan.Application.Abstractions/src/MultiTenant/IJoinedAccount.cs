/*
 * Exposes an account's name, email and account id, and any of them may be null.
 */
namespace ValraVan.Application.Abstractions.MultiTenant;

public interface IJoinedAccount
{
    string? Name { get; }
    string? Email { get; }
    string? AccountId { get; }
}
