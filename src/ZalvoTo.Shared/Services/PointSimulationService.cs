/*
 * Simulates a points wallet for AI usage, with one JSON state per signed-in user, or one shared
 * anonymous state, kept in browser storage. Every public operation resolves the current access
 * scope from the Supabase session and an admin allowlist table. It then loads or reuses the cached
 * state for that scope, changes it, and saves it, which normalizes it, writes it back and raises
 * StateChanged with a copy. Grants require admin rights; spends are checked against balance minus
 * reserved unless billing is disabled; estimates price a request from the stored policy. Older
 * single-key state is migrated into a per-user key when a scope has no stored state yet.
 */
using ZalvoTo.Shared.Models;
using System.Globalization;
using System.Text.Json;
using StaticUserModels = ZalvoTo.Shared.Models.Supabase;

namespace ZalvoTo.Shared.Services;

public sealed class PointSimulationService
{
    /// <summary>
    /// Storage keys are this prefix plus ".anon" or ".user." and a sanitized user id, so each
    /// signed-in user has separate state.
    /// </summary>
    private const string StorageKeyPrefix = "zalvoto.pointSimulation.v2";
    /// <summary>
    /// Single shared key read only by TryMigrateLegacyStateAsync, as a fallback when a scope has
    /// nothing stored under its own key.
    /// </summary>
    private const string LegacyStorageKey = "zalvoto.pointSimulation.v1";
    /// <summary>
    /// Seed grant for admin scopes; it also replaces a non-positive InitialGrantPoints whenever an
    /// admin state is loaded.
    /// </summary>
    private const int DefaultAdminInitialGrantPoints = 10000;
    /// <summary>
    /// Ledger cap: ApplyDelta and NormalizeState keep only the newest 160 entries.
    /// </summary>
    private const int MaxLedgerEntries = 160;
    private readonly BrowserStorageService _storage;
    /// <summary>
    /// When null, every scope resolves to anonymous and non-admin.
    /// </summary>
    private readonly Supabase.Client? _supabase;
    /// <summary>
    /// The cached state is reused only while _stateStorageKey equals the current scope's key, so a
    /// change of signed-in user forces a reload.
    /// </summary>
    private PointSimulationState? _state;
    private string? _stateStorageKey;

    public PointSimulationService(BrowserStorageService storage, Supabase.Client? supabase = null)
    {
        _storage = storage;
        _supabase = supabase;
    }

    /// <summary>
    /// Handlers receive a clone, so changing it cannot alter the cached state.
    /// </summary>
    public event Action<PointSimulationState>? StateChanged;

    public async Task<bool> CanGrantAsync()
    {
        var scope = await ResolveCurrentScopeAsync();
        return scope.IsAdmin;
    }

    /// <summary>
    /// Returns a deep copy, so edits to it are not persisted.
    /// </summary>
    public async Task<PointSimulationState> GetStateAsync()
    {
        return CloneState(await GetMutableStateAsync());
    }

    /// <summary>
    /// Only the policy is read, but a cache miss in GetMutableStateAsync still writes the loaded
    /// state back to storage.
    /// </summary>
    public async Task<PointUsageEstimate> EstimateAsync(
        string prompt,
        GlobalAiInputMode mode,
        bool includeContextPack = false,
        string? reasoningEffort = null)
    {
        var state = await GetMutableStateAsync();
        return BuildEstimate(state.Policy, prompt, mode, includeContextPack, reasoningEffort);
    }

    public async Task<bool> CanSpendAsync(int points)
    {
        var state = await GetMutableStateAsync();
        // Disabled billing accepts any amount. Otherwise the limit is balance minus reserved, not
        // the raw balance.
        return state.BillingMode == PointBillingMode.Disabled || points <= GetAvailableBalance(state);
    }

    public async Task<PointSimulationLedgerEntry> GrantAsync(
        int points,
        string reason,
        string provider = "simulator",
        string? providerRef = null,
        string? note = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        decimal? amountUsd = null)
    {
        // Validation runs before scope resolution, so bad input throws without an allowlist query.
        if (points <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(points), "Grant points must be greater than zero.");
        }

