/*
 * Mutable record carrying one boolean, IsPositive, which stays false unless set.
 */
namespace ValraVan.Api.Controllers;

public partial record FeedbackRequest
{
    public bool IsPositive { get; set; }
}
