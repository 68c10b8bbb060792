/*
 * Exposes two MCP tools: session_init, which gathers a session snapshot as camel-case JSON, and
 * profile, which reads or edits the caller's stored preferences. session_init runs in a fixed
 * order: an ETHOS excerpt, the caller's profile, a static agent profile, an optional scan of the
 * project folder, a similarity search for experiences, category names and plugin summaries with
 * health. The first steps are built last, because they read the profile and experiences already
 * filled in. Both tools resolve the caller through the current HTTP principal and key preferences
 * by that user id. The workspace root is located once per process, by walking up from the
 * application base directory.
 */
using ValraVan.Plugin.Abstractions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using ValraVan.SharedKernel;
using ValraVan.Application.Interfaces;
using ValraVan.Application.DTOs;
using ValraVan.Identity.Abstractions;
using ValraVan.Domain.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Server;
using ValraVan.Plugin.Host;
using ValraVan.MCP.Tools.Services;
using System.IO;
using ValraVan.Application.Abstractions.Plugins;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// Marks the class for MCP tool discovery and puts it behind ASP.NET authorization. ResolveUserId
/// still falls back to "anonymous" when no authenticated principal is present.
/// </summary>
[McpServerToolType]
[Authorize]
public class SessionContextTools
{
    /// <summary>
    /// Computed once, when the type is first initialized, and never refreshed. An ETHOS.md created
    /// later is not found until the process restarts.
    /// </summary>
    private static readonly string WorkspaceRoot = GetWorkspaceRoot();

    /// <summary>
    /// Sent only in the error response of session_init. There the context may be half built, so
    /// GenerateFirstSteps cannot be relied on.
    /// </summary>
    private static readonly string[] FallbackFirstSteps =
    [
        "1. Explore knowledge: landscape()",
        "2. Search experiences: similar(query='your task')",
        "3. Store findings: remember(key='task', content='...', focus='my-focus')",
        "4. Check diagnostics: diagnostics(op='health')"
    ];

    private readonly IExperienceQueries _experienceService;
    private readonly IExperienceCategoryService _categoryService;
    private readonly IUserPreferencesService _preferencesService;
    private readonly IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IPluginRegistry _pluginRegistry;
    /// <summary>
    /// Optional dependency. When it is null, TryGetPluginHealthByNameAsync returns null, and every
    /// plugin summary is derived with no health entry.
    /// </summary>
    private readonly IPluginHealthService? _pluginHealthService;
    private readonly ILogger<SessionContextTools> _logger;

    /// <summary>
    /// The pluginHealthService parameter defaults to null, so the container can build this class
    /// when no health service is registered.
    /// </summary>
    public SessionContextTools(
        IExperienceQueries experienceService,
        IExperienceCategoryService categoryService,
        IUserPreferencesService preferencesService,
        IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        IPluginRegistry pluginRegistry,
        ILogger<SessionContextTools> logger,
        IPluginHealthService? pluginHealthService = null)
    {
        _experienceService = experienceService;
        _categoryService = categoryService;
        _preferencesService = preferencesService;
        _identityProvider = identityProvider;
        _httpContextAccessor = httpContextAccessor;
        _pluginRegistry = pluginRegistry;
        _pluginHealthService = pluginHealthService;
        _logger = logger;
    }

