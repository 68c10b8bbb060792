namespace ValraVan.UI.Services;

/// <summary>
/// Per-circuit list of transient toasts. <see cref="Add"/> shows one and dismisses it after the
/// given delay; <see cref="OnChange"/> tells the host to re-render.
/// </summary>
public sealed class GfToastService
{
    private readonly object _gate = new();
    private readonly List<GfToast> _toasts = [];

    /// <summary>Raised after a toast is added or dismissed (possibly on another thread).</summary>
    public event Action? OnChange;

    /// <summary>Current toasts, oldest first.</summary>
    public IReadOnlyList<GfToast> Toasts
    {
        get { lock (_gate) return _toasts.ToArray(); }
    }

    /// <summary>Shows a toast of <paramref name="kind"/> ("success", "info", "warn", "danger");
    /// it is dismissed after <paramref name="autoDismissMs"/> milliseconds when that is positive.</summary>
    public Guid Add(string message, string kind = "info", int autoDismissMs = 4500)
    {
        var toast = new GfToast(Guid.NewGuid(), message, kind, DateTime.UtcNow);
        lock (_gate) _toasts.Add(toast);
        OnChange?.Invoke();
        if (autoDismissMs > 0)
            _ = Task.Delay(autoDismissMs).ContinueWith(_ => Dismiss(toast.Id), TaskScheduler.Default);
        return toast.Id;
    }

    /// <summary>Removes the toast with <paramref name="id"/>; unknown ids are ignored.</summary>
    public void Dismiss(Guid id)
    {
        bool removed;
        lock (_gate) removed = _toasts.RemoveAll(t => t.Id == id) > 0;
        if (removed) OnChange?.Invoke();
    }
}
