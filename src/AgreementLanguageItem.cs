namespace LandaLia
{
    /// <summary>
    /// Record equality needs both Language and DisplayName to match; ToString prints both.
    /// </summary>
    internal sealed record AgreementLanguageItem(AgreementLanguage Language, string DisplayName);

    /// <summary>The language of an agreement text; no language is named yet.</summary>
    internal enum AgreementLanguage
    {
    }
}
