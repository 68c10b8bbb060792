/*
 * Marks classes or structs with a focus tier and category.
 */
namespace ValraVan.Application.Abstractions;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class FocusObjectOutputAttribute : Attribute
{
    public FocusTier Tier { get; init; }
    public string Category { get; init; }
}