    [McpServerTool(
        Title = "Initialize Session Context",
        ReadOnly = true,
        Idempotent = true,
        Destructive = false,
        OpenWorld = false)]
    [Description("""
        Initialize session with bootstrapped context for continuity.
        CALL THIS FIRST at the start of each session.

        Returns: ETHOS summary, user profile, agent profile, project context, recent experiences, available categories, loaded plugins (name + ops + health), and suggested first steps.

        The loadedPlugins field is the at-a-glance navigation aid — agent picks a plugin by name + role from this list, then invokes the specific MCP tool (e.g. jira_issue_create) which carries its own full param schema. No second discovery call needed.

        ## Discovery Tools (choose correctly!)
        - landscape() → List FOCUSES, see what exists (orientation)
        - similar(query) → SEARCH content across experiences (find solutions)
        - explore(focus) → Get ALL items in a KNOWN focus
        - drill(id) → Get ONE item by EXACT ID
        - graph(op='traverse') → Follow LINKS between experiences

        Flow: landscape() → explore(focus) → similar(query) → drill(id)

        ## Agent Operating Model

        ### Working Memory
        Use remember and explore for working memory during a session:

        1. Start of task - Store context:
           remember(key='task-xyz', content='Implementing feature X', focus='my-focus')

        2. During work - Add findings to focus:
           remember(key='finding-1', content='discovered pattern', focus='my-focus')

        3. Explore context - Get items by semantic relevance:
           explore(focus='my-focus')

        4. End of focus - Commit or aggregate:
           focus_commit(op='commit', focusKey='my-focus')
           aggregate(focus='my-focus')

        ### Knowledge Base
        - similar(query='...') - Find past solutions
        - remember(key='...', content='derived content', focus='...') - Build on existing
        - drill(id='...') - Get specific item by ID

        ### Tool Summary (core tools)
        - session_init: Bootstrap (call once at start)
        - profile: User settings (get, update)
        - landscape: Orientation, list focuses
        - similar: Semantic search across experiences
        - explore: Deep dive into a focus
        - remember: Store findings into a focus
        - drill: Get specific item by ID
        - focus_commit: Commit a focus to continuum
        - aggregate: Summarize and commit a focus
        - diagnostics: System health
        - plugin: External integrations
        """)]
    public async Task<string> session_init(
        [Description("Current project or working directory path")] string? projectPath = null,
        [Description("Specific context query for experience search")] string? contextQuery = null)
    {
        // Any exception not handled inside a step is turned into an error JSON with
        // FallbackFirstSteps, not thrown to the MCP client. The ETHOS, project and plugin steps
        // catch their own failures and degrade instead.
        try
        {
            _logger.LogInformation(
                "Initializing session context: ProjectPath='{ProjectPath}', Query='{Query}'",
                projectPath, contextQuery);

            // Filled step by step below. GenerateFirstSteps must stay last, because it inspects
            // UserProfile and RecentExperiences.
            var context = new SessionContext
            {
                InitializedAt = DateTime.UtcNow,
                ProjectPath = projectPath
            };

            // Load ETHOS standards
            context.EthosSummary = await LoadEthosSummaryAsync().ConfigureAwait(false);

            // Load user profile via UserPreferencesService
            var userId = ResolveUserId();
            // Uses the same user id resolution as the profile tool, so session_init shows whatever
            // profile(op='update') saved.
            context.UserProfile = await LoadUserProfileFromPreferencesAsync(userId).ConfigureAwait(false);

            // Load agent profile
            context.AgentProfile = LoadAgentProfile();

            // Load project context if path provided
            if (!string.IsNullOrEmpty(projectPath))
            {
                // Returns null on any failure, so ProjectContext is simply absent from the output
                // and the rest of the session still loads.
                context.ProjectContext = await LoadProjectContextAsync(projectPath).ConfigureAwait(false);
            }

            // Search for relevant recent experiences
            var searchQuery = contextQuery ?? projectPath ?? "recent platform development";
            // The ?? chain only skips null, not empty strings. With contextQuery null and
            // projectPath "/src/app", the query is "/src/app". With both null it is the default
            // phrase. An empty contextQuery is searched as-is. At most 5 hits with a score of 0.5
            // or above are returned.
            var experiences = await _experienceService.SearchSimilarAsync(
                searchQuery, limit: 5, scoreThreshold: 0.5).ConfigureAwait(false);

            // A failed search result is treated as zero experiences rather than an error, so the
            // first steps then suggest similar() instead.
            var experienceList = experiences.IsSuccess ? experiences.Value : new List<ExperienceSearchResult>();
            // Problem text is shortened by TruncateText. A 250-character problem becomes its first
            // 200 characters plus "...", which is 203 characters.
            context.RecentExperiences = experienceList.Select(e => new ExperienceSummary
            {
                Id = e.Id,
                Title = e.Title,
                Category = e.Category,
                Problem = TruncateText(e.Problem, 200),
                SimilarityScore = e.SimilarityScore
            }).ToList();

            // Load available categories
            var categories = await _categoryService.GetAllCategoriesAsync().ConfigureAwait(false);
            // Only the category names are sent, not the category objects.
            context.AvailableCategories = categories.Select(c => c.Name).ToList();

            // Loaded plugin manifest (name + op list + health). The agent picks a plugin by name from
            // this list and then calls the specific MCP tool (e.g. `jira_issue_create`)
            // which carries its own full param schema — no second discovery round needed.
            context.LoadedPlugins = await LoadPluginSummariesAsync().ConfigureAwait(false);

            // Suggest first steps based on context
            context.SuggestedFirstSteps = GenerateFirstSteps(context);

            _logger.LogInformation(
                "Session initialized with {ExperienceCount} experiences, {CategoryCount} categories",
                context.RecentExperiences.Count,
                context.AvailableCategories.Count);

            return JsonSerializer.Serialize(context, SafeJson.CamelCase);
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the client only receives the text produced
            // by ExceptionSanitizer.
            _logger.LogError(ex, "Error initializing session context");
            return JsonSerializer.Serialize(new
            {
                error = ExceptionSanitizer.Sanitize(ex),
                suggestedFirstSteps = FallbackFirstSteps
            }, SafeJson.CamelCase);
        }
    }

