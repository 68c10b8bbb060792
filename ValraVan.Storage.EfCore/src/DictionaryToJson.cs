using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Converter and comparer for string dictionaries stored as one JSON column
/// (see <see cref="JsonColumn"/>).
/// </summary>
internal static class DictionaryToJson
{
    internal static readonly ValueConverter<Dictionary<string, string>, string> Converter =
        JsonColumn.Converter<Dictionary<string, string>>();

    internal static readonly ValueComparer<Dictionary<string, string>> Comparer =
        JsonColumn.Comparer<Dictionary<string, string>>();
}
