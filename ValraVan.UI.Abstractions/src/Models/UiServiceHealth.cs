/*
 * Immutable record of one service's name, status text and error text.
 */
namespace ValraVan.UI.Abstractions.Models
{
    public record UiServiceHealth(
        string Service,
        string Status,
        string Error
    );
}