        var scope = await ResolveCurrentScopeAsync();
        EnsureGrantAccess(scope);

        // The scope already resolved is passed on, so the admin check and the loaded state use the
        // same storage key.
        var state = await GetMutableStateAsync(scope);
        var entry = ApplyDelta(state, points, reason, provider, providerRef, note, metadata, amountUsd);
        await SaveStateAsync(state);
        return CloneLedgerEntry(entry);
    }

    public async Task<PointSimulationLedgerEntry> GrantUsdPurchaseAsync(
        decimal amountUsd,
        string reason = "fake_purchase",
        string provider = "simulator",
        string? providerRef = null,
        string? note = null,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        if (amountUsd <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(amountUsd), "USD amount must be greater than zero.");
        }

        var scope = await ResolveCurrentScopeAsync();
        EnsureGrantAccess(scope);

        var state = await GetMutableStateAsync(scope);
        // Points are rounded up. With UsdPerPoint 0.01, $1.234 gives 123.4, which becomes 124
        // points.
        var points = ConvertUsdToPoints(state.Policy, amountUsd);
        var enriched = EnrichUsdMetadata(metadata, amountUsd, state.Policy.UsdPerPoint);
        var entry = ApplyDelta(state, points, reason, provider, providerRef, note, enriched, amountUsd);
        await SaveStateAsync(state);
        return CloneLedgerEntry(entry);
    }

    public async Task<PointSpendResult> SpendAsync(
        int points,
        string reason,
        string provider = "simulator",
        string? providerRef = null,
        string? note = null,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        var state = await GetMutableStateAsync();
        // Negative requests are clamped to zero, which then takes the no-charge path below without
        // touching the ledger or storage.
        points = Math.Max(0, points);

        if (state.BillingMode == PointBillingMode.Disabled || points == 0)
        {
            return PointSpendResult.Disabled(points, state.Wallet.Balance);
        }

        var available = GetAvailableBalance(state);
        // A shortfall returns a failed result instead of throwing, and the state is left
        // unchanged.
        if (points > available)
        {
            return new PointSpendResult
            {
                Success = false,
                Charged = false,
                PointsRequested = points,
                Balance = state.Wallet.Balance,
                Message = $"Insufficient points. Required {points.ToString("N0", CultureInfo.InvariantCulture)}P, available {available.ToString("N0", CultureInfo.InvariantCulture)}P."
            };
        }

        // The ledger entry stores the USD value of the debit at the current rate, e.g. 250 points
        // at 0.002 gives 0.5.
        var entry = ApplyDelta(state, -points, reason, provider, providerRef, note, metadata, ConvertPointsToUsd(state.Policy, points));
        await SaveStateAsync(state);

        return new PointSpendResult
        {
            Success = true,
            Charged = true,
            PointsRequested = points,
            Balance = state.Wallet.Balance,
            Message = "Charged",
            LedgerEntry = CloneLedgerEntry(entry)
        };
    }

    public async Task SetBillingModeAsync(PointBillingMode billingMode)
    {
        var state = await GetMutableStateAsync();
        // No admin check applies here, unlike grants.
        state.BillingMode = billingMode;
        await SaveStateAsync(state);
    }

    public async Task UpdatePolicyAsync(PointPricingSimulationPolicy policy)
    {
        var state = await GetMutableStateAsync();
        // The caller's object is cloned before normalizing, so later edits to it do not reach the
        // stored policy, and out-of-range values are clamped.
        state.Policy = NormalizePolicy(ClonePolicy(policy));
        await SaveStateAsync(state);
    }

    public async Task ResetAsync(bool seedInitialGrant = true)
    {
        var scope = await ResolveCurrentScopeAsync();
        // Reset discards the ledger, wallet, policy and billing mode for this scope. For
        // non-admins seedInitialGrant is ignored and auto-seed stays off.
        var state = CreateDefaultState(scope.IsAdmin);
        var shouldSeed = seedInitialGrant && scope.IsAdmin;
        state.AutoSeedEnabled = shouldSeed;
        NormalizeState(state);

        if (shouldSeed && state.InitialGrantPoints > 0)
        {
            ApplyDelta(
                state,
                state.InitialGrantPoints,
                "initial_grant",
                "simulator",
                "initial-seed",
                "Initial developer simulation grant",
                new Dictionary<string, string>
                {
                    ["source"] = "reset",
                    ["currency"] = "USD",
                    ["usd_per_point"] = state.Policy.UsdPerPoint.ToString(CultureInfo.InvariantCulture)
                },
                ConvertPointsToUsd(state.Policy, state.InitialGrantPoints));
        }

        // The key is passed explicitly so the reset state is written under the scope just
        // resolved, not a previously cached key.
        await SaveStateAsync(state, scope.StorageKey);
    }

    /// <summary>
    /// Lookup order is the cached state for the same key, then stored JSON, then migrated legacy
    /// state, then defaults. The result is normalized, scope rules are applied, an admin state may
    /// be auto-seeded, and it is cached and saved even when nothing changed.
    /// </summary>
    private async Task<PointSimulationState> GetMutableStateAsync(AccessScope? requestedScope = null)
    {
        var scope = requestedScope ?? await ResolveCurrentScopeAsync();

        if (_state is not null && StringComparer.Ordinal.Equals(_stateStorageKey, scope.StorageKey))
        {
            return _state;
        }

        var state = await _storage.GetJsonAsync<PointSimulationState>(scope.StorageKey)
                    ?? await TryMigrateLegacyStateAsync(scope.IsAdmin)
                    ?? CreateDefaultState(scope.IsAdmin);

        NormalizeState(state);
        ApplyScopeAccessPolicy(state, scope.IsAdmin);

        // The empty-ledger and zero-balance checks stop the seed from repeating, because the seed
        // itself adds a ledger entry and a positive balance.
        if (scope.IsAdmin && state.AutoSeedEnabled && state.Ledger.Count == 0 && state.Wallet.Balance <= 0 && state.InitialGrantPoints > 0)
        {
            ApplyDelta(
                state,
                state.InitialGrantPoints,
                "initial_grant",
                "simulator",
                "initial-seed",
                "Initial developer simulation grant",
                new Dictionary<string, string>
                {
                    ["source"] = "auto_seed",
                    ["currency"] = "USD",
                    ["usd_per_point"] = state.Policy.UsdPerPoint.ToString(CultureInfo.InvariantCulture)
                },
                ConvertPointsToUsd(state.Policy, state.InitialGrantPoints));
        }

        _state = state;
        _stateStorageKey = scope.StorageKey;
        await SaveStateAsync(state, scope.StorageKey);
        return _state;
    }

    /// <summary>
    /// Normalization replaces the ledger with fresh clones, so entries returned earlier by
    /// ApplyDelta are detached from the saved list. Without an explicit key the cached key is used,
    /// and the scope is resolved only when no key is cached yet.
    /// </summary>
    private async Task SaveStateAsync(PointSimulationState state, string? storageKey = null)
    {
        NormalizeState(state);
        _state = state;
        _stateStorageKey = string.IsNullOrWhiteSpace(storageKey)
            ? _stateStorageKey ?? (await ResolveCurrentScopeAsync()).StorageKey
            : storageKey;
        await _storage.SetJsonAsync(_stateStorageKey, state);
        StateChanged?.Invoke(CloneState(state));
    }

    private async Task<AccessScope> ResolveCurrentScopeAsync()
    {
        // A missing client, session or blank user id gives the shared anonymous, non-admin scope.
        // Otherwise admin status is queried again on every call.
        var user = _supabase?.Auth.CurrentSession?.User;
        if (user is null || string.IsNullOrWhiteSpace(user.Id))
        {
            return new AccessScope($"{StorageKeyPrefix}.anon", false);
        }

        var isAdmin = await IsAdminUserAsync(user.Email);
        return new AccessScope($"{StorageKeyPrefix}.user.{SanitizeStorageSegment(user.Id)}", isAdmin);
    }

    private async Task<bool> IsAdminUserAsync(string? email)
    {
        if (_supabase is null)
        {
            return false;
        }

        // Matching uses the trimmed, lower-cased email, so the allowlist must hold addresses in
        // that form to match.
        var normalizedEmail = NormalizeEmail(email);
        if (string.IsNullOrWhiteSpace(normalizedEmail))
        {
            return false;
        }

        try
        {
            var response = await _supabase
                .From<StaticUserModels.AdminAllowlistSupabaseDto>()
                .Where(x => x.Email == normalizedEmail)
                .Get();

            return response.Models.Count > 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PointSimulationService] Failed to resolve admin access for {normalizedEmail}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Billing mode and policy are copied for everyone. Wallet, ledger, auto-seed and grant amount
    /// are copied only for admins, so a non-admin starts with an empty wallet. Because the result
    /// is saved under the v2 key, each scope migrates at most once.
    /// </summary>
    private async Task<PointSimulationState?> TryMigrateLegacyStateAsync(bool isAdmin)
    {
        var legacyState = await _storage.GetJsonAsync<PointSimulationState>(LegacyStorageKey);
        if (legacyState is null)
        {
            return null;
        }

        NormalizeState(legacyState);
        var migrated = CreateDefaultState(isAdmin);
        migrated.BillingMode = legacyState.BillingMode;
        migrated.Policy = ClonePolicy(legacyState.Policy);

        if (isAdmin)
        {
            migrated.Wallet = new PointSimulationWallet
            {
                Balance = legacyState.Wallet.Balance,
                Reserved = legacyState.Wallet.Reserved,
                UpdatedAt = legacyState.Wallet.UpdatedAt
            };
            migrated.Ledger = legacyState.Ledger.Select(CloneLedgerEntry).ToList();
            migrated.AutoSeedEnabled = legacyState.AutoSeedEnabled;
            // A non-positive legacy grant amount falls back to the admin default.
            migrated.InitialGrantPoints = legacyState.InitialGrantPoints > 0
                ? legacyState.InitialGrantPoints
                : DefaultAdminInitialGrantPoints;
        }

        return migrated;
    }

    private static PointSimulationState CreateDefaultState(bool isAdmin)
    {
        var state = PointSimulationState.CreateDefault();
        // Only admin defaults enable auto-seeding and carry a positive grant amount.
        state.AutoSeedEnabled = isAdmin;
        state.InitialGrantPoints = isAdmin ? DefaultAdminInitialGrantPoints : 0;
        return state;
    }

    private static void ApplyScopeAccessPolicy(PointSimulationState state, bool isAdmin)
    {
        // Admins keep their wallet and ledger; only a non-positive grant amount is replaced by the
        // default.
        if (isAdmin)
        {
            state.InitialGrantPoints = state.InitialGrantPoints > 0
                ? state.InitialGrantPoints
                : DefaultAdminInitialGrantPoints;
            return;
        }

        state.AutoSeedEnabled = false;
        state.InitialGrantPoints = 0;
        // A non-admin state holding any balance, reserve or ledger entry is wiped on load, so a
        // non-admin scope always ends up with zero points here.
        if (state.Wallet.Balance > 0 || state.Wallet.Reserved > 0 || state.Ledger.Count > 0)
        {
            state.Wallet.Balance = 0;
            state.Wallet.Reserved = 0;
            // The timestamp changes only when something was actually cleared.
            state.Wallet.UpdatedAt = DateTimeOffset.UtcNow;
            state.Ledger.Clear();
        }
    }

    private static void EnsureGrantAccess(AccessScope scope)
    {
        if (!scope.IsAdmin)
        {
            throw new InvalidOperationException("Simulation point grants are restricted to admin accounts.");
        }
    }

    private static string NormalizeEmail(string? email)
    {
        // A null email becomes empty, which IsAdminUserAsync treats as non-admin.
        return (email ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static string SanitizeStorageSegment(string value)
    {
        // Only letters, digits, '-' and '_' survive, lower-cased: "AbC-12/x" becomes "abc-12x". An
        // id with none left maps to "anon", giving a ".user.anon" key distinct from ".anon".
        var sanitized = new string((value ?? string.Empty).Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "anon" : sanitized.ToLowerInvariant();
    }

    private readonly record struct AccessScope(string StorageKey, bool IsAdmin);

    /// <summary>
    /// Balance is floored at zero, so a debit larger than the balance records the full requested
    /// delta but a BalanceAfter of 0. Blank reason and provider get defaults, and a blank
    /// providerRef gets a random GUID. The entry goes first and the list is trimmed to the cap.
    /// </summary>
    private static PointSimulationLedgerEntry ApplyDelta(
        PointSimulationState state,
        int delta,
        string reason,
        string provider,
        string? providerRef,
        string? note,
        IReadOnlyDictionary<string, string>? metadata,
        decimal? amountUsd)
    {
        state.Wallet.Balance = Math.Max(0, state.Wallet.Balance + delta);
        state.Wallet.UpdatedAt = DateTimeOffset.UtcNow;

        var entry = new PointSimulationLedgerEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            CreatedAt = DateTimeOffset.UtcNow,
            Delta = delta,
            BalanceAfter = state.Wallet.Balance,
            Reason = string.IsNullOrWhiteSpace(reason) ? "adjustment" : reason.Trim(),
            Provider = string.IsNullOrWhiteSpace(provider) ? "simulator" : provider.Trim(),
            ProviderRef = string.IsNullOrWhiteSpace(providerRef) ? Guid.NewGuid().ToString("N") : providerRef.Trim(),
            Note = note?.Trim() ?? string.Empty,
            CurrencyCode = "USD",
            AmountUsd = amountUsd is null ? null : decimal.Round(Math.Max(0m, amountUsd.Value), 4),
            MetadataJson = metadata is null || metadata.Count == 0
                ? string.Empty
                : JsonSerializer.Serialize(metadata)
        };

        state.Ledger.Insert(0, entry);
        if (state.Ledger.Count > MaxLedgerEntries)
        {
            state.Ledger.RemoveRange(MaxLedgerEntries, state.Ledger.Count - MaxLedgerEntries);
        }

        return entry;
    }

    /// <summary>
    /// The estimate is base points plus rounded-up input points, output points for chat only,
    /// context-pack points and image or video points. Chat at "high" or "xhigh" effort applies the
    /// deep multiplier. The total is rounded up and floored at the minimum charge. Example: base 2,
    /// 10 prompt chars at 4 per point gives 3, 400 output chars at 20 per point gives 20, so raw is
    /// 25; times 1.5 gives 37.5, which becomes 38.
    /// </summary>
    private static PointUsageEstimate BuildEstimate(
        PointPricingSimulationPolicy policy,
        string? prompt,
        GlobalAiInputMode mode,
        bool includeContextPack,
        string? reasoningEffort)
    {
        policy = NormalizePolicy(policy);

        var promptCharacters = Math.Max(0, prompt?.Length ?? 0);
        var normalizedReasoning = AiReasoningEffort.Normalize(reasoningEffort, "medium");
        var estimatedOutputCharacters = mode == GlobalAiInputMode.Chat
            ? Math.Max(0, policy.DefaultEstimatedOutputChars)
            : 0;

        var basePoints = policy.BaseTextPoints;
        var inputPoints = DivideRoundUp(promptCharacters, policy.InputCharsPerPoint);
        var outputPoints = mode == GlobalAiInputMode.Chat
            ? DivideRoundUp(estimatedOutputCharacters, policy.OutputCharsPerPoint)
            : 0;
        var contextPoints = includeContextPack ? policy.ContextPackPoints : 0;
        var mediaPoints = mode switch
        {
            GlobalAiInputMode.Image => policy.ImageGenerationPoints,
            GlobalAiInputMode.Video => policy.VideoGenerationPoints,
            _ => 0
        };
        var multiplier = mode == GlobalAiInputMode.Chat && (normalizedReasoning == "high" || normalizedReasoning == "xhigh")
            ? policy.DeepModeMultiplier
            : 1m;
        var rawPoints = basePoints + inputPoints + outputPoints + contextPoints + mediaPoints;
        // The multiplier is applied after summing, so it scales every part, media and context
        // included.
        var estimatedPoints = Math.Max(policy.MinimumChargePoints, (int)Math.Ceiling(rawPoints * multiplier));

        return new PointUsageEstimate
        {
            Mode = mode,
            PromptCharacters = promptCharacters,
            EstimatedOutputCharacters = estimatedOutputCharacters,
            BasePoints = basePoints,
            InputPoints = inputPoints,
            OutputPoints = outputPoints,
            ContextPoints = contextPoints,
            MediaPoints = mediaPoints,
            Multiplier = multiplier,
            EstimatedPoints = estimatedPoints,
            LowPoints = Math.Max(policy.MinimumChargePoints, (int)Math.Floor(estimatedPoints * 0.75m)),
            HighPoints = Math.Max(policy.MinimumChargePoints, (int)Math.Ceiling(estimatedPoints * 1.25m)),
            IncludesContextPack = includeContextPack,
            ReasoningEffort = normalizedReasoning
        };
    }

    /// <summary>
    /// Non-positive values give 0, and the divisor is clamped to at least 1. Decimal division keeps
    /// the fraction before rounding up, so 10 over 4 gives 2.5, which becomes 3.
    /// </summary>
    private static int DivideRoundUp(int value, int divisor)
    {
        if (value <= 0)
        {
            return 0;
        }

        divisor = Math.Max(1, divisor);
        return (int)Math.Ceiling(value / (decimal)divisor);
    }

    private static int GetAvailableBalance(PointSimulationState state)
    {
        // Reserved is clamped first so a negative reserve cannot raise the available amount, and
        // the result is never negative.
        return Math.Max(0, state.Wallet.Balance - Math.Max(0, state.Wallet.Reserved));
    }

    /// <summary>
    /// Deserialized JSON may lack the wallet, ledger or policy, so these are created before use.
    /// Negative counts are clamped, null entries dropped, and entries sorted newest first by
    /// CreatedAt, capped and cloned into a new list.
    /// </summary>
    private static void NormalizeState(PointSimulationState state)
    {
        state.Wallet ??= new PointSimulationWallet();
        state.Ledger ??= [];

        state.Policy = NormalizePolicy(state.Policy ?? new PointPricingSimulationPolicy());
        state.Wallet.Balance = Math.Max(0, state.Wallet.Balance);
        state.Wallet.Reserved = Math.Max(0, state.Wallet.Reserved);
        state.InitialGrantPoints = Math.Max(0, state.InitialGrantPoints);
        state.Ledger = state.Ledger
            .Where(entry => entry is not null)
            .OrderByDescending(entry => entry.CreatedAt)
            .Take(MaxLedgerEntries)
            .Select(CloneLedgerEntry)
            .ToList();
    }

    /// <summary>
    /// Returns a new object with currency forced to USD. The divisors stay at least 1 to avoid
    /// division by zero, the multiplier at least 1 so deep mode never lowers a charge, and the
    /// minimum charge at least 1 so every estimate costs something.
    /// </summary>
    private static PointPricingSimulationPolicy NormalizePolicy(PointPricingSimulationPolicy policy)
    {
        return new PointPricingSimulationPolicy
        {
            BaseTextPoints = Math.Max(0, policy.BaseTextPoints),
            CurrencyCode = "USD",
            UsdPerPoint = Math.Max(0.000001m, policy.UsdPerPoint),
            InputCharsPerPoint = Math.Max(1, policy.InputCharsPerPoint),
            OutputCharsPerPoint = Math.Max(1, policy.OutputCharsPerPoint),
            DefaultEstimatedOutputChars = Math.Max(0, policy.DefaultEstimatedOutputChars),
            ContextPackPoints = Math.Max(0, policy.ContextPackPoints),
            ImageGenerationPoints = Math.Max(0, policy.ImageGenerationPoints),
            VideoGenerationPoints = Math.Max(0, policy.VideoGenerationPoints),
            DeepModeMultiplier = Math.Max(1m, policy.DeepModeMultiplier),
            MinimumChargePoints = Math.Max(1, policy.MinimumChargePoints)
        };
    }

    /// <summary>
    /// Deep copy, so the clone shares no wallet, ledger entry or policy object with the cached
    /// state.
    /// </summary>
    private static PointSimulationState CloneState(PointSimulationState state)
    {
        return new PointSimulationState
        {
            BillingMode = state.BillingMode,
            Wallet = new PointSimulationWallet
            {
                Balance = state.Wallet.Balance,
                Reserved = state.Wallet.Reserved,
                UpdatedAt = state.Wallet.UpdatedAt
            },
            Ledger = state.Ledger.Select(CloneLedgerEntry).ToList(),
            Policy = ClonePolicy(state.Policy),
            AutoSeedEnabled = state.AutoSeedEnabled,
            InitialGrantPoints = state.InitialGrantPoints
        };
    }

    private static PointSimulationLedgerEntry CloneLedgerEntry(PointSimulationLedgerEntry entry)
    {
        return new PointSimulationLedgerEntry
        {
            Id = entry.Id,
            CreatedAt = entry.CreatedAt,
            Delta = entry.Delta,
            BalanceAfter = entry.BalanceAfter,
            Reason = entry.Reason,
            Provider = entry.Provider,
            ProviderRef = entry.ProviderRef,
            Note = entry.Note,
            CurrencyCode = "USD",
            AmountUsd = entry.AmountUsd,
            MetadataJson = entry.MetadataJson
        };
    }

    private static PointPricingSimulationPolicy ClonePolicy(PointPricingSimulationPolicy policy)
    {
        return new PointPricingSimulationPolicy
        {
            CurrencyCode = "USD",
            UsdPerPoint = policy.UsdPerPoint,
            BaseTextPoints = policy.BaseTextPoints,
            InputCharsPerPoint = policy.InputCharsPerPoint,
            OutputCharsPerPoint = policy.OutputCharsPerPoint,
            DefaultEstimatedOutputChars = policy.DefaultEstimatedOutputChars,
            ContextPackPoints = policy.ContextPackPoints,
            ImageGenerationPoints = policy.ImageGenerationPoints,
            VideoGenerationPoints = policy.VideoGenerationPoints,
            DeepModeMultiplier = policy.DeepModeMultiplier,
            MinimumChargePoints = policy.MinimumChargePoints
        };
    }

    private static int ConvertUsdToPoints(PointPricingSimulationPolicy policy, decimal amountUsd)
    {
        // Rounds up and never grants less than 1 point, so even a tiny positive amount buys a
        // point.
        return Math.Max(1, (int)Math.Ceiling(amountUsd / Math.Max(0.000001m, policy.UsdPerPoint)));
    }

    private static decimal ConvertPointsToUsd(PointPricingSimulationPolicy policy, int points)
    {
        // Negative points count as zero and the result is rounded to four places: 10000 points at
        // 0.001 gives 10.
        return decimal.Round(Math.Max(0, points) * Math.Max(0.000001m, policy.UsdPerPoint), 4);
    }

    private static IReadOnlyDictionary<string, string> EnrichUsdMetadata(
        IReadOnlyDictionary<string, string>? metadata,
        decimal amountUsd,
        decimal usdPerPoint)
    {
        // Keys are copied case-insensitively, so a caller's "Currency" key is overwritten by the
        // "currency" value set below.
        var enriched = metadata is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase);

        enriched["currency"] = "USD";
        // Invariant formatting with up to four decimals for the amount and six for the rate; 12.5
        // becomes "12.5" with no trailing zeros.
        enriched["usd_amount"] = amountUsd.ToString("0.####", CultureInfo.InvariantCulture);
        enriched["usd_per_point"] = usdPerPoint.ToString("0.######", CultureInfo.InvariantCulture);

        return enriched;
    }
}
