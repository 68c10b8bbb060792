/*
 * Declares five named values, Text through Date, with default numbering 0 to 4.
 */
namespace ValraVan.Lifecycle.Abstractions;

public enum FormFieldType { Text, Number, Boolean, Enum, Date }
