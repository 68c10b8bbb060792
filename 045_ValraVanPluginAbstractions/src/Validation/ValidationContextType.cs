using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ValraVan.Plugin.Abstractions.Validation;

/// <summary>
/// Supported primitive and container types for validation contexts.
/// </summary>
[JsonConverter(typeof(ValidationContextTypeJsonConverter))]
public sealed record ValidationContextType
{
    /// <summary>
    /// Private so only the static members below create instances: arrays set only ElementType,
    /// objects set only Properties, and scalars set neither.
    /// </summary>
    private ValidationContextType(string kind, ValidationContextType? elementType, IReadOnlyDictionary<string, ValidationContextType>? properties)
    {
        Kind = kind;
        ElementType = elementType;
        Properties = properties;
    }

    /// <summary>
    /// Kinds of supported validation context values.
    /// </summary>
    public static class Kinds
    {
        /// <summary>
        /// Kind always holds one of these strings, because the constructor is only called with
        /// them.
        /// </summary>
        public const string String = "string";
        public const string Int = "int";
        public const string Double = "double";
        public const string Bool = "bool";
        public const string DateTime = "datetime";
        public const string Array = "array";
        public const string Object = "object";
    }

    /// <summary>
    /// Scalar string value.
    /// </summary>
    public static ValidationContextType String { get; } = new(Kinds.String, null, null);

    /// <summary>
    /// Scalar integer value.
    /// </summary>
    public static ValidationContextType Int { get; } = new(Kinds.Int, null, null);

    /// <summary>
    /// Scalar double/real value.
    /// </summary>
    public static ValidationContextType Double { get; } = new(Kinds.Double, null, null);

    /// <summary>
    /// Scalar boolean value.
    /// </summary>
    public static ValidationContextType Bool { get; } = new(Kinds.Bool, null, null);

    /// <summary>
    /// Scalar date/time value.
    /// </summary>
    public static ValidationContextType DateTime { get; } = new(Kinds.DateTime, null, null);

    /// <summary>
    /// Array of a specific element type.
    /// </summary>
    public static ValidationContextType Array(ValidationContextType elementType) =>
        new(Kinds.Array, elementType, null);

    /// <summary>
    /// Object with named properties.
    /// </summary>
    public static ValidationContextType Object(IReadOnlyDictionary<string, ValidationContextType> properties) =>
        new(Kinds.Object, null, properties);

    /// <summary>
    /// Record equality compares these three members, and Properties uses default equality, so
    /// objects built from separate but identical dictionaries may not compare equal.
    /// </summary>
    public string Kind { get; }
    public ValidationContextType? ElementType { get; }
    public IReadOnlyDictionary<string, ValidationContextType>? Properties { get; }
}
