using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.UI.Abstractions.Localization;

/// <summary>
/// Culture-aware number + string formatting for grid cells and list rows.
/// Values are converted AT THE RENDER EDGE with the caller's culture — the
/// stored value stays the canonical typed value; formatting never leaks into
/// data identity.
/// </summary>
public static class GfFmt
{
    /// <summary>Number with up to <paramref name="maxDecimals"/> fraction
    /// digits, the culture's grouping/decimal separators, and no trailing
    /// zero padding (a scientific result keeps its shape).</summary>
    public static string Number(decimal? value, System.Globalization.CultureInfo culture, int maxDecimals = 4)
    {
        // A null value renders as an empty cell rather than "0".
        if (value is null) return "";
        // "#" digits drop trailing zeros: with maxDecimals 4, 1234.5 renders as "1,234.5" in en-US
        // and "1.234,5" in sr-Latn-RS, and a zero or negative maxDecimals rounds to a whole
        // number.
        var format = maxDecimals <= 0 ? "#,0" : "#,0." + new string('#', maxDecimals);
        return value.Value.ToString(format, culture);
    }

    /// <summary>Fixed-decimal amount for settled money figures.</summary>
    public static string Amount(decimal? value, System.Globalization.CultureInfo culture, int decimals = 2)
    {
        if (value is null) return "";
        // "N2" always pads to the given decimals, so 5 renders as "5.00" in en-US.
        return value.Value.ToString("N" + decimals, culture);
    }

    /// <summary>Calendar date in the culture's short date pattern.</summary>
    public static string Date(DateTime? value, System.Globalization.CultureInfo culture)
        => value?.ToString("d", culture) ?? "";

    /// <summary>Date and time to the minute — the list-page Updated /
    /// Created / Last-activity shape.</summary>
    public static string DateTimeMinutes(DateTime? value, System.Globalization.CultureInfo culture)
        => value?.ToString("g", culture) ?? "";

    /// <summary>
    /// DateOnly overload, so date-only values keep the same short pattern without conversion to
    /// DateTime.
    /// </summary>
    public static string Date(DateOnly? value, System.Globalization.CultureInfo culture)
        => value?.ToString("d", culture) ?? "";
}

/// <summary>
/// A small chrome-string resolver backed by the <see cref="ChromeCatalog"/>.
/// The shell resolves the language once through
/// <see cref="EnsureResolvedAsync"/> and then reads strings through the
/// indexer; the shared <see cref="ChromeCatalog"/> keeps every consumer on
/// the same map.
/// </summary>
public sealed class GfLocalizer
{
    private readonly ILanguageContext _languageContext;
    /// <summary>
    /// Starts at "en" so chrome renders before, or without, a successful resolve.
    /// </summary>
    private string _lang = "en";

    public GfLocalizer(ILanguageContext languageContext)
    {
        _languageContext = languageContext;
    }

    /// <summary>The resolved language code ("en" until ensured).</summary>
    public string Lang => _lang;

    /// <summary>
    /// May be called more than once; each successful call replaces the language, and a failed call,
    /// including a cancellation, leaves the previous one in place.
    /// </summary>
    public async Task EnsureResolvedAsync(CancellationToken ct = default)
    {
        try
        {
            var sel = await _languageContext.GetAsync(ct).ConfigureAwait(false);
            _lang = sel.Lang;
        }
        catch
        {
            // Keep the current language — a resolver failure must not break chrome rendering.
        }
    }

    /// <summary>Resolved string for a catalog key (falls back to the key).</summary>
    public string this[string key] => ChromeCatalog.Get(_lang, key);

    /// <summary>Localized sentence for a UiEnvelope (code, message): the code
    /// is the stable contract and maps through the catalog; the
    /// provider's message is appended when both exist and differ.</summary>
    public string Error(string? code, string? message)
    {
        var mapped = string.IsNullOrWhiteSpace(code) ? null : "error." + code;
        var label = mapped != null ? ChromeCatalog.Get(_lang, mapped) : null;
        // Get returns the key itself when no catalog has it, so an equal result means the code is
        // unmapped.
        var localized = label != null && label != mapped ? label : null;
        // An unmapped code shows the provider message, or the raw code when there is no message.
        if (localized is null) return string.IsNullOrWhiteSpace(message) ? code ?? "" : message;
        // The message is appended only when it adds something; a message that just repeats the
        // code is dropped.
        return string.IsNullOrWhiteSpace(message) || string.Equals(message, code, StringComparison.Ordinal)
            ? localized : localized + " — " + message;
    }
}
