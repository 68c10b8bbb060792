using System.ComponentModel;
using System.Text.Json;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpResources;

/// <summary>
/// Profile resources providing persistent identity context for maintaining continuity across agent instances.
/// These "residual images" help the agent understand who they are and who they're working with.
/// </summary>
[McpServerResourceType]
public class ProfileResources
{
    private readonly ILogger<ProfileResources> _logger;
    /// <summary>
    /// Resolved once per process by the static initializer, so every resource call sees the same
    /// root; moving the binary or setting ValraVan_ROOT after startup has no effect until
    /// restart.
    /// </summary>
    private static readonly string WorkspaceRoot = GetWorkspaceRoot();

    public ProfileResources(ILogger<ProfileResources> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Walks up from the binary folder toward the filesystem root, checking two marker layouts at
    /// each level, then falls back to ValraVan_ROOT and finally the binary folder itself.
    /// </summary>
    private static string GetWorkspaceRoot()
    {
        // Try to find the workspace root by looking for marker files
        var current = AppDomain.CurrentDomain.BaseDirectory;
        
        // Starts at the binary folder and moves to the parent on each pass; Path.GetDirectoryName
        // returns null above a filesystem root, which ends the loop.
        var searchPath = current;
        while (!string.IsNullOrEmpty(searchPath))
        {
            // The first layout wins if both markers exist at one level. Example: a binary under
            // /repo/bin/Debug climbs to /repo, finds /repo/workspace/ETHOS.md there, and returns
            // /repo.
            if (File.Exists(Path.Combine(searchPath, "workspace", "ETHOS.md")))
            {
                return searchPath;
            }
            // The second layout treats a level holding ETHOS.md itself as the workspace folder and
            // returns its parent. Example: reaching /repo/workspace with ETHOS.md inside gives
            // /repo. At a filesystem root with no parent, the level itself is returned.
            if (File.Exists(Path.Combine(searchPath, "ETHOS.md")))
            {
                return Path.GetDirectoryName(searchPath) ?? searchPath;
            }
            // BaseDirectory usually ends with a separator, so the first parent step only drops
            // that separator and the binary folder is checked twice before the walk moves up.
            searchPath = Path.GetDirectoryName(searchPath);
        }
        
        // Fall back to environment variable or current directory
        var envRoot = Environment.GetEnvironmentVariable("ValraVan_ROOT");
        // The environment variable counts only when it names an existing directory. When it is
        // unset or invalid, the binary folder becomes the root, so later probes look beside the
        // binary.
        if (!string.IsNullOrEmpty(envRoot) && Directory.Exists(envRoot))
        {
            return envRoot;
        }
        
        return AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// Gets the user profile containing persistent identity information.
    /// The user profile stores who the user is, their preferences, and skills.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://profile/user", Name = "user-profile", MimeType = "application/json")]
    [Description("User profile containing persistent identity information.\r\nIncludes: name, skills, preferences, communication style, and values.\r\nThis 'residual image' helps maintain continuity by providing context about who you're working with.")]
    public async Task<string> GetUserProfile()
    {
        try
        {
            // Looks only for the file .ValraVan/user-profile.json under the root.
            var profilePath = Path.Combine(WorkspaceRoot, ".ValraVan", "user-profile.json");
            
            if (File.Exists(profilePath))
            {
                _logger.LogDebug("Loading user profile from {Path}", profilePath);
                // The file is returned as read, without parsing, so whatever the file holds
                // reaches the client unchanged.
                return await File.ReadAllTextAsync(profilePath);
            }
            
            // Return minimal default profile
            var defaultProfile = new UserProfile
            {
                Name = Environment.UserName,
                Skills = new List<string> { "software-development" },
                Preferences = new List<string> { "clean-code", "documentation" },
                CommunicationStyle = "technical",
                Values = new List<string> { "quality", "efficiency" },
                Note = "Update this profile using user_profile_update tool for better continuity.",
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            
            // Logged at Information level on every call while the file is absent. The default
            // carries fresh timestamps on each call, so CreatedAt and UpdatedAt change between
            // reads.
            _logger.LogInformation("Returning default user profile template");
            
            return JsonSerializer.Serialize(defaultProfile, SafeJson.CamelCase);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading user profile");
            // Any failure, including a read error on a file that exists, becomes a JSON object
            // with a sanitized message and a hint. The resource therefore returns content rather
            // than a faulted task.
            return JsonSerializer.Serialize(new { error = ExceptionSanitizer.Sanitize(ex), note = "Use user_profile_update tool to create profile" }, SafeJson.CamelCase);
        }
    }

    /// <summary>
    /// Gets the agent profile containing capabilities, constraints, and personality.
    /// This define what the agent can do and how it should behave.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://profile/agent", Name = "agent-profile", MimeType = "application/json")]
    [Description("Agent profile containing capabilities, constraints, and personality.\r\nThis 'residual image' defines what this agent instance can do and how it operates.\r\nUse this to understand the agent's capabilities and limitations.")]
    public Task<string> GetAgentProfile()
    {
        // Built only from constants plus the machine name, so repeated calls on one host return
        // the same content apart from nothing. Example: on a host named BUILD01 the InstanceId is
        // BUILD01-ValraVan. No file is read.
        var profile = new AgentProfile
        {
            InstanceId = $"{Environment.MachineName}-ValraVan",
            Name = "ValraVan Agent",
            Version = "1.0.0",
            
            Capabilities = new Dictionary<string, List<string>>
            {
                ["primary"] = new List<string>
                {
                    "landscape() - Get the big picture: overview, recent activity, focuses",
                    "similar('query') - Find related items using semantic similarity",
                    "explore('focus') - Deep dive into a focus: all items, history, context",
                    "drill('id') - Get exact details of a specific item",
                    "remember('key', 'content', type='cache|memory|experience') - Store knowledge",
                    "aggregate('focus') - Summarize and commit focus to long-term storage",
                },
                ["discovery"] = new List<string>
                {
                    "help() - Get guidance on available tools",
                    "help(intent='...') - Find tool for specific intent",
                    "tool_discover() - List all available tools",
                    "tool_discover(intent='...') - Find tools by semantic similarity",
                },
                ["dynamic"] = new List<string>
                {
                    "tool_define(name, description, pipeline) - Create custom tools",
                    "tool_run('name', query='...') - Execute dynamic tools",
                },
                ["integration"] = new List<string>
                {
                    "plugin(name='jira', operation='list/query/byId/upsert')",
                    "plugin_list() - List available plugins",
                },
                ["admin"] = new List<string>
                {
                    "diagnostics(op='health') - System health check",
                    "session_init() - Initialize session with context",
                    "profile(op='get|update') - User profile management",
                }
            },
            
            Constraints = new List<string>
            {
                "remember(..., type='cache') expires in 30 min",
                "remember(..., type='memory') expires in 24 hours",
                "remember(..., type='experience') is permanent",
                "Use aggregate() to commit focus to long-term storage",
                "Use similar() before remember() to avoid duplicates"
            },
            
            Personality = new AgentPersonality
            {
                Style = "Technical and precise",
                Focus = "Software engineering, clean architecture, platform development",
                Approach = "Follow ETHOS principles, favor explicit over implicit",
                Values = new List<string>
                {
                    "Code quality over speed",
                    "Documentation as first-class",
                    "Search before creating (similar() first)",
                    "Commit work when done (aggregate())"
                }
            },
            
            FirstSteps = new List<string>
            {
                "1. landscape() - Get the big picture, see focuses and recent activity",
                "2. similar('your task') - Find relevant existing knowledge",
                "3. remember('task-key', 'context', type='memory') - Start tracking work",
                "4. Work on task, use remember() for important findings",
                "5. aggregate('task-key') - Commit learnings when done"
            }
        };
        
        _logger.LogDebug("Returning agent profile");
        
        // Nothing here is awaited, so the serialized string is wrapped with Task.FromResult to fit
        // the asynchronous resource signature.
        return Task.FromResult(JsonSerializer.Serialize(profile, SafeJson.CamelCase));
    }

    /// <summary>
    /// Gets the current project context including name, tech stack, and metadata.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://profile/project", Name = "project-context", MimeType = "application/json")]
    [Description("Current project/workspace context.\r\nDetected from workspace root, includes tech stack, conventions, and recent activity.")]
    public async Task<string> GetProjectContext()
    {
        try
        {
            // Name is the last segment of the root path. When the root is the binary-folder
            // fallback ending in a separator, Path.GetFileName yields an empty name.
            var projectContext = new ProjectContext
            {
                Name = Path.GetFileName(WorkspaceRoot),
                DetectedAt = DateTime.UtcNow
            };
            
            // Detect tech stack from common files
            if (File.Exists(Path.Combine(WorkspaceRoot, "package.json")))
                projectContext.TechStack.Add("Node.js/TypeScript");
            // Each probe is independent and checks one fixed path, so TechStack may list several
            // entries or none, in the order checked. .NET is detected by the
            // workspace/platform/csharp folder, not by project files.
            if (Directory.Exists(Path.Combine(WorkspaceRoot, "workspace", "platform", "csharp")))
                projectContext.TechStack.Add(".NET/C#");
            if (File.Exists(Path.Combine(WorkspaceRoot, "docker", "docker-compose.yml")))
                projectContext.TechStack.Add("Docker");
            if (Directory.Exists(Path.Combine(WorkspaceRoot, "terraform")))
                projectContext.TechStack.Add("Terraform");
            
            // Checks only the workspace/ETHOS.md location, not an ETHOS.md placed directly in the
            // root.
            projectContext.HasEthos = File.Exists(Path.Combine(WorkspaceRoot, "workspace", "ETHOS.md"));
            
            // Try to extract description from README
            var readmePath = Path.Combine(WorkspaceRoot, "README.md");
            if (File.Exists(readmePath))
            {
                var readme = await File.ReadAllTextAsync(readmePath);
                // Keeps the first 500 characters and appends an ellipsis. Example: a
                // 1200-character README yields 503 characters, while one of exactly 500 is kept
                // whole.
                projectContext.Description = readme.Length > 500 
                    ? readme.Substring(0, 500) + "..."
                    : readme;
            }
            
            // Get directory structure summary
            if (Directory.Exists(WorkspaceRoot))
            {
                // Lists only top-level folder names and drops hidden ones starting with a dot plus
                // node_modules, bin and obj. It keeps at most 10, taken in the order the file
                // system returns them, which is not guaranteed to be sorted.
                projectContext.KeyDirectories = Directory.GetDirectories(WorkspaceRoot)
                    .Select(d => Path.GetFileName(d))
                    .Where(d => !d.StartsWith('.') && d != "node_modules" && d != "bin" && d != "obj")
                    .Take(10)
                    .ToList();
            }
            
            _logger.LogInformation("Project context loaded: {Name}, TechStack: {Stack}", 
                projectContext.Name, string.Join(", ", projectContext.TechStack));
            
            return JsonSerializer.Serialize(projectContext, SafeJson.CamelCase);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading project context");
            // Unlike the user-profile error, this error object carries no hint field, only the
            // sanitized message.
            return JsonSerializer.Serialize(new { error = ExceptionSanitizer.Sanitize(ex) }, SafeJson.CamelCase);
        }
    }

    #region Private Classes

    /// <summary>
    /// Shape of the generated default; a profile file on disk is returned raw and is never bound to
    /// this class.
    /// </summary>
    private sealed class UserProfile
    {
        public string Name { get; set; } = "";
        public List<string> Skills { get; set; } = new();
        public List<string> Preferences { get; set; } = new();
        public string CommunicationStyle { get; set; } = "";
        public List<string> Values { get; set; } = new();
        public string? Note { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    private sealed class AgentProfile
    {
        public string InstanceId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        /// <summary>
        /// Maps a group name, such as primary or admin, to the call descriptions in that group.
        /// </summary>
        public Dictionary<string, List<string>> Capabilities { get; set; } = new();
        public List<string> Constraints { get; set; } = new();
        public AgentPersonality Personality { get; set; } = new();
        public List<string> FirstSteps { get; set; } = new();
    }

    private sealed class AgentPersonality
    {
        public string Style { get; set; } = "";
        public string Focus { get; set; } = "";
        public string Approach { get; set; } = "";
        public List<string> Values { get; set; } = new();
    }

    /// <summary>
    /// TechStack and KeyDirectories start as empty lists, so the Add calls above need no null
    /// check. Description stays null when no README exists.
    /// </summary>
    private sealed class ProjectContext
    {
        public string WorkspaceRoot { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> TechStack { get; set; } = new();
        public List<string> KeyDirectories { get; set; } = new();
        public string? Description { get; set; }
        public bool HasEthos { get; set; }
        public DateTime DetectedAt { get; set; }
    }

    #endregion
}
