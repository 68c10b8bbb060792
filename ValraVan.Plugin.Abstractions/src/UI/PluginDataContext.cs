using System;
using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions.UI;

/// <summary>
/// Shared data bag that UI components can use to share state with each other.
/// A plugin creates one instance and passes it down the component tree so that
/// e.g. a toolbar component can react when the table component updates the data.
/// </summary>
public sealed class PluginDataContext
{
    /// <summary>
    /// Default comparer: keys are ordinal and case-sensitive, and a null key throws.
    /// </summary>
    private readonly Dictionary<string, object?> _data = new();

    /// <summary>Store or overwrite a value by key.</summary>
    public void Set(string key, object? value)
    {
        _data[key] = value;
        // Raised even when the value is unchanged; handlers run synchronously, so one that throws
        // escapes Set after the value is already stored.
        OnChanged?.Invoke();
    }

    /// <summary>Retrieve a value by key, or <c>default(T)</c> when absent.</summary>
    public T? Get<T>(string key)
    {
        // A stored null or a value of another type returns default just like a missing key; Has
        // tells them apart.
        if (_data.TryGetValue(key, out var v) && v is T typed)
            return typed;
        return default;
    }

    /// <summary>Returns <c>true</c> when an entry exists for <paramref name="key"/>.</summary>
    public bool Has(string key) => _data.ContainsKey(key);

    /// <summary>Removes all entries and raises <see cref="OnChanged"/>.</summary>
    public void Clear()
    {
        _data.Clear();
        OnChanged?.Invoke();
    }

    /// <summary>Raised whenever a value in the context is set or updated.</summary>
    public event Action? OnChanged;

    /// <summary>
    /// Notify all subscribers that the context changed externally (e.g. read-only
    /// flag flipped from the host).
    /// </summary>
    public void NotifyChanged() => OnChanged?.Invoke();

    /// <summary>
    /// Raised by the host when the component's overall status line may have changed
    /// (e.g. new record count after a search) and it should re-render.
    /// Blazor components that hold a row-count field should subscribe this and call
    /// <c>StateHasChanged()</c> so the label stays current.
    /// </summary>
    public event Action? OnRefreshRequested;

    /// <summary>Triggers <see cref="OnRefreshRequested"/>.</summary>
    public void RequestRefresh() => OnRefreshRequested?.Invoke();
}
