/*
 * Immutable result pairing an experience id and a success flag with an error that defaults to
 * null.
 */
using System.Text.Json;

namespace ValraVan.Application.Abstractions.Experience;

public sealed record ExperienceUpsertResult(
    string ExperienceId,
    bool Success,
    string? Error = null);
