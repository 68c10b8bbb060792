/*
 * Immutable record describing one workflow definition version, with its nodes, transitions, raw
 * JSON, starting node and platform flags.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ValraVan.UI.Abstractions.Services;

public sealed record UiWorkflowDefinitionDetail(
    string Key,
    int Version,
    IReadOnlyList<UiWorkflowNodeRow> Nodes,
    IReadOnlyList<UiWorkflowTransitionRow> Transitions,
    string Json,
    string InitialNodeId,
    bool IsPlatform = false,
    bool ShadowedByTenantVersion = false);
