using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ValraVan.Configuration.Abstractions;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Infrastructure.Federation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>
/// The one live answer for THIS workspace — its id, and, once joined, which account it is joined
/// to. The id is minted once and kept; <c>local</c> is only used when the store cannot be read.
/// <para>
/// Read from the secret store, not from <c>IConfiguration</c>.
/// The store is the system of record: the configuration provider is fed from it once at startup,
/// so a join made after boot would otherwise go unseen by this process until the next restart.
/// </para>
/// </summary>
public sealed class JoinedWorkspaceTenant : IWorkspaceTenant, IJoinedAccount, IWorkspaceTenantRefresh
{
    private static readonly JsonSerializerOptions Json = JoinedServerRecord.Json;

    private readonly ISecretProvider _secrets;
    private readonly ILogger<JoinedWorkspaceTenant> _logger;
    /// <summary>
    /// Not readonly because Refresh swaps in fresh Lazy instances; readers holding the old one
    /// finish on the old value.
    /// </summary>
    private Lazy<string> _tenantId;
    private Lazy<JoinedServerRecord?> _record;
    public const string Fallback = "local";

    public JoinedWorkspaceTenant(
        ISecretProvider secrets, IConfiguration configuration, ILogger<JoinedWorkspaceTenant> logger)
    {
        _secrets = secrets;
        _logger = logger;
        // Constructor reads nothing from the store; both values are fetched on first access.
        Reset();
    }

    public void Refresh()
    {
        Reset();
        // Raised after the reset, so handlers reading TenantId or AccountId see the store's
        // current contents.
        Refreshed?.Invoke();
    }

    [MemberNotNull(nameof(_tenantId), nameof(_record))]
    private void Reset()
    {
        // The record and the id are separate lazies: a failed record read leaves the id intact,
        // and the reverse.
        _record = new Lazy<JoinedServerRecord?>(() => ReadRecord(_secrets, _logger));
        _tenantId = new Lazy<string>(() => Resolve(_secrets, _logger));
    }

    public event Action? Refreshed;

    /// <summary>Always the workspace's own mint — read fresh, so a join repairs it.</summary>
    public string TenantId => _tenantId.Value;

    public string? Name => _record.Value?.AccountName;
    public string? Email => _record.Value?.AccountEmail;

    /// <summary>The account the workspace is joined to, else null — the overlay the join projects.</summary>
    public string? AccountId => _record.Value?.AccountId;

    private static string Resolve(ISecretProvider secrets, ILogger logger)
    {
        try
        {
            // The store is the system of record — the configuration provider is fed from it
            // once, at boot, so reading config here returned null and minted a fresh id.
            var stored = secrets.GetSecretAsync<string>("workspace/id").GetAwaiter().GetResult();
            // A stored value that fails TenantIdRules.IsValid is treated as absent and overwritten
            // by a new mint below.
            if (!string.IsNullOrWhiteSpace(stored) && TenantIdRules.IsValid(stored))
                return stored;

            // Structurally incapable of being tenant_<uuid>: there is no prefix, and the parser
            // rejects anything else that an old Tenant:Id might still hold.
            var minted = Guid.NewGuid().ToString();
            // The mint is written before it is returned, so the next Reset or restart reads the
            // same id instead of minting again.
            secrets.SetSecretAsync("workspace/id", minted).GetAwaiter().GetResult();
            logger.LogInformation(
                "Minted this workspace's own id '{Workspace}'. It is local, permanent, and not the " +
                "joined account — joining binds an account to this workspace rather than renaming it.",
                minted);
            return minted;
        }
        catch (Exception ex)
        {
            // Returning one answer keeps the write path and the projection filter on the same
            // tenant; the repair is the rewrite, which is idempotent.
            logger.LogError(ex,
                "Could not read or mint the workspace id; falling back to the configured tenant. " +
                "Rows will be written under it and moved once the store is readable again.");
            // The fallback is cached in the Lazy until Refresh; only a Refresh retries the store.
            return Fallback;
        }
    }

    private static JoinedServerRecord? ReadRecord(ISecretProvider secrets, ILogger logger)
    {
        try
        {
            var json = secrets.GetSecretAsync<string>("federation/server").GetAwaiter().GetResult();
            // Not joined yet: a missing or blank record means Name, Email and AccountId are all
            // null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Malformed JSON throws and is caught below, giving the same null as not joined.
            return JsonSerializer.Deserialize<JoinedServerRecord>(json, Json);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not read the joined server record; using the configured tenant id.");
            return null;
        }
    }
}
