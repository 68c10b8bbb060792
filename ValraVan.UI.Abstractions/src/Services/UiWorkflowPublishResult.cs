/*
 * Immutable publish outcome holding a success flag, the version, lint findings and optional error
 * text.
 */
using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Services;

public sealed record UiWorkflowPublishResult(
    bool Published,
    int Version,
    IReadOnlyList<string> LintFindings,
    string? Error);