    [McpServerTool(
        Title = "User Profile",
        ReadOnly = false,
        Idempotent = true,
        Destructive = false,
        OpenWorld = false)]
    [Description("""
        Unified user profile operations. Stored in Redis per-user.

        Operations: get, update

        Examples:
        - profile(op='get')
        - profile(op='update', name='Jordan', skills='C#,TypeScript')
        """)]
    public async Task<string> profile(
        [Description("Operation: get, update")] string op,
        [Description("User's display name (for update)")] string? name = null,
        [Description("Comma-separated list of skills (for update)")] string? skills = null,
        [Description("Preferred communication style (for update)")] string? communicationStyle = null,
        [Description("Comma-separated list of values (for update)")] string? values = null)
    {
        try
        {
            // op is matched case-insensitively with invariant casing, so "GET" works. A null op
            // throws at ToLowerInvariant and ends in the catch as a success=false response.
            return op.ToLowerInvariant() switch
            {
                "get" => await ProfileGet().ConfigureAwait(false),
                "update" => await ProfileUpdate(name, skills, communicationStyle, values).ConfigureAwait(false),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown operation: {op}. Valid: get, update" }, SafeJson.CamelCase)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Profile operation failed: {Op}", op);
            return JsonSerializer.Serialize(new { success = false, error = ExceptionSanitizer.Sanitize(ex) }, SafeJson.CamelCase);
        }
    }

    /// <summary>
    /// Read-only path. It returns the same view shape as an update, via MapToProfileView.
    /// </summary>
    private async Task<string> ProfileGet()
    {
        var userId = ResolveUserId();
        var prefs = await _preferencesService.GetAsync(userId).ConfigureAwait(false);
        var profile = MapToProfileView(prefs);
        return JsonSerializer.Serialize(new { success = true, op = "get", profile }, SafeJson.CamelCase);
    }

