using System.Text.Json;

namespace ValraVan.Configuration.Abstractions;

/// <summary>
/// A sensitive setting. Holds either a reference (<c>vault:path/to/secret</c>) that an
/// <see cref="ISecretProvider"/> resolves, or an inline value (the text itself for strings,
/// JSON for other types). The plain value is only handed to a reveal callback.
/// </summary>
public sealed class SecureValue<T> where T : class
{
    /// <summary>Prefix that marks the text as a secret path rather than a value.</summary>
    public const string ReferencePrefix = "vault:";

    public SecureValue(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        Text = text;
    }

    /// <summary>The text as configured: a reference or an inline value.</summary>
    public string Text { get; }

    public bool IsReference => Text.StartsWith(ReferencePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The secret path of a reference; null for an inline value.</summary>
    public string? Path => IsReference ? Text[ReferencePrefix.Length..] : null;

    /// <summary>
    /// Passes an inline value to <paramref name="reveal"/> without any provider. A reference
    /// cannot be revealed this way.
    /// </summary>
    public TResult Reveal<TResult>(Func<T, TResult> reveal)
    {
        if (IsReference)
            throw new InvalidOperationException($"'{Text}' is a secret reference; reveal it through a secret provider.");
        return reveal(Inline());
    }

    /// <summary>
    /// Passes the plain value to <paramref name="reveal"/>, reading a reference from
    /// <paramref name="secretProvider"/>. A reference to a missing secret throws.
    /// </summary>
    public async Task RevealAsync(Func<T, Task> reveal, ISecretProvider secretProvider, CancellationToken cancellationToken = default)
    {
        if (!IsReference)
        {
            await reveal(Inline()).ConfigureAwait(false);
            return;
        }

        var value = await secretProvider.GetSecretAsync<T>(Path!, cancellationToken).ConfigureAwait(false)
            ?? throw new ConfigurationException($"Secret '{Path}' was not found.");
        await reveal(value).ConfigureAwait(false);
    }

    private T Inline() => typeof(T) == typeof(string)
        ? (T)(object)Text
        : JsonSerializer.Deserialize<T>(Text) ?? throw new ConfigurationException("Inline secure value is null.");

    /// <summary>Reads and writes the value as its configured text, so a reference stays a reference.</summary>
    public sealed class JsonConverter : System.Text.Json.Serialization.JsonConverter<SecureValue<T>>
    {
        public override SecureValue<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.String
                ? new SecureValue<T>(reader.GetString()!)
                : throw new JsonException("A secure value must be a string.");

        public override void Write(Utf8JsonWriter writer, SecureValue<T> value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.Text);
    }
}
