namespace ValraVan.Configuration.Abstractions;

/// <summary>
/// Resolves a <see cref="SecureValue{T}"/> to its plain value through the registered
/// <see cref="ISecretProvider"/>.
/// </summary>
public interface ISecureValueResolver
{
    Task<T> ResolveAsync<T>(SecureValue<T> secureValue) where T : class;
}
