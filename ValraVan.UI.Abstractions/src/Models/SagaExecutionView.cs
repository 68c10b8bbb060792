/*
 * Immutable view models for a saga instance and its steps, set only through object initializers;
 * every string and list property except Description defaults to an empty value.
 */
using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

public sealed class UiSagaInstance
{
    public string                    Id         { get; init; } = "";
    public string                    Name       { get; init; } = "";
    public string?                   Description { get; init; }
    public UiSagaStatus              Status     { get; init; }
    public DateTime                  CreatedAt  { get; init; }
    /// <summary>
    /// Defaults to a shared empty array, so an instance created without steps enumerates as empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<UiSagaStep> Steps      { get; init; } = Array.Empty<UiSagaStep>();
}

public sealed class UiSagaStep
{
    public string               Label        { get; init; } = "";
    public UiSagaStepStatus     Status       { get; init; }
    public bool                 IsSystemStep { get; init; }
}