    /// <summary>
    /// Read-modify-write of the whole preferences record. Only non-empty arguments overwrite
    /// fields, so a field cannot be cleared by passing an empty string.
    /// </summary>
    private async Task<string> ProfileUpdate(
        string? name, string? skills, string? communicationStyle, string? values)
    {
        var userId = ResolveUserId();
        var prefs = await _preferencesService.GetAsync(userId).ConfigureAwait(false);

        if (!string.IsNullOrEmpty(name))
            prefs.DisplayName = name;
        if (!string.IsNullOrEmpty(skills))
            prefs.Skills = skills.Split(',').Select(s => s.Trim()).ToList();
        if (!string.IsNullOrEmpty(communicationStyle))
            prefs.CommunicationStyle = communicationStyle;
        if (!string.IsNullOrEmpty(values))
            prefs.Values = values.Split(',').Select(s => s.Trim()).ToList();

        // Set even when no argument was supplied, so a bare update still rewrites the record with
        // a new timestamp.
        prefs.UpdatedAt = DateTime.UtcNow;
        await _preferencesService.SaveAsync(userId, prefs).ConfigureAwait(false);

        _logger.LogInformation("User profile updated: {Name}", prefs.DisplayName);

        var profile = MapToProfileView(prefs);
        return JsonSerializer.Serialize(new { success = true, op = "update", profile }, SafeJson.CamelCase);
    }

    /// <summary>
    /// Reads workspace/ETHOS.md under WorkspaceRoot. It keeps text from the first "# " heading up
    /// to the next "# " heading, capped at 30 lines. Lines before the first heading are dropped.
    /// "## " subheadings do not match "# ", so they stay inside the excerpt. Example: a file with
    /// "# Ethos" followed by 40 lines and no second heading yields the heading plus 29 lines.
    /// </summary>
    private static async Task<string> LoadEthosSummaryAsync()
    {
        try
        {
            var ethosPath = Path.Combine(WorkspaceRoot, "workspace", "ETHOS.md");

            if (File.Exists(ethosPath))
            {
                var content = await File.ReadAllTextAsync(ethosPath).ConfigureAwait(false);
                var lines = content.Split('\n');
                var summary = new System.Text.StringBuilder();
                var foundFirstHeader = false;
                var linesAdded = 0;

                foreach (var line in lines)
                {
                    if (line.StartsWith("# ", StringComparison.Ordinal))
                    {
                        if (foundFirstHeader)
                            break;
                        foundFirstHeader = true;
                    }

                    if (foundFirstHeader && linesAdded < 30)
                    {
                        summary.AppendLine(line);
                        linesAdded++;
                    }
                }

                return summary.ToString().Trim();
            }

            return "ETHOS document not found. Read ValraVan://docs/ethos resource for standards.";
        }
        catch
        {
            // Static method with no logger, so any read failure is reduced to this fixed hint with
            // no details recorded.
            return "Error loading ETHOS. Use resources to read ValraVan://docs/ethos.";
        }
    }

