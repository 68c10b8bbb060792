/*
 * Immutable retire outcome holding a success flag, the version and optional error text.
 */
using System;

namespace ValraVan.UI.Abstractions.Services;

public sealed record UiWorkflowRetireResult(bool Retired, int Version, string? Error);
