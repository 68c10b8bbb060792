/*
 * Init-only carriers for a PSO update: problem, solution, outcome and summary text, a category,
 * entities grouped by kind, suggested tags, a confidence score and a model name, all set once
 * through object initializers.
 */
using System.Collections.Generic;

namespace ValraVan.Application.Abstractions;

public class PsoUpdateData
{
    public string Problem { get; init; }
    public string Solution { get; init; }
    public string Outcome { get; init; }
    public string Summary { get; init; }
    public string Category { get; init; }
    /// <summary>
    /// Nothing here assigns defaults, so an Entities object or list left out of the initializer
    /// stays null for whoever reads it.
    /// </summary>
    public PsoEntitiesData Entities { get; init; }
    public List<string> SuggestedTags { get; init; }
    public double Confidence { get; init; }
    public string Model { get; init; }
}

public class PsoEntitiesData
{
    public List<string> Tools { get; init; }
    public List<string> Services { get; init; }
    public List<string> Errors { get; init; }
    public List<string> Files { get; init; }
    public List<string> Concepts { get; init; }
}