    /// <summary>
    /// Returns "anonymous" when there is no HTTP context or authenticated identity, or when the
    /// provider yields no id. All such callers therefore read and write one shared preferences
    /// record.
    /// </summary>
    private string ResolveUserId()
    {
        var user = _httpContextAccessor.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated == true)
            return _identityProvider.GetUserId(user) ?? "anonymous";
        return "anonymous";
    }

    /// <summary>
    /// Same mapping as MapToProfileView. A missing display name falls back to the OS account name
    /// of the server process, not the caller. GenerateFirstSteps relies on this to detect an unset
    /// profile.
    /// </summary>
    private async Task<UserProfile> LoadUserProfileFromPreferencesAsync(string userId)
    {
        var prefs = await _preferencesService.GetAsync(userId).ConfigureAwait(false);

        return new UserProfile
        {
            Name = !string.IsNullOrEmpty(prefs.DisplayName) ? prefs.DisplayName : Environment.UserName,
            Skills = prefs.Skills,
            CommunicationStyle = prefs.CommunicationStyle,
            Values = prefs.Values,
            CreatedAt = prefs.CreatedAt,
            UpdatedAt = prefs.UpdatedAt
        };
    }

    private static UserProfile MapToProfileView(UserPreferences prefs) => new()
    {
        Name = !string.IsNullOrEmpty(prefs.DisplayName) ? prefs.DisplayName : Environment.UserName,
        Skills = prefs.Skills,
        CommunicationStyle = prefs.CommunicationStyle,
        Values = prefs.Values,
        CreatedAt = prefs.CreatedAt,
        UpdatedAt = prefs.UpdatedAt
    };

    /// <summary>
    /// Static content, except InstanceId, which is the machine name of the host running the server.
    /// </summary>
    private static AgentProfile LoadAgentProfile()
    {
        return new AgentProfile
        {
            InstanceId = Environment.MachineName,
            Capabilities = [
                "experience_management",
                "semantic_search",
                "category_organization",
                "cache_management",
                "vector_operations",
                "diagnostics"
            ],
            Constraints = [
                "session_bound_cache",
                "requires_explicit_save",
                "no_automatic_context_injection"
            ],
            Personality = "Technical assistant focused on software engineering with emphasis on clean architecture and platform development.",
            Version = "1.0.0"
        };
    }

    /// <summary>
    /// Inspects the local file system of the server, not the client's. A path that is not an
    /// existing directory still yields a context with only Path and Name. Name comes from
    /// Path.GetFileName, so "/src/app/" with a trailing separator gives an empty name.
    /// </summary>
    private static async Task<ProjectContext?> LoadProjectContextAsync(string projectPath)
    {
        try
        {
            var context = new ProjectContext
            {
                Path = projectPath,
                Name = System.IO.Path.GetFileName(projectPath)
            };

            // Check for common project files
            if (Directory.Exists(projectPath))
            {
                // Check for package.json (Node.js/TypeScript)
                var packageJsonPath = System.IO.Path.Combine(projectPath, "package.json");
                if (File.Exists(packageJsonPath))
                {
                    context.TechStack.Add("Node.js/TypeScript");
                }

                // Check for .NET projects
                var csprojFiles = Directory.GetFiles(projectPath, "*.csproj", SearchOption.AllDirectories);
                if (csprojFiles.Length > 0)
                {
                    context.TechStack.Add(".NET/C#");
                }

                // Check for Go
                var goModPath = System.IO.Path.Combine(projectPath, "go.mod");
                if (File.Exists(goModPath))
                {
                    context.TechStack.Add("Go");
                }

                // Check for Rust
                var cargoPath = System.IO.Path.Combine(projectPath, "Cargo.toml");
                if (File.Exists(cargoPath))
                {
                    context.TechStack.Add("Rust");
                }

                // Check for ETHOS.md
                var ethosPath = System.IO.Path.Combine(projectPath, "ETHOS.md");
                if (File.Exists(ethosPath))
                {
                    context.HasEthos = true;
                }

                // Load project README summary
                var readmePath = System.IO.Path.Combine(projectPath, "README.md");
                if (File.Exists(readmePath))
                {
                    var content = await File.ReadAllTextAsync(readmePath).ConfigureAwait(false);
                    // The README is cut to 500 characters plus "...". Only its presence and start
                    // are reported, not parsed.
                    context.Description = TruncateText(content, 500);
                }
            }

            return context;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The step numbers are hard-coded. When a display name is saved (one that differs from the OS
    /// user name), the "1." step is omitted and the list starts at "2.". The list therefore holds 4
    /// or 5 entries.
    /// </summary>
    private static List<string> GenerateFirstSteps(SessionContext context)
    {
        var steps = new List<string>();

        if (context.UserProfile?.Name == Environment.UserName)
        {
            steps.Add("1. Update profile: profile(op='update', name='...', skills='...')");
        }

        if (context.RecentExperiences.Count > 0)
        {
            steps.Add($"2. Review {context.RecentExperiences.Count} related experiences from previous sessions");
        }
        else
        {
            steps.Add("2. Search experiences: similar(query='your task')");
        }

        steps.Add("3. Orient yourself: landscape()");

        steps.Add("4. Store findings: remember(key='finding', content='...', focus='my-focus')");

        steps.Add("5. Deep dive: explore(focus='my-focus')");

        return steps;
    }

    /// <summary>
    /// Null, empty or short enough text is returned unchanged, null included. Otherwise the result
    /// is maxLength characters plus "...", so it can be 3 characters longer than maxLength.
    /// </summary>
    private static string TruncateText(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text!;

        return text[..maxLength] + "...";
    }

    /// <summary>
    /// Plugins are sorted by name ignoring case. Operation names are the lowercased ToString of
    /// each operation. Descriptions are cut to 140 characters. Any failure is logged as a warning
    /// and yields an empty list, so session_init still succeeds.
    /// </summary>
    private async Task<List<LoadedPluginSummary>> LoadPluginSummariesAsync()
    {
        // Typed plugin wrapper; wires IPluginRegistry and IPluginHealthService so each plugin
        // entry carries real metadata + facts (load + health) the agent can reason about.
        //
        // Entry shape:
        //   { name: str, description: str, operations: [str], opCount: int,
        //     healthy: bool, healthSource: "health" | "load", lastSuccessAt?: ISO8601 }
        //
        // healthy+healthSource from PluginSummaryHealthRule.
        try
        {
            var healthByName = await TryGetPluginHealthByNameAsync().ConfigureAwait(false);

            return _pluginRegistry.GetPlugins()
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p =>
                {
                    // PluginSummaryHealthRule.Derive receives null when there is no snapshot at
                    // all, or when the plugin's name has no entry in it. The lookup ignores case
                    // because of the dictionary comparer.
                    var (healthy, healthSource, lastSuccessAt) = PluginSummaryHealthRule.Derive(
                        healthByName != null && healthByName.TryGetValue(p.Name, out var pluginHealth) ? pluginHealth : null);

                    return new LoadedPluginSummary
                    {
                        Name = p.Name,
                        Description = TruncateText(p.Description ?? string.Empty, 140),
                        OpCount = p.SupportedOperations?.Count ?? 0,
                        Operations = p.SupportedOperations?
                            .Select(o => o.ToString().ToLowerInvariant())
                            .ToList() ?? new List<string>(),
                        Healthy = healthy,
                        HealthSource = healthSource,
                        LastSuccessAt = lastSuccessAt,
                    };
                })
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load plugin summaries for session_init; returning empty list");
            return new List<LoadedPluginSummary>();
        }
    }

    /// <summary>
    /// Fetches the health snapshot for the current caller. Returns null when scope cannot be
    /// resolved (anonymous, no tenant id) or the service throws — caller falls back to load-only health.
    /// </summary>
    private async Task<Dictionary<string, ValraVan.Application.Abstractions.Plugins.PluginHealth>?> TryGetPluginHealthByNameAsync()
    {
        // No registered health service means there is no snapshot to fetch, and the caller treats
        // null as that case.
        if (_pluginHealthService is null)
            return null;

        try
        {
            var scope = ResolveHealthScope();
            if (scope is null)
                return null;

            // Called with CancellationToken.None, so the health query cannot be cancelled from
            // this tool.
            var response = await _pluginHealthService.GetAsync(scope, null, CancellationToken.None).ConfigureAwait(false);
            // TryAdd keeps the first entry when several health records share a name up to case,
            // instead of throwing.
            var byName = new Dictionary<string, ValraVan.Application.Abstractions.Plugins.PluginHealth>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in response.Plugins)
                byName.TryAdd(h.Name, h);
            return byName;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "session_init: plugin health snapshot unavailable; using load-based health");
            return null;
        }
    }

    /// <summary>
    /// Builds a ScopeContext from the current authenticated HTTP principal. Returns null when
    /// the caller is unauthenticated or missing required claims — health snapshot won't have a
    /// scope to query anyway, so we skip the call.
    /// </summary>
    private ScopeContext? ResolveHealthScope()
    {
        // A scope needs both a user id and a tenant id. The email is optional: it is taken from an
        // "email" claim, else from the WS-Federation email address claim, else it is null.
        var user = _httpContextAccessor.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
            return null;

        var userId = _identityProvider.GetUserId(user);
        var tenantId = _identityProvider.GetTenantId(user);
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(tenantId))
            return null;

        var email = user.FindFirst("email")?.Value
                    ?? user.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value;

        return ScopeContext.FromAuthenticated(userId, tenantId, email);
    }

    /// <summary>
    /// Walks up from the base directory, nearest folder first. A folder containing
    /// workspace/ETHOS.md is returned itself. A folder containing ETHOS.md directly returns its
    /// parent, which matches the workspace/ETHOS.md layout only when that folder is named
    /// "workspace". Example: base /app/bin with /app/workspace/ETHOS.md returns /app. With no match
    /// it returns the base directory, and the ETHOS load then reports not found.
    /// </summary>
    private static string GetWorkspaceRoot()
    {
        var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

        while (currentDir is not null)
        {
            if (File.Exists(System.IO.Path.Combine(currentDir.FullName, "workspace", "ETHOS.md")))
                return currentDir.FullName;

            if (File.Exists(System.IO.Path.Combine(currentDir.FullName, "ETHOS.md")))
                return currentDir.Parent?.FullName ?? currentDir.FullName;

            currentDir = currentDir.Parent;
        }

        return AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// Serialized as the session_init payload. The lists start empty, so the counts used in logging
    /// never hit null even when a step is skipped.
    /// </summary>
    private sealed class SessionContext
    {
        public DateTime InitializedAt { get; set; }
        public string? ProjectPath { get; set; }
        public UserProfile? UserProfile { get; set; }
        public AgentProfile? AgentProfile { get; set; }
        public ProjectContext? ProjectContext { get; set; }
        public string EthosSummary { get; set; } = "";
        public List<ExperienceSummary> RecentExperiences { get; set; } = [];
        public List<string> AvailableCategories { get; set; } = [];
        public List<LoadedPluginSummary> LoadedPlugins { get; set; } = [];
        public List<string> SuggestedFirstSteps { get; set; } = [];
    }

    /// <summary>
    /// Built only through the two mapping methods, which always assign every property from the
    /// stored preferences.
    /// </summary>
    private sealed class UserProfile
    {
        public string Name { get; set; } = "";
        public List<string> Skills { get; set; } = [];
        public string CommunicationStyle { get; set; } = "technical";
        public List<string> Values { get; set; } = [];
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    private sealed class AgentProfile
    {
        public string InstanceId { get; set; } = "";
        public List<string> Capabilities { get; set; } = [];
        public List<string> Constraints { get; set; } = [];
        public string Personality { get; set; } = "";
        public string Version { get; set; } = "";
    }

    /// <summary>
    /// Filled by LoadProjectContextAsync. TechStack can list several stacks at once, for example
    /// both Node.js/TypeScript and .NET/C#.
    /// </summary>
    private sealed class ProjectContext
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> TechStack { get; set; } = [];
        public string? Description { get; set; }
        public bool HasEthos { get; set; }
    }

    private sealed class ExperienceSummary
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Category { get; set; } = "";
        public string Problem { get; set; } = "";
        public double SimilarityScore { get; set; }
    }

    /// <summary>
    /// One entry per registered plugin. OpCount mirrors the length of Operations and is 0 when the
    /// plugin reports no operations.
    /// </summary>
    private sealed class LoadedPluginSummary
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> Operations { get; set; } = [];
        public int OpCount { get; set; }
        public bool Healthy { get; set; }
        public string HealthSource { get; set; } = "load"; // "health" | "load"
        public DateTime? LastSuccessAt { get; set; }
    }
}
