/*
 * Keeps a fixed catalogue of tool descriptions in three groups and serves it through the "help"
 * MCP tool. GetToolForIntent searches the primary and infrastructure entries, first for an exact
 * intent and then for the text inside descriptions and usage notes. GenerateToolGuidance renders a
 * markdown guide from the same arrays plus a hand-written selection table. help returns JSON: one
 * recommendation with alternatives when the intent matches, otherwise the whole guide with the
 * primary tools filtered by category if one is given. Entry order matters, because the lookups
 * take the first match and the alternatives take the first three.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools;

public static class ToolManifest
{
    /// <summary>
    /// These six entries come first in the guide. They are the only group that help filters by
    /// category and takes alternatives from, and GetToolForIntent searches them before the
    /// infrastructure tools.
    /// </summary>
    public static readonly ToolDefinition[] PrimaryTools = new[]
    {
        new ToolDefinition
        {
            Name = "landscape",
            Category = "discovery",
            Intent = "orientation",
            Description = "Get the big picture - overview, recent activity, available focuses",
            WhenToUse = "Start of task, need context, 'where am I?'",
            Example = "landscape() or landscape(focus='auth-refactor')"
        },
        new ToolDefinition
        {
            Name = "similar",
            Category = "discovery",
            Intent = "search",
            Description = "Find related items using semantic similarity across all sources",
            WhenToUse = "Looking for related patterns, solutions, or context",
            Example = "similar('authentication bug in JWT validation')"
        },
        new ToolDefinition
        {
            Name = "explore",
            Category = "discovery",
            Intent = "deep_dive",
            Description = "Deep dive into a specific focus - all items, history, context",
            WhenToUse = "Need full details of a focus/context",
            Example = "explore('auth-refactor', depth='full')"
        },
        new ToolDefinition
        {
            Name = "drill",
            Category = "retrieval",
            Intent = "get_exact",
            Description = "Get exact details of a specific item by ID",
            WhenToUse = "Have a specific ID, need full content",
            Example = "drill('exp-123') or drill('focus', 'item-key')"
        },
        new ToolDefinition
        {
            Name = "remember",
            Category = "storage",
            Intent = "store",
            Description = "Store knowledge for later - auto-routes to correct storage",
            WhenToUse = "Save a solution, note, or temporary data",
            Example = "remember('jwt-fix', 'Fixed by...', type='experience')"
        },
        new ToolDefinition
        {
            Name = "aggregate",
            Category = "storage",
            Intent = "commit",
            Description = "Summarize and commit a focus to long-term storage",
            WhenToUse = "Task complete, want to preserve learnings",
            Example = "aggregate('auth-refactor')"
        }
    };

    /// <summary>
    /// These are searched after the primary tools, so a primary tool wins when both would match. In
    /// the guide they show a name, description and example but no when-to-use line.
    /// </summary>
    public static readonly ToolDefinition[] InfrastructureTools = new[]
    {
        new ToolDefinition
        {
            Name = "graph",
            Category = "knowledge",
            Intent = "graph_ops",
            Description = "Knowledge graph operations: explore, stats, link, unlink",
            WhenToUse = "Traverse graph, create/remove links, view statistics",
            Example = "graph(op='explore', experienceId='exp-123') or graph(op='link', sourceId='exp-1', targetId='exp-2')"
        },
        new ToolDefinition
        {
            Name = "plugin",
            Category = "integration",
            Intent = "external",
            Description = "Execute external plugin operations (Jira, GitHub, etc.)",
            WhenToUse = "Need to interact with external systems",
            Example = "plugin(name='jira', operation='query', parameters='{...}')"
        },
        new ToolDefinition
        {
            Name = "session_init",
            Category = "lifecycle",
            Intent = "bootstrap",
            Description = "Initialize session with context",
            WhenToUse = "Start of new session",
            Example = "session_init(projectPath='/repo')"
        },
        new ToolDefinition
        {
            Name = "profile",
            Category = "settings",
            Intent = "user_prefs",
            Description = "Get/update user profile and preferences",
            WhenToUse = "Check or update user settings",
            Example = "profile(op='get') or profile(op='update', name='...')"
        },
        new ToolDefinition
        {
            Name = "diagnostics",
            Category = "admin",
            Intent = "health",
            Description = "Check system health and performance",
            WhenToUse = "Troubleshooting, health checks",
            Example = "diagnostics(op='health')"
        },
        new ToolDefinition
        {
            Name = "fleet",
            Category = "orchestration",
            Intent = "agent_management",
            Description = "Agent fleet management: register, list, status, heartbeat",
            WhenToUse = "Managing agents, checking availability, registering new agents",
            Example = "fleet(op='list') or fleet(op='register', userId='devuser', name='claude-code', kind='mcp')"
        }
    };

    /// <summary>
    /// These entries describe tools that work on the tool catalogue itself: help, discovery, and
    /// defining and running dynamic pipelines.
    /// </summary>
    public static readonly ToolDefinition[] MetaTools = new[]
    {
        new ToolDefinition
        {
            Name = "help",
            Category = "meta",
            Intent = "guidance",
            Description = "Get tool recommendations based on intent",
            WhenToUse = "Not sure which tool to use",
            Example = "help(intent='compare solutions')"
        },
        new ToolDefinition
        {
            Name = "tool_discover",
            Category = "meta",
            Intent = "find_tools",
            Description = "Discover available tools by intent",
            WhenToUse = "Looking for specific capabilities",
            Example = "tool_discover(intent='timeline')"
        },
        new ToolDefinition
        {
            Name = "tool_define",
            Category = "meta",
            Intent = "create_tool",
            Description = "Define a new semantic tool with pipeline",
            WhenToUse = "Create reusable tool pattern",
            Example = "tool_define(name='timeline', description='...', pipeline='...')"
        },
        new ToolDefinition
        {
            Name = "tool_run",
            Category = "meta",
            Intent = "run_dynamic",
            Description = "Execute a dynamically defined tool",
            WhenToUse = "Running custom tool pipelines",
            Example = "tool_run('timeline', query='auth changes')"
        }
    };

    /// <summary>
    /// Works in two passes. The first looks for an Intent equal to the argument, ignoring case. The
    /// second looks for the argument inside Description or WhenToUse. For example, "search" matches
    /// similar by Intent, while "health checks" matches no Intent and is found in the WhenToUse
    /// text of diagnostics. If neither pass matches, the result is null. An empty argument matches
    /// landscape in the second pass, because every string contains the empty string.
    /// </summary>
    public static ToolDefinition? GetToolForIntent(string intent)
    {
        // Concat builds a lazy sequence that each FirstOrDefault walks from the start, primary
        // tools first.
        var tools = PrimaryTools.Concat(InfrastructureTools);
        return tools.FirstOrDefault(t => t.Intent.Equals(intent, StringComparison.OrdinalIgnoreCase))
            ?? tools.FirstOrDefault(t =>
                t.Description.Contains(intent, StringComparison.OrdinalIgnoreCase) ||
                t.WhenToUse.Contains(intent, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the text again on each call. The counts in the headings are literal text, so they do
    /// not change when entries are added to or removed from the arrays.
    /// </summary>
    public static string GenerateToolGuidance()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("## Available Tools (Consolidated for Token Efficiency)");
        sb.AppendLine();
        sb.AppendLine("### Primary Tools (6) - Use These First");
        sb.AppendLine();

        foreach (var tool in PrimaryTools)
        {
            sb.AppendLine($"**{tool.Name}** - {tool.Description}");
            sb.AppendLine($"  When: {tool.WhenToUse}");
            sb.AppendLine($"  Example: `{tool.Example}`");
            sb.AppendLine();
        }

        sb.AppendLine("### Infrastructure Tools (5)");
        sb.AppendLine();

        foreach (var tool in InfrastructureTools)
        {
            sb.AppendLine($"**{tool.Name}** - {tool.Description}");
            sb.AppendLine($"  Example: `{tool.Example}`");
            sb.AppendLine();
        }

        // This table is written by hand and reads nothing from the arrays, so renaming or adding a
        // tool means changing it here as well.
        sb.AppendLine("### Tool Selection Guide");
        sb.AppendLine();
        sb.AppendLine("| Need | Tool |");
        sb.AppendLine("|------|------|");
        sb.AppendLine("| Overview/orientation | `landscape()` |");
        sb.AppendLine("| Find related content | `similar('query')` |");
        sb.AppendLine("| See all items in context | `explore('focus')` |");
        sb.AppendLine("| Get specific item | `drill('id')` |");
        sb.AppendLine("| Store something | `remember('key', 'content')` |");
        sb.AppendLine("| Finish and commit | `aggregate('focus')` |");
        sb.AppendLine("| Graph ops | `graph(op='stats|explore|link|unlink')` |");

        return sb.ToString();
    }
}

/// <summary>
/// Every property is init-only, so a catalogue entry is fixed once it is built. The empty-string
/// defaults mean a property left out of an initializer is not null when the lookups call Equals or
/// Contains on it.
/// </summary>
public class ToolDefinition
{
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string Intent { get; init; } = "";
    public string Description { get; init; } = "";
    public string WhenToUse { get; init; } = "";
    public string Example { get; init; } = "";
}

/// <summary>
/// These attributes make the class a container of MCP server tools, and [Authorize] applies the
/// host's ASP.NET Core authorization to its calls.
/// </summary>
[McpServerToolType]
[Authorize]
public class ToolGuidanceTool
{
    /// <summary>
    /// The tool reads only the static arrays, so it is read-only and the same arguments always give
    /// the same JSON. The Description text is what clients are shown for this tool.
    /// </summary>
    [McpServerTool(Title = "Help", ReadOnly = true, Idempotent = true), Description("""
        Get guidance on available tools and which to use for your intent.
        
        Examples:
        - help() - Full tool guide
        - help(intent='find similar experiences')
        - help(category='discovery')
        
        Returns: Tool recommendations based on intent
        """)]
    public static string help(
        [Description("Optional: What you're trying to do")]
        string? intent = null,
        
        [Description("Optional: Filter by category")]
        string? category = null)
    {
        // This branch returns only on a match. An intent that matches nothing falls through to the
        // full guide, with the category filter still applied. When an intent does match, the
        // category is ignored.
        if (!string.IsNullOrEmpty(intent))
        {
            var recommended = ToolManifest.GetToolForIntent(intent);
            if (recommended != null)
            {
                // The alternatives are the first three primary tools, in array order, whose name
                // differs from the recommended one. For example, recommending similar gives
                // landscape, explore and drill. If an infrastructure tool is recommended, nothing
                // is excluded, so the list is landscape, similar and explore.
                return JsonSerializer.Serialize(new
                {
                    found = true,
                    intent,
                    recommended = new
                    {
                        name = recommended.Name,
                        description = recommended.Description,
                        whenToUse = recommended.WhenToUse,
                        example = recommended.Example
                    },
                    alternatives = ToolManifest.PrimaryTools
                        .Where(t => t.Name != recommended.Name)
                        .Take(3)
                        .Select(t => new { name = t.Name, description = t.Description })
                }, SafeJson.CamelCase);
            }
        }

        // The category filter applies only to primary tools. An unknown category gives an empty
        // tools list, while the guide text and the infrastructure list still come back in full.
        var filteredTools = ToolManifest.PrimaryTools.AsEnumerable();
        if (!string.IsNullOrEmpty(category))
        {
            filteredTools = filteredTools.Where(t => t.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
        }

        // found is true even when filtering left no tools. The infrastructure list is always
        // returned whole, with only names and descriptions.
        return JsonSerializer.Serialize(new
        {
            found = true,
            guidance = ToolManifest.GenerateToolGuidance(),
            tools = filteredTools.Select(t => new
            {
                name = t.Name,
                category = t.Category,
                description = t.Description,
                example = t.Example
            }),
            infrastructureTools = ToolManifest.InfrastructureTools.Select(t => new
            {
                name = t.Name,
                description = t.Description
            })
        }, SafeJson.CamelCase);
    }
}
