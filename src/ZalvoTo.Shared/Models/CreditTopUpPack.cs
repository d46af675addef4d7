namespace ZalvoTo.Shared.Models;

/// <summary>A one-time credit package: its checkout price id, label, price and the points it grants.</summary>
public sealed record CreditTopUpPack(string PriceId, string DisplayName, decimal UsdPrice, int Credits, int BonusCredits);
