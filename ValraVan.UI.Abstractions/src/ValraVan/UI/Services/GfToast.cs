using System;

namespace ValraVan.UI.Services;

/// <summary>
/// E2.T111 — small record describing a transient toast notification.
/// </summary>
public sealed record GfToast(Guid Id, string Message, string Kind, DateTime At);
