/*
 * Immutable summary row for one workflow, with its definition, status, token counts, timestamps
 * and optional failure reason.
 */
using System;

namespace ValraVan.UI.Abstractions.Services;

public sealed record UiWorkflowRow(
    string WorkflowId,
    string DefinitionKey,
    int DefinitionVersion,
    string Status,
    int TokenCount,
    int SuspendedCount,
    DateTime StartedAt,
    DateTime LastEventAt,
    string? FailureReason);
