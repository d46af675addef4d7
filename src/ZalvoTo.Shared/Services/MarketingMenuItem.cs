namespace ZalvoTo.Shared.Services;

/// <summary>
/// One bilingual marketing menu; each text accessor picks the Korean or English field via
/// MarketingNavigationCatalog.Korean, so any non-Korean language falls back to English.
/// </summary>
public sealed record MarketingMenuItem(
    string Id,
    string LabelKo,
    string LabelEn,
    string IconClass,
    string DescriptionKo,
    string DescriptionEn,
    string HintKo,
    string HintEn)
{
    public string Label(string language) => MarketingNavigationCatalog.Korean(language) ? LabelKo : LabelEn;
    public string Description(string language) => MarketingNavigationCatalog.Korean(language) ? DescriptionKo : DescriptionEn;
    public string Hint(string language) => MarketingNavigationCatalog.Korean(language) ? HintKo : HintEn;
}
