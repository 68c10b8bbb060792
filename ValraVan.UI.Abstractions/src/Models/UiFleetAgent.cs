/*
 * Immutable record holding one fleet agent's identity, status, load, heartbeat, skills and quota
 * for display; being a record, two instances compare equal by value.
 */
using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// BorrowableOverride and LastActiveAt are nullable and may be null, while Borrowable and
/// LastHeartbeat always carry a value.
/// </summary>
public sealed record UiFleetAgent(
    string AgentId,
    string Name,
    string FriendlyName,
    string Kind,
    string Role,
    string Status,
    string WorkstationName,
    string BridgeName,
    decimal TierWeight,
    bool Borrowable,
    bool? BorrowableOverride,
    int CurrentTaskCount,
    int MaxConcurrency,
    DateTime LastHeartbeat,
    DateTime? LastActiveAt,
    IReadOnlyList<string> Skills,
    UiFleetAgentQuota Quota);
