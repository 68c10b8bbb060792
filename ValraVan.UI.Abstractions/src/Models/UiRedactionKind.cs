/*
 * Two redaction kinds, with Must at zero and Can at one.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiRedactionKind
{
    Must = 0,
    Can = 1
}
