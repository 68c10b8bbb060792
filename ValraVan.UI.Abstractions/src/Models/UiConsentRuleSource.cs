/*
 * Where a consent rule comes from: System, Admin or User, numbered zero to two.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiConsentRuleSource
{
    System = 0,
    Admin = 1,
    User = 2
}
