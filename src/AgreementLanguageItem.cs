namespace LandaLia
{
    /// <summary>
    /// Record equality needs both Language and DisplayName to match; ToString prints both.
    /// </summary>
    internal sealed record AgreementLanguageItem(AgreementLanguage Language, string DisplayName);
}
