/*
 * Defines five purpose values; a default or unset CreativeStudioPurpose is General, because the
 * first member gets zero.
 */
namespace ZalvoTo.Shared.Services;

public enum CreativeStudioPurpose
{
    General,
    ProductPlan,
    MarketingCopy,
    ShortVideoScript,
    MarketingKit
}
