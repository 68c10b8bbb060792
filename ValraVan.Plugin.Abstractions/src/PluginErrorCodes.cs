using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions;

// <summary>
// The canonical vocabulary of failure codes for a plugin invocation. A
// failed result carries one of these as its stable, machine-readable Code;
// the free-text Message is for display only and callers must branch on the
// Code, never on Message wording. Codes are opaque strings, so a plugin
// that needs a domain-specific code defines its own constant and passes it
// where this class is too narrow.
// </summary>
public static class PluginErrorCodes
{
    public const string InvalidInput = "INVALID_INPUT";
    public const string MissingParameter = "MISSING_PARAMETER";
    public const string NotFound = "NOT_FOUND";
    public const string Conflict = "CONFLICT";
    /// <summary>
    /// OccConflict is a separate code from Conflict, so callers can tell the two apart by Code
    /// alone.
    /// </summary>
    public const string OccConflict = "OCC_CONFLICT";
    public const string InUse = "IN_USE";
    public const string NotEditable = "NOT_EDITABLE";
    public const string TypeMismatch = "TYPE_MISMATCH";
    public const string ValidationFailed = "VALIDATION_FAILED";
    public const string UnknownAction = "UNKNOWN_ACTION";
    public const string NotConnected = "NOT_CONNECTED";
    public const string NotSupported = "NOT_SUPPORTED";
    public const string NotImplemented = "NOT_IMPLEMENTED";
    public const string StorageUnavailable = "STORAGE_UNAVAILABLE";
    public const string CredentialsNotConfigured = "CREDENTIALS_NOT_CONFIGURED";
    public const string ConsentRequired = "CONSENT_REQUIRED";
    public const string PluginError = "PLUGIN_ERROR";
    public const string ExecutionError = "EXECUTION_ERROR";
    public const string Cancelled = "CANCELLED";
    /// <summary>
    /// OperationNotSupported and NotSupported are distinct strings, and a caller checking one does
    /// not match the other.
    /// </summary>
    public const string OperationNotSupported = "OPERATION_NOT_SUPPORTED";
    public const string PluginNotFound = "PLUGIN_NOT_FOUND";

    // <summary>
    // Every standard code, for enumeration and documentation. Deliberately
    // not an enum: the code model is open.
    // </summary>
    public static readonly IReadOnlyList<string> All =
    [
        InvalidInput, MissingParameter, NotFound, Conflict, OccConflict, InUse,
        NotEditable, TypeMismatch, ValidationFailed, UnknownAction, NotConnected,
        NotSupported, NotImplemented, StorageUnavailable, CredentialsNotConfigured,
        ConsentRequired, PluginError, ExecutionError, Cancelled,
        OperationNotSupported, PluginNotFound
    ];
}
