namespace ZalvoTo.Shared.Models;

/// <summary>The developer point simulator's wallet, ledger (newest first) and price policy.</summary>
public sealed class PointSimulationState
{
    public PointBillingMode BillingMode { get; set; } = PointBillingMode.Simulation;
    public PointSimulationWallet Wallet { get; set; } = new();
    public List<PointSimulationLedgerEntry> Ledger { get; set; } = [];
    public PointPricingSimulationPolicy Policy { get; set; } = new();
    public bool AutoSeedEnabled { get; set; }
    public int InitialGrantPoints { get; set; }

    public static PointSimulationState CreateDefault() => new();
}

public sealed class PointSimulationWallet
{
    public int Balance { get; set; }
    /// <summary>Points held for runs still in progress; they cannot be spent.</summary>
    public int Reserved { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class PointSimulationLedgerEntry
{
    public string Id { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>Positive for a grant, negative for a spend.</summary>
    public int Delta { get; set; }
    public int BalanceAfter { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string ProviderRef { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = "USD";
    public decimal? AmountUsd { get; set; }
    public string MetadataJson { get; set; } = string.Empty;
}

/// <summary>The simulator's price list: points per part of a request.</summary>
public sealed class PointPricingSimulationPolicy
{
    public string CurrencyCode { get; set; } = "USD";
    public decimal UsdPerPoint { get; set; } = 0.01m;
    public int BaseTextPoints { get; set; } = 2;
    public int InputCharsPerPoint { get; set; } = 4;
    public int OutputCharsPerPoint { get; set; } = 4;
    public int DefaultEstimatedOutputChars { get; set; } = 800;
    public int ContextPackPoints { get; set; } = 20;
    public int ImageGenerationPoints { get; set; } = 40;
    public int VideoGenerationPoints { get; set; } = 200;
    /// <summary>Applied to chat at "high" or "xhigh" reasoning.</summary>
    public decimal DeepModeMultiplier { get; set; } = 1.5m;
    public int MinimumChargePoints { get; set; } = 1;
}

public sealed class PointSpendResult
{
    public bool Success { get; set; }
    public bool Charged { get; set; }
    public int PointsRequested { get; set; }
    public int Balance { get; set; }
    public string Message { get; set; } = string.Empty;
    public PointSimulationLedgerEntry? LedgerEntry { get; set; }

    /// <summary>A request that costs nothing: billing is off or no points were asked for.</summary>
    public static PointSpendResult Disabled(int points, int balance) => new()
    {
        Success = true,
        Charged = false,
        PointsRequested = points,
        Balance = balance,
        Message = "No charge"
    };
}

/// <summary>A preview of what a request would cost, with a low-high range around the estimate.</summary>
public sealed class PointUsageEstimate
{
    public GlobalAiInputMode Mode { get; set; }
    public int PromptCharacters { get; set; }
    public int EstimatedOutputCharacters { get; set; }
    public int BasePoints { get; set; }
    public int InputPoints { get; set; }
    public int OutputPoints { get; set; }
    public int ContextPoints { get; set; }
    public int MediaPoints { get; set; }
    public decimal Multiplier { get; set; } = 1m;
    public int EstimatedPoints { get; set; }
    public int LowPoints { get; set; }
    public int HighPoints { get; set; }
    public bool IncludesContextPack { get; set; }
    public string ReasoningEffort { get; set; } = "medium";
}

public static class PointUsageEstimator
{
    /// <summary>The estimate shown before anything was estimated: the mode alone, at zero points.</summary>
    public static PointUsageEstimate Estimate(GlobalAiInputMode mode) => new() { Mode = mode };
}
