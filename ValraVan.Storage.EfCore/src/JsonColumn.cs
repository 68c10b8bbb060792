using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Value converter and comparer for JSON-serialized columns.
/// Without an explicit <see cref="ValueComparer{T}"/>, EF Core compares the
/// converted objects by reference for change tracking, so changes made inside
/// a stored object would go unnoticed.
/// </summary>
internal static class JsonColumn
{
    /// <summary>
    /// Null options means System.Text.Json defaults apply. Any change to the options must be made
    /// here and in Comparer together, otherwise stored text and equality checks will disagree.
    /// </summary>
    internal static ValueConverter<T, string> Converter<T>() where T : class =>
        new(v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
            s => JsonSerializer.Deserialize<T>(s, (JsonSerializerOptions?)null)!);

    // Identical JSON means identical value. Reference equality is checked
    // first so the same instance costs no serialisation at all.
    internal static ValueComparer<T> Comparer<T>() where T : class =>
        new(
            (a, b) => ReferenceEquals(a, b)
                      || (a != null && b != null
                          && JsonSerializer.Serialize(a, (JsonSerializerOptions?)null)
                              == JsonSerializer.Serialize(b, (JsonSerializerOptions?)null)),
            v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null).GetHashCode(),
            v => JsonSerializer.Deserialize<T>(
                JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                (JsonSerializerOptions?)null)!);
}
