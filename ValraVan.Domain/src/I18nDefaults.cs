namespace ValraVan.Domain;

/// <summary>Language defaults shared by the stores of language preferences.</summary>
public static class I18nDefaults
{
    /// <summary>The locale stored when none is given; the UI's floor language.</summary>
    public const string Locale = "en";
}
