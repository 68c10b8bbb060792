using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>A focus item in UI format.</summary>
public sealed record UiFocusItemInfo(string Key, string Type, string Tags, string Preview);

/// <summary>A memory record for Explore display.</summary>
public sealed record UiFocusMemoryInfo(string Id, string Preview, string Category, string ProducedBy, DateTime CreatedAt);

/// <summary>A stash entry evicted from focus.</summary>
public sealed record UiFocusStashInfo(string Key, string Type, string Tags, DateTime EvictedAt);

/// <summary>Data returned when exploring the current focus state.</summary>
public sealed record UiFocusExploreData(
    string FocusText,
    IReadOnlyList<UiFocusItemInfo> Items,
    IReadOnlyList<UiFocusMemoryInfo> Memories,
    int MemoryCount,
    IReadOnlyList<UiFocusStashInfo> Stash);
