/*
 * Holds one agent's working state in memory and rebuilds that state from its saved snapshot form.
 * AgentMindState is the live, mutable object, and Clone gives a copy whose lists can be changed on
 * their own. FromSnapshot rebuilds a state from an AgentMindStateSnapshot and repairs missing
 * lists, out-of-range scores, negative counters and unparseable times on the way in. The two
 * classes match field by field, except that the snapshot keeps the reflection time as a string.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>
/// The working mind of one fleet agent: mission, intent and focus, the scored progress,
/// survival and profit estimates, the capped memory lists and the replan/stretch budgets.
/// </summary>
public sealed class AgentMindState
{
    public string Mission { get; set; } = string.Empty;
    public string? CurrentIntent { get; set; }
    public string? CurrentFocus { get; set; }
    public string? CurrentDecisionRationale { get; set; }
    public string? PreferredToolLoop { get; set; }
    public List<string> ActiveIntentions { get; set; } = [];
    public List<string> WorkingMemory { get; set; } = [];
    public List<string> Blockers { get; set; } = [];
    public List<string> OpenLoops { get; set; } = [];
    public List<string> NextActions { get; set; } = [];
    public List<string> LearnedFacts { get; set; } = [];
    public List<string> FailurePatterns { get; set; } = [];
    public List<string> Constraints { get; set; } = [];
    public List<Guid> ArtifactNodeIds { get; set; } = [];
    public double MissionProgress { get; set; }
    /// <summary>
    /// Survival starts at 1, the top of the range Clamp01 allows, while the other scores start at
    /// 0. FromSnapshot keeps this by turning a saved value of 0 or below back into 1.
    /// </summary>
    public double SurvivalScore { get; set; } = 1d;
    public double ProfitScore { get; set; }
    public string? LastReflectionSummary { get; set; }
    public DateTime? LastReflectionAtUtc { get; set; }
    public int ReflectionCount { get; set; }
    public int AutoReplanCount { get; set; }
    /// <summary>
    /// The Count fields record how many replans and stretch passes were used, and the Max fields
    /// cap them. FromSnapshot keeps MaxAutoReplans at 1 or more but lets MaxStretchPasses be 0.
    /// </summary>
    public int MaxAutoReplans { get; set; } = 2;
    public int StretchPassCount { get; set; }
    public int MaxStretchPasses { get; set; } = 1;

    /// <summary>
    /// Keeps a score within 0 to 1 and maps NaN to 0, because Math.Clamp passes NaN through
    /// unchanged. For example, 1.4 gives 1 and -0.2 gives 0.
    /// </summary>
    public static double Clamp01(double value) => double.IsNaN(value) ? 0d : Math.Clamp(value, 0d, 1d);

    /// <summary>A deep copy: the lists are new lists, so changing the copy leaves this state alone.</summary>
    public AgentMindState Clone() => new()
    {
        Mission = Mission,
        CurrentIntent = CurrentIntent,
        CurrentFocus = CurrentFocus,
        CurrentDecisionRationale = CurrentDecisionRationale,
        PreferredToolLoop = PreferredToolLoop,
        ActiveIntentions = [.. ActiveIntentions],
        WorkingMemory = [.. WorkingMemory],
        Blockers = [.. Blockers],
        OpenLoops = [.. OpenLoops],
        NextActions = [.. NextActions],
        LearnedFacts = [.. LearnedFacts],
        FailurePatterns = [.. FailurePatterns],
        Constraints = [.. Constraints],
        ArtifactNodeIds = [.. ArtifactNodeIds],
        MissionProgress = MissionProgress,
        SurvivalScore = SurvivalScore,
        ProfitScore = ProfitScore,
        LastReflectionSummary = LastReflectionSummary,
        LastReflectionAtUtc = LastReflectionAtUtc,
        ReflectionCount = ReflectionCount,
        AutoReplanCount = AutoReplanCount,
        MaxAutoReplans = MaxAutoReplans,
        StretchPassCount = StretchPassCount,
        MaxStretchPasses = MaxStretchPasses
    };

    /// <summary>Restores a mind from its saved snapshot; a null snapshot gives a fresh mind.</summary>
    public static AgentMindState FromSnapshot(AgentMindStateSnapshot? snapshot)
    {
        // A missing snapshot gives the same defaults as a new object: an empty mission and empty
        // lists, survival 1, two replans and one stretch pass allowed.
        if (snapshot == null)
        {
            return new AgentMindState();
        }

        // Each list is copied into a new list, so the state shares no list with the snapshot, and
        // a null list becomes empty. Scores go through Clamp01, except that a survival score of 0
        // or below becomes 1: a saved -0.3 restores as 1, 1.7 as 1 and 0.4 as 0.4. The time string
        // is parsed with RoundtripKind so a saved UTC value comes back as UTC, and text that does
        // not parse gives null. Counters below 0 become 0, and a MaxAutoReplans below 1 becomes 1.
        return new AgentMindState
        {
            Mission = snapshot.Mission ?? string.Empty,
            CurrentIntent = snapshot.CurrentIntent,
            CurrentFocus = snapshot.CurrentFocus,
            CurrentDecisionRationale = snapshot.CurrentDecisionRationale,
            PreferredToolLoop = snapshot.PreferredToolLoop,
            ActiveIntentions = [.. snapshot.ActiveIntentions ?? []],
            WorkingMemory = [.. snapshot.WorkingMemory ?? []],
            Blockers = [.. snapshot.Blockers ?? []],
            OpenLoops = [.. snapshot.OpenLoops ?? []],
            NextActions = [.. snapshot.NextActions ?? []],
            LearnedFacts = [.. snapshot.LearnedFacts ?? []],
            FailurePatterns = [.. snapshot.FailurePatterns ?? []],
            Constraints = [.. snapshot.Constraints ?? []],
            ArtifactNodeIds = [.. snapshot.ArtifactNodeIds ?? []],
            MissionProgress = Clamp01(snapshot.MissionProgress),
            SurvivalScore = snapshot.SurvivalScore <= 0d ? 1d : Clamp01(snapshot.SurvivalScore),
            ProfitScore = Clamp01(snapshot.ProfitScore),
            LastReflectionSummary = snapshot.LastReflectionSummary,
            LastReflectionAtUtc = DateTime.TryParse(snapshot.LastReflectionAtUtc, null, global::System.Globalization.DateTimeStyles.RoundtripKind, out var reflectedAt) ? reflectedAt : null,
            ReflectionCount = Math.Max(0, snapshot.ReflectionCount),
            AutoReplanCount = Math.Max(0, snapshot.AutoReplanCount),
            MaxAutoReplans = Math.Max(1, snapshot.MaxAutoReplans),
            StretchPassCount = Math.Max(0, snapshot.StretchPassCount),
            MaxStretchPasses = Math.Max(0, snapshot.MaxStretchPasses)
        };
    }
}

/// <summary>
/// The saved form of an AgentMindState inside a fleet snapshot (times as round-trip strings).
/// </summary>
public sealed class AgentMindStateSnapshot
{
    public string Mission { get; set; } = string.Empty;
    public string? CurrentIntent { get; set; }
    public string? CurrentFocus { get; set; }
    public string? CurrentDecisionRationale { get; set; }
    public string? PreferredToolLoop { get; set; }
    public List<string> ActiveIntentions { get; set; } = [];
    public List<string> WorkingMemory { get; set; } = [];
    public List<string> Blockers { get; set; } = [];
    public List<string> OpenLoops { get; set; } = [];
    public List<string> NextActions { get; set; } = [];
    public List<string> LearnedFacts { get; set; } = [];
    public List<string> FailurePatterns { get; set; } = [];
    public List<string> Constraints { get; set; } = [];
    public List<Guid> ArtifactNodeIds { get; set; } = [];
    public double MissionProgress { get; set; }
    /// <summary>
    /// Defaults match AgentMindState, so a snapshot with only some fields set restores to the same
    /// starting values.
    /// </summary>
    public double SurvivalScore { get; set; } = 1d;
    public double ProfitScore { get; set; }
    public string? LastReflectionSummary { get; set; }
    /// <summary>
    /// Kept as text. FromSnapshot parses it with RoundtripKind and turns text it cannot parse into
    /// a null time.
    /// </summary>
    public string? LastReflectionAtUtc { get; set; }
    public int ReflectionCount { get; set; }
    public int AutoReplanCount { get; set; }
    public int MaxAutoReplans { get; set; } = 2;
    public int StretchPassCount { get; set; }
    public int MaxStretchPasses { get; set; } = 1;
}
