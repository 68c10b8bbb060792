/*
 * Serves a fixed set of markdown files as MCP resources: each resource method ties one URI to one
 * relative path and hands it to ReadDocumentAsync. The directory those paths are resolved against
 * is worked out once per process, when the class is first used, and every instance shares it.
 * ReadDocumentAsync returns the file text on success. A missing file or a read error becomes a
 * markdown message rather than an exception, so a client always gets readable text for those
 * cases.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpResources;

/// <summary>
/// MCP resources for accessing workspace documentation and architectural reviews.
/// </summary>
public class DocumentResources
{
    private readonly ILogger<DocumentResources> _logger;
    /// <summary>
    /// Static and readonly, so the root search runs once during type initialization. Files or
    /// environment variables added after that are not seen until the process restarts.
    /// </summary>
    private static readonly string WorkspaceRoot = GetWorkspaceRoot();
    
    public DocumentResources(ILogger<DocumentResources> logger)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// Checks in order: a marker file somewhere up the directory tree, then the ValraVan_ROOT
    /// variable, then the base directory. The search climbs from the base directory by at most 20
    /// levels.
    /// </summary>
    private static string GetWorkspaceRoot()
    {
        // Try to find workspace root from current directory
        var currentDir = AppDomain.CurrentDomain.BaseDirectory;
        var dir = currentDir;
        
        // Caps the climb at 20 levels. The null check below usually ends the loop sooner, at the
        // filesystem root.
        for (int i = 0; i < 20; i++)
        {
            // Path.GetDirectoryName returns null once dir is a root, which ends the search before
            // the cap.
            if (string.IsNullOrEmpty(dir)) break;
            
            // If dir contains workspace/ETHOS.md, dir is the root, because every document path
            // passed in starts with "workspace/". Example: the base directory is
            // /app/bin/Debug/net8.0 and /app/workspace/ETHOS.md exists. The loop climbs three
            // levels and returns /app.
            var workspaceMarker = Path.Combine(dir, "workspace", "ETHOS.md");
            if (File.Exists(workspaceMarker))
            {
                return dir;
            }
            
            // Also check if we're inside workspace already
            var ethosInWorkspace = Path.Combine(dir, "ETHOS.md");
            if (File.Exists(ethosInWorkspace))
            {
                // Here dir is the workspace folder itself, so its parent is returned and the
                // "workspace/..." prefix still resolves. If dir has no parent, dir itself is
                // returned.
                return Path.GetDirectoryName(dir) ?? dir;
            }
            
            // Moves one level up for the next pass of the loop.
            dir = Path.GetDirectoryName(dir);
        }
        
        // Fallback: try environment variable
        var envRoot = Environment.GetEnvironmentVariable("ValraVan_ROOT");
        // The variable is used only when it names a directory that exists. An unset value or a
        // stale path falls through to the base directory. With that last fallback, the
        // "workspace/..." paths are looked up beneath the build output folder.
        if (!string.IsNullOrEmpty(envRoot) && Directory.Exists(envRoot))
        {
            return envRoot;
        }

        // Final fallback: the current directory
        return AppDomain.CurrentDomain.BaseDirectory;
    }
    
    /// <summary>
    /// Reads the workspace ETHOS document containing core principles and guidelines.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/ethos", Name = "ethos", MimeType = "text/markdown")]
    [Description("ValraVan Workspace Ethos - Core principles, guidelines, and standards for all projects in the ecosystem. Includes repository requirements, security, testing, code quality, versioning, and multi-tenancy patterns.")]
    public async Task<string> GetEthos()
    {
        // Every resource method follows this shape. The first argument is a root-relative path
        // written with forward slashes. The second is a display name that appears only in log
        // entries and in the not-found or error text.
        return await ReadDocumentAsync("workspace/ETHOS.md", "ETHOS").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the Storage Architecture documentation.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/architecture/storage", Name = "architecture-storage", MimeType = "text/markdown")]
    [Description("Storage Architecture - Repository pattern, Unit of Work, Event Sourcing, Transactional Outbox, and multi-storage coordination (PostgreSQL, Qdrant, MinIO).")]
    public async Task<string> GetStorageArchitecture()
    {
        // Changing a path here changes only which file is read. The URI and name in the attribute
        // are what clients use to request the resource.
        return await ReadDocumentAsync("workspace/platform/csharp/storage/STORAGE_ARCHITECTURE.md", "Storage Architecture").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the Messaging Architecture documentation.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/architecture/messaging", Name = "architecture-messaging", MimeType = "text/markdown")]
    [Description("Messaging Architecture - Kafka vs RabbitMQ patterns, Outbox/Inbox pattern, Service Bus implementation, and event-driven design.")]
    public async Task<string> GetMessagingArchitecture()
    {
        return await ReadDocumentAsync("workspace/platform/csharp/messaging/MESSAGING_ARCHITECTURE.md", "Messaging Architecture").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the Identity Architecture Review documentation.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/architecture/identity", Name = "architecture-identity", MimeType = "text/markdown")]
    [Description("Identity Architecture Review - Keycloak integration patterns, OAuth2/OIDC, connection factory, resilience policies, and recommended hardening steps.")]
    public async Task<string> GetIdentityArchitecture()
    {
        return await ReadDocumentAsync("workspace/platform/csharp/identity/IDENTITY_ARCHITECTURE_REVIEW.md", "Identity Architecture").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the MCP Architecture documentation.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/architecture/mcp", Name = "architecture-mcp", MimeType = "text/markdown")]
    [Description("MCP Architecture - Model Context Protocol server design, tool implementation patterns, SSE transport, and AI integration.")]
    public async Task<string> GetMcpArchitecture()
    {
        return await ReadDocumentAsync("workspace/platform/csharp/mcp/docs/MCP-ARCHITECTURE.md", "MCP Architecture").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the Embeddings Architecture Review documentation.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/architecture/embeddings", Name = "architecture-embeddings", MimeType = "text/markdown")]
    [Description("Embeddings Architecture Review - Ollama integration, embedding providers, batch operations, and semantic search patterns.")]
    public async Task<string> GetEmbeddingsArchitecture()
    {
        return await ReadDocumentAsync("workspace/platform/csharp/embeddings/EMBEDDINGS_ARCHITECTURE_REVIEW.md", "Embeddings Architecture").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the Configuration Architecture documentation.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/architecture/configuration", Name = "architecture-configuration", MimeType = "text/markdown")]
    [Description("Configuration Architecture Redesign - Vault secrets, Redis feature flags, distributed locking, rate limiting, and builder patterns.")]
    public async Task<string> GetConfigurationArchitecture()
    {
        return await ReadDocumentAsync("workspace/platform/csharp/configuration/docs/ARCHITECTURE-REDESIGN.md", "Configuration Architecture").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the RabbitMQ Service Bus Architecture documentation.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/architecture/rabbitmq-servicebus", Name = "architecture-rabbitmq-servicebus", MimeType = "text/markdown")]
    [Description("RabbitMQ Service Bus Architecture - Command/event patterns, RPC, dead letter handling, and production deployment considerations.")]
    public async Task<string> GetRabbitMqServiceBusArchitecture()
    {
        return await ReadDocumentAsync("workspace/platform/csharp/messaging/RABBITMQ_SERVICE_BUS_ARCHITECTURE.md", "RabbitMQ Service Bus Architecture").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the Resilience Architecture documentation.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/architecture/resilience", Name = "architecture-resilience", MimeType = "text/markdown")]
    [Description("Resilience Architecture - Polly policies, circuit breakers, retry patterns, and graceful degradation across storage and messaging.")]
    public async Task<string> GetResilienceArchitecture()
    {
        return await ReadDocumentAsync("workspace/platform/csharp/storage/RESILIENCE_ARCHITECTURE.md", "Resilience Architecture").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the Storage Platform Library README.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/readme/storage", Name = "readme-storage", MimeType = "text/markdown")]
    [Description("Storage Platform Library README - Installation, configuration, and usage examples for PostgreSQL, Qdrant, and MinIO integrations.")]
    public async Task<string> GetStorageReadme()
    {
        return await ReadDocumentAsync("workspace/platform/csharp/storage/README.md", "Storage README").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Reads the Embeddings Platform Library README.
    /// </summary>
    [McpServerResource(UriTemplate = "ValraVan://docs/readme/embeddings", Name = "readme-embeddings", MimeType = "text/markdown")]
    [Description("Embeddings Platform Library README - Ollama and OpenAI embedding providers, configuration, and usage examples.")]
    public async Task<string> GetEmbeddingsReadme()
    {
        return await ReadDocumentAsync("workspace/platform/csharp/embeddings/README.md", "Embeddings README").ConfigureAwait(false);
    }
    
    /// <summary>
    /// Helper method to read a document from the workspace.
    /// </summary>
    private async Task<string> ReadDocumentAsync(string relativePath, string documentName)
    {
        try
        {
            // Converts the forward slashes to the platform separator, so the same constant paths
            // work on Windows as well as Unix.
            var fullPath = Path.Combine(WorkspaceRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
            
            _logger.LogDebug("Reading document {DocumentName} from {Path}", documentName, fullPath);
            
            // A missing file is a normal result, not an error. The client receives a markdown page
            // naming the document, the relative path and the resolved root, which helps show
            // whether the root search went wrong.
            if (!File.Exists(fullPath))
            {
                _logger.LogWarning("Document not found: {Path}", fullPath);
                return $"# Document Not Found\n\nThe document '{documentName}' was not found at path: {relativePath}\n\nWorkspace root: {WorkspaceRoot}";
            }
            
            // Reads the whole file into memory as a single string, which is then returned
            // unchanged as the resource body.
            var content = await File.ReadAllTextAsync(fullPath).ConfigureAwait(false);
            _logger.LogInformation("Successfully read document {DocumentName} ({Length} bytes)", documentName, content.Length);
            
            return content;
        }
        catch (Exception ex)
        {
            // The log entry keeps the full exception for operators.
            _logger.LogError(ex, "Error reading document {DocumentName}", documentName);
            // Only the output of ExceptionSanitizer.Sanitize goes into the text returned to the
            // client. The raw exception stays in the log.
            var sanitized = ValraVan.SharedKernel.ExceptionSanitizer.Sanitize(ex, false);
            return $"# Error Reading Document\n\nFailed to read '{documentName}': {sanitized}";
        }
    }
}
