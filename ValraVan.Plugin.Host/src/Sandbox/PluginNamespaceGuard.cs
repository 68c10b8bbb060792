using System;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Thrown when a plugin attempts to operate on host state outside its
/// declared namespace boundary. For in-process plugins this is the only
/// enforcement available.
/// </summary>
public sealed class PluginNamespaceViolationException : InvalidOperationException
{
    /// <summary>
    /// Both keys are kept so the log shows which plugin overstepped its bounds and which namespace
    /// it tried to reach.
    /// </summary>
    public PluginNamespaceViolationException(string ownedPluginKey, string attemptedPluginKey, string operation)
        : base($"Plugin '{ownedPluginKey}' attempted to access namespace '{attemptedPluginKey}' " +
               $"via {operation}. Plugins may only access their own namespace.")
    {
        OwnedPluginKey = ownedPluginKey;
        AttemptedPluginKey = attemptedPluginKey;
        Operation = operation;
    }

    public string OwnedPluginKey { get; }
    public string AttemptedPluginKey { get; }
    public string Operation { get; }
}

/// <summary>
/// Thrown at boot when two plugins both try to claim the same namespace
/// key (config namespace or user-credential alias). Failing fast at boot
/// is the right answer: silently merging two plugins' namespaces or
/// shadowing one with the other would be a hard-to-debug isolation
/// hazard. Pick a different config namespace for one of the plugins.
/// </summary>
public sealed class PluginNamespaceConflictException : InvalidOperationException
{
    /// <summary>
    /// Both claimants appear in the message so the operator can tell which two plugins clash; only
    /// the key is stored as a property.
    /// </summary>
    public PluginNamespaceConflictException(string key, string firstClaimant, string secondClaimant)
        : base($"Plugin namespace conflict on key '{key}': " +
               $"claimed by '{firstClaimant}', also claimed by '{secondClaimant}'.")
    {
        Key = key;
    }

    /// <summary>
    /// With this overload Key stays null.
    /// </summary>
    public PluginNamespaceConflictException(string message) : base(message) { }

    public string Key { get; }
}
