/*
 * Holds fixed key-to-string tables for workspace chrome text, one for English and one for Serbian
 * Latin, and resolves a language code plus key to display text. Both tables are static readonly
 * dictionaries built once per process with ordinal, case-sensitive keys. Get checks the Serbian
 * table only for the exact code "sr-latn", then the English table, then returns the key itself.
 * All builds a new outer dictionary on each access that points at the same two tables, so callers
 * can read both catalogs by language code without a lookup per key.
 */
using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Localization;

/// <summary>
/// The "first effect" a UI language selection produces — a small, hand-written
/// key->string catalog for workspace chrome. The pattern is deliberately
/// general, not English-shaped: the Serbian Latin catalog is a second
/// table in the SAME shape, so adding a translation is a DATA task, not a
/// code task. No database-backed translation system.
///
/// Resolution order: the requested language's catalog -> English fallback ->
/// key as-is, so a missing string is visible and greppable instead of blank.
/// </summary>
public static class ChromeCatalog
{
    /// <summary>
    /// English table and the fallback for every language: Get reads it whenever the Serbian table
    /// is skipped or lacks the key. A key that exists only in another table resolves to the bare
    /// key for English requests, so each new key belongs here first. Keys compare ordinally, so
    /// "Nav.home" does not match "nav.home". Values containing {0} are format templates that Get
    /// returns unfilled; the caller substitutes the argument. The error.* keys are built by
    /// prefixing a UiEnvelope code, so their suffixes must match those codes exactly, upper case
    /// included.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> En =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["consent.approval_needed"] = "This needs your approval before it can load.",
            ["consent.review"] = "Review",
            ["nav.skip_to_content"] = "Skip to main content",
            ["nav.home"] = "Home",
            ["nav.admin"] = "Admin",
            ["nav.switch_to"] = "Switch to",
            ["nav.configure_in_settings"] = "Configure in Settings",
            ["nav.focus_workspace"] = "Focus workspace",
            ["nav.landscape"] = "Landscape", ["nav.landscape_desc"] = "sessions",
            ["nav.inbox"] = "Inbox", ["nav.inbox_desc"] = "triage",
            ["nav.continuum"] = "Continuum", ["nav.continuum_desc"] = "saved work",
            ["nav.administration"] = "Administration",
            ["nav.my_connections"] = "My connections",
            ["nav.my_preferences"] = "My preferences",
            ["nav.notifications"] = "Notifications",
            ["nav.sign_out"] = "Sign out", ["nav.sign_in"] = "Sign in",
            ["nav.agent_sessions"] = "Agent sessions", ["nav.apps"] = "Apps",
            ["nav.open_navigation"] = "Open navigation",
            ["nav.close_navigation"] = "Close navigation",
            ["nav.switch_scope"] = "Switch workspace scope",
            ["banner.otp_not_configured"] =
                "OTP verification is not configured — some operations will be blocked.",
            // Shared action verbs: the collection view, preferences
            // and the admin surfaces need one catalog so sr-latn localizes them.
            ["action.save"] = "Save",
            ["action.saving"] = "Saving…",
            ["action.add"] = "Add",
            ["action.end"] = "End",
            ["action.cancel"] = "Cancel",
            ["action.disconnect"] = "Disconnect",
            ["action.refresh"] = "Refresh",
            // My preferences — the language surface.
            ["me.preferences_title"] = "My preferences",
            ["me.preferences_meta"] = "How this workspace speaks to you. Your choice, on every device you sign into.",
            ["me.crumb_you"] = "You",
            ["me.language"] = "Language",
            ["me.language_user_choice"] = "You chose this language yourself.",
            ["me.language_tenant_default"] = "You are following your organization's default.",
            ["me.language_platform_floor"] = "You are following the platform default (English).",
            ["me.language_use_org_default"] = "Use organization default",
            ["me.language_follow_org_hint"] = "Clear your choice and follow your organization's default",
            ["me.example"] = "Example",
            // UiEnvelope.Code labels. The ERROR CODE
            // is the stable contract; these map it to a human sentence. An
            // unmapped code falls back to the provider's message (see
            // GfLocalizer.Error).
            ["error.INVALID_INPUT"] = "Invalid input",
            ["error.MISSING_PARAMETER"] = "A required value is missing",
            ["error.NOT_FOUND"] = "Not found",
            ["error.CONFLICT"] = "Conflicts with existing data",
            ["error.OCC_CONFLICT"] = "Someone changed this record in the meantime — refresh and retry",
            ["error.IN_USE"] = "Still in use — cannot be removed",
            ["error.NOT_EDITABLE"] = "This cannot be edited",
            ["error.TYPE_MISMATCH"] = "Wrong kind of value",
            ["error.VALIDATION_FAILED"] = "Validation failed",
            ["error.UNKNOWN_ACTION"] = "Unknown action",
            ["error.NOT_CONNECTED"] = "Not connected",
            ["error.NOT_SUPPORTED"] = "Not supported",
            ["error.NOT_IMPLEMENTED"] = "Not implemented",
            ["error.STORAGE_UNAVAILABLE"] = "Storage is currently unavailable",
            ["error.CREDENTIALS_NOT_CONFIGURED"] = "Credentials are not configured",
            ["error.CONSENT_REQUIRED"] = "Your approval is required",
            ["error.PLUGIN_ERROR"] = "The plugin reported an error",
            ["error.EXECUTION_ERROR"] = "The operation failed unexpectedly",
            ["error.CANCELLED"] = "Cancelled",
            ["error.OPERATION_NOT_SUPPORTED"] = "This operation is not supported",
            ["error.PLUGIN_NOT_FOUND"] = "The plugin is not available",
            // The collection view — the row-CRUD dialog.
            ["collection.occ_conflict"] =
                "Someone else changed this row while you had it open. Close and reopen it to see their version.",
            ["collection.add_title"] = "Add — {0}",
            ["collection.edit_title"] = "Edit — {0}",
            ["collection.end_title"] = "End — {0}",
            ["collection.empty"] = "No {0} yet.",
            ["collection.empty_hint"] = "Add the first one with the Add button.",
            ["collection.remove_title"] = "Remove — {0}",
            ["collection.remove_confirm"] =
                "Remove “{0}”? This deletes the row — if it is merely no longer current, edit it instead.",
            ["collection.remove"] = "Remove",
            ["collection.end_failed"] = "The row could not be ended.",
        };

    /// <summary>
    /// Serbian Latin table in the same key shape as the English one. A key missing here does not
    /// fail: Get falls through to the English text. For example, a newly added English key shows in
    /// English to sr-latn users until a matching entry is added here. Templates keep the same {0}
    /// placeholder as their English pair, even when the sentence is reordered, as in
    /// collection.empty, so one format argument fits either language.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SrLatn =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["consent.approval_needed"] = "Ovo zahteva vaše odobrenje pre učitavanja.",
            ["consent.review"] = "Pregledaj",
            ["nav.skip_to_content"] = "Preskoči na glavni sadržaj",
            ["nav.home"] = "Početna",
            ["nav.admin"] = "Administracija",
            ["nav.switch_to"] = "Prebaci na",
            ["nav.configure_in_settings"] = "Podesite u podešavanjima",
            ["nav.focus_workspace"] = "Radni prostor",
            ["nav.landscape"] = "Pregled", ["nav.landscape_desc"] = "sesije",
            ["nav.inbox"] = "Prijemno sanduče", ["nav.inbox_desc"] = "trijaža",
            ["nav.continuum"] = "Kontinuum", ["nav.continuum_desc"] = "sačuvan rad",
            ["nav.administration"] = "Administracija",
            ["nav.notifications"] = "Obaveštenja",
            ["nav.my_connections"] = "Moje veze",
            ["nav.my_preferences"] = "Moja podešavanja",
            ["nav.sign_out"] = "Odjava", ["nav.sign_in"] = "Prijava",
            ["nav.agent_sessions"] = "Agentske sesije", ["nav.apps"] = "Aplikacije",
            ["nav.open_navigation"] = "Otvori navigaciju",
            ["nav.close_navigation"] = "Zatvori navigaciju",
            ["nav.switch_scope"] = "Promena radnog prostora",
            ["banner.otp_not_configured"] =
                "OTP verifikacija nije podešena — neke operacije će biti blokirane.",
            ["action.save"] = "Sačuvaj",
            ["action.saving"] = "Čuvanje…",
            ["action.add"] = "Dodaj",
            ["action.end"] = "Završi",
            ["action.cancel"] = "Otkaži",
            ["action.disconnect"] = "Prekini vezu",
            ["action.refresh"] = "Osveži",
            ["me.preferences_title"] = "Moja podešavanja",
            ["me.preferences_meta"] = "Kako vam se ovaj radni prostor obraća. Vaš izbor, na svakom uređaju na koji se prijavite.",
            ["me.crumb_you"] = "Vi",
            ["me.language"] = "Jezik",
            ["me.language_user_choice"] = "Sami ste izabrali ovaj jezik.",
            ["me.language_tenant_default"] = "Pratite podrazumevani jezik svoje organizacije.",
            ["me.language_platform_floor"] = "Pratite podrazumevani jezik platforme (engleski).",
            ["me.language_use_org_default"] = "Koristi podrazumevani jezik organizacije",
            ["me.language_follow_org_hint"] = "Poništite svoj izbor i pratite podrazumevani jezik organizacije",
            ["me.example"] = "Primer",
            ["error.INVALID_INPUT"] = "Neispravan unos",
            ["error.MISSING_PARAMETER"] = "Nedostaje obavezan podatak",
            ["error.NOT_FOUND"] = "Nije pronađeno",
            ["error.CONFLICT"] = "U sukobu sa postojećim podacima",
            ["error.OCC_CONFLICT"] = "Neko je u međuvremenu izmenio ovaj zapis — osvežite i pokušajte ponovo",
            ["error.IN_USE"] = "Još je u upotrebi — ne može se ukloniti",
            ["error.NOT_EDITABLE"] = "Ovo se ne može menjati",
            ["error.TYPE_MISMATCH"] = "Pogrešna vrsta podatka",
            ["error.VALIDATION_FAILED"] = "Provera podataka nije prošla",
            ["error.UNKNOWN_ACTION"] = "Nepoznata radnja",
            ["error.NOT_CONNECTED"] = "Niste povezani",
            ["error.NOT_SUPPORTED"] = "Nije podržano",
            ["error.NOT_IMPLEMENTED"] = "Nije implementirano",
            ["error.STORAGE_UNAVAILABLE"] = "Skladište podataka trenutno nije dostupno",
            ["error.CREDENTIALS_NOT_CONFIGURED"] = "Pristupni podaci nisu podešeni",
            ["error.CONSENT_REQUIRED"] = "Potrebna je vaša saglasnost",
            ["error.PLUGIN_ERROR"] = "Dodatak je prijavio grešku",
            ["error.EXECUTION_ERROR"] = "Operacija je neočekivano prekinuta",
            ["error.CANCELLED"] = "Otkazano",
            ["error.OPERATION_NOT_SUPPORTED"] = "Ova operacija nije podržana",
            ["error.PLUGIN_NOT_FOUND"] = "Dodatak nije dostupan",
            ["collection.occ_conflict"] =
                "Neko drugi je izmenio ovaj red dok je bio otvoren kod vas. Zatvorite ga i otvorite ponovo da vidite njihovu verziju.",
            ["collection.add_title"] = "Dodaj — {0}",
            ["collection.edit_title"] = "Izmeni — {0}",
            ["collection.end_title"] = "Završi — {0}",
            ["collection.empty"] = "Još nema stavki: {0}.",
            ["collection.empty_hint"] = "Dodajte prvu dugmetom „Dodaj“.",
            ["collection.remove_title"] = "Ukloni — {0}",
            ["collection.remove_confirm"] =
                "Ukloniti „{0}“? Ovo briše red — ako samo više nije aktuelan, izmenite ga umesto toga.",
            ["collection.remove"] = "Ukloni",
            ["collection.end_failed"] = "Red nije mogao biti završen.",
        };

    /// <summary>All built-in catalogs, by app language code — what the
    /// language-info payload ships for offline/client-side chrome.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> All =>
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["en"] = En,
            ["sr-latn"] = SrLatn,
        };

    /// <summary>
    /// Resolves one string in two dictionary lookups at most, with no culture parsing. The lang
    /// argument must already be a catalog code such as "en" or "sr-latn"; any other code, for
    /// example "de", reads the English table.
    /// </summary>
    public static string Get(string lang, string key)
    {
        // The language test is an exact ordinal string comparison, so "sr-Latn", "sr" or "sr-latn
        // " all skip the Serbian table and read English. A null lang just fails the comparison,
        // but a null key makes the dictionary lookup throw ArgumentNullException.
        if (lang == "sr-latn" && SrLatn.TryGetValue(key, out var v)) return v;
        // GetValueOrDefault with the key as the default means an unknown key comes back unchanged.
        // For example, Get("sr-latn", "nav.unknown") misses both tables and returns "nav.unknown",
        // which shows on screen in place of blank text. Callers such as an error mapper can
        // compare the result with the key they passed to tell a miss from a hit.
        return En.GetValueOrDefault(key, key);
    }
}
