namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Data bag the components of one plugin page share (selected row, dialog to open, loaded
/// data). Setting a value raises <see cref="OnChanged"/>.
/// </summary>
public sealed class UiPluginDataContext
{
    private readonly Dictionary<string, object?> _data = new();

    /// <summary>Stores or overwrites a value and raises <see cref="OnChanged"/>.</summary>
    public void Set(string key, object? value)
    {
        _data[key] = value;
        OnChanged?.Invoke();
    }

    /// <summary>The value under <paramref name="key"/>, or default when absent or of another type.</summary>
    public T? Get<T>(string key) => _data.TryGetValue(key, out var v) && v is T typed ? typed : default;

    /// <summary>True when an entry exists for <paramref name="key"/>.</summary>
    public bool Has(string key) => _data.ContainsKey(key);

    /// <summary>Raised whenever a value is set.</summary>
    public event Action? OnChanged;

    /// <summary>Raised when components should reload their data.</summary>
    public event Action? OnRefreshRequested;

    /// <summary>Triggers <see cref="OnRefreshRequested"/>.</summary>
    public void RequestRefresh() => OnRefreshRequested?.Invoke();
}
