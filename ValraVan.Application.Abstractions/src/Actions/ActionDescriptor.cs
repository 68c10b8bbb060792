using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ValraVan.Application.Abstractions.Actions;

/// <summary>
/// A serializable description of one action: its identity, binding, intent, effect flags,
/// cost class, notified channels and optional argument schema.
/// </summary>
public sealed record ActionDescriptor
{
    public required string Id { get; init; }
    public required ActionBinding Binding { get; init; }
    public required ActionIntent Intent { get; init; }

    public bool Destructive { get; init; }
    public bool Idempotent { get; init; }
    public ActionCostClass CostClass { get; init; } = ActionCostClass.Trivial;

    /// <summary>The channels notified about this action. Empty by default.</summary>
    public IReadOnlyList<string> Notifies
    {
        get;
        init { field = value; }
    } = [];

    /// <summary>A JSON-Schema document describing the arguments this action accepts, or <see langword="null"/> when the action takes no arguments.</summary>
    public string? InputSchema { get; init; }

    public string? Title { get; init; }
    public string? Description { get; init; }

    /// <summary>
    /// Recomputed on every read. HashSchema never returns null, so this is always a 16-character
    /// string, even when InputSchema is null.
    /// </summary>
    public string? SchemaHash => HashSchema(InputSchema);

    /// <summary>
    /// Lets callers use this constructor without an object initializer, since it assigns every
    /// required member.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public ActionDescriptor(
        string Id,
        ActionBinding Binding,
        ActionIntent Intent,
        bool Destructive = false,
        bool Idempotent = false,
        ActionCostClass CostClass = ActionCostClass.Trivial,
        IReadOnlyList<string>? Notifies = null,
        string? InputSchema = null,
        string? Title = null,
        string? Description = null)
    {
        this.Id = Id;
        this.Binding = Binding;
        this.Intent = Intent;
        this.Destructive = Destructive;
        this.Idempotent = Idempotent;
        this.CostClass = CostClass;
        // A null argument becomes an empty list, so descriptors built here never expose a null
        // Notifies.
        this.Notifies = Notifies ?? [];
        this.InputSchema = InputSchema;
        this.Title = Title;
        this.Description = Description;
    }

    /// <summary>Short, stable (first 16 hex chars of) a SHA-256 of the given schema JSON. Null input hashes the empty string, so every no-schema action still gets a hash.</summary>
    public static string HashSchema(string? schema)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(schema ?? string.Empty);
        // SHA-256 yields 32 bytes, or 64 hex characters; lowercasing and keeping the first 16
        // characters gives the first 8 bytes of the digest.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()[..16];
    }
}

/// <summary>
/// An action's <see cref="Descriptor"/> paired with the rank of the provider it came from.
/// </summary>
public sealed record ActionWithProvenance(ActionDescriptor Descriptor, ActionProviderRank Rank);
