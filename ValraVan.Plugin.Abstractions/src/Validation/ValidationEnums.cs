namespace ValraVan.Plugin.Abstractions.Validation;

/// <summary>Closed rule vocabulary.</summary>
public enum ValidationRuleKind { Required, Pattern, Range, Checksum, CrossField }

/// <summary>
/// Warn lets the action go ahead; Block stops it.
/// </summary>
public enum ValidationSeverity { Warn, Block }

/// <summary>Where a rule is enforced.</summary>
public enum ValidationEnforcementPoint { Editor, Gate, Projection }

/// <summary>
/// Value type a context entry holds.
/// </summary>
public enum ValidationContextType
{
    Text,
    Number,
    Boolean,
    Date,
    Decimal = Number,
    Bool = Boolean,
    DateTime = Date,
}

/// <summary>Whether a validation target addresses an attribute (by name) or a document field (by property path).
/// Numbers follow position, so append new members at the end.</summary>
public enum ValidationTargetKind
{
    Attribute,
    Field,
    ToolInvocation,
    JobDefinition,
    JobInstance,
    UserAction,
    AgentMessage,
}
