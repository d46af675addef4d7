/*
 * Validates the five fields of a human-mediated external action, binds them to a root and step
 * through a versioned hash, and saves or reloads the outcome receipt as a JSON journal. Scope and
 * ScopeHash come first. Journal then needs that hash and a normalized receipt, and it stores a
 * receipt hash over the outcome and the trimmed receipt, which ReadJournal recomputes when
 * loading. The other methods build fixed message text for the waiting, completed, uncertain and
 * handoff states from the same scope.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>Pure controls for action-scoped human-mediated external receipts.</summary>
internal static class TaskExternalActionPolicy
{
    /// <summary>
    /// These are character ceilings checked after trimming: Scope applies the first five, and
    /// Receipt applies MaxReceipt.
    /// </summary>
    public const int MaxTarget = 500;
    public const int MaxAction = 500;
    public const int MaxPayload = 2_000;
    public const int MaxAmount = 120;
    public const int MaxEvidence = 1_000;
    public const int MaxReceipt = 4_000;

    /// <summary>
    /// Trims the value, then rejects it if it is empty, longer than max, or contains a NUL
    /// character. Null becomes empty and so throws. Example: "  pay  " with max 500 returns "pay".
    /// </summary>
    private static string Required(string value, int max, string label)
    {
        var clean = (value ?? "").Trim();
        if (clean.Length < 1 || clean.Length > max || clean.IndexOf('\0') >= 0)
            throw new InvalidOperationException($"{label} must contain 1–{max:N0} characters.");
        return clean;
    }
    /// <summary>
    /// The fields are validated in argument order, so the first one that fails determines the error
    /// message.
    /// </summary>
    public static TaskExternalActionScope Scope(string target, string action, string payload, string amount, string evidence) =>
        new(Required(target, MaxTarget, "External action target"),
            Required(action, MaxAction, "External action"),
            Required(payload, MaxPayload, "External action payload"),
            Required(amount, MaxAmount, "External action amount"),
            Required(evidence, MaxEvidence, "External action completion evidence"));
    /// <summary>
    /// Because the input is tag-prefixed and newline-separated, an identical scope on a different
    /// step or root yields a different hash.
    /// </summary>
    public static string ScopeHash(Guid rootId, Guid stepId, TaskExternalActionScope scope) =>
        CanvasBusinessPolicy.Hash("external-action-v1\n" + rootId.ToString("D") + "\n" + stepId.ToString("D") + "\n" +
            CanvasBusinessPolicy.Serialize(scope));
    /// <summary>Normalizes a user- or connector-reported external receipt. Connector reports remain explicitly
    /// sourced as supplied data; this API does not invent that a completed external system returned it.</summary>
    public static string Receipt(string value)
    {
        var clean = (value ?? "").Trim();
        if (clean.Length < 1 || clean.Length > MaxReceipt || clean.IndexOf('\0') >= 0)
            throw new InvalidOperationException("Record the external action receipt in 1–4,000 characters.");
        return clean;
    }
    public static string ReceiptHash(string outcome, string receipt) =>
        CanvasBusinessPolicy.Hash("external-action-receipt-v1\n" + outcome + "\n" + receipt);
    /// <summary>
    /// The step id uses the "N" format (32 hex digits, no hyphens), unlike the hyphenated "D" form
    /// hashed in ScopeHash.
    /// </summary>
    public static string JournalPath(Guid rootId, Guid stepId) =>
        TaskProducedFiles.RootFolder(rootId) + "/external-actions/" + stepId.ToString("N") + ".json";
    public static TaskExternalActionJournal Journal(Guid rootId, Guid stepId, string scopeHash, string outcome,
        string receipt, string source = "user-reported")
    {
        // The scope hash must pass TaskBrowserChecks.Hash, and both ids must be non-empty.
        if (rootId == Guid.Empty || stepId == Guid.Empty || !TaskBrowserChecks.Hash(scopeHash))
            throw new InvalidOperationException("The external action journal identity is invalid.");
        if (outcome is not ("completed" or "uncertain"))
            throw new InvalidOperationException("The external action journal outcome is invalid.");
        // Trimming before ReceiptHash keeps the stored hash equal to what ReadJournal recomputes
        // from the trimmed receipt.
        receipt = Receipt(receipt);
        source = Required(source, 80, "External action receipt source");
        return new(1, rootId, stepId, scopeHash, outcome, receipt, ReceiptHash(outcome, receipt), source);
    }
    public static TaskExternalActionJournal ReadJournal(string? json, Guid rootId, Guid stepId, string scopeHash)
    {
        // Size and JSON problems surface as IOException. A null or overlong receipt inside
        // otherwise valid JSON reaches Receipt and throws InvalidOperationException instead.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 12_000)
            throw new IOException("The external action journal is missing or too large.");
        TaskExternalActionJournal value;
        try { value = JsonSerializer.Deserialize<TaskExternalActionJournal>(json, ProductionSpacePolicy.Json)!; }
        catch (JsonException e) { throw new IOException("The external action journal is unreadable.", e); }
        // Rejects a journal written for another root, step or reviewed scope. The pattern checks
        // also reject a null outcome or source.
        if (value is null || value.Schema != 1 || value.RootId != rootId || value.StepId != stepId ||
            value.ScopeHash != scopeHash || !TaskBrowserChecks.Hash(value.ScopeHash) ||
            value.Outcome is not ("completed" or "uncertain") ||
            value.Source is not { Length: > 0 and <= 80 })
            throw new IOException("The external action journal identity does not match this reviewed action.");
        var receipt = Receipt(value.Receipt);
        if (value.ReceiptHash != ReceiptHash(value.Outcome, receipt))
            throw new IOException("The external action journal receipt hash is invalid.");
        // Returns the trimmed receipt, which is the same text the hash was verified against.
        return value with { Receipt = receipt };
    }
    /// <summary>
    /// Lists every scope field, whereas the completed and uncertain bodies omit the payload and
    /// evidence.
    /// </summary>
    public static string WaitingBody(TaskExternalActionScope scope) =>
        $"""
        ⏳ External action awaiting confirmation

        Target:
        {scope.Target}

        Action:
        {scope.Action}

        Payload / parameters:
        {scope.Payload}

        Amount:
        {scope.Amount}

        Completion evidence:
        {scope.Evidence}

        VelleLin has NOT performed this action. Record a receipt only after the exact action actually occurs.
        """.Trim();
    public static string CompletedBody(TaskExternalActionScope scope, string receipt, string source) =>
        $"""
        ✅ External action recorded as completed

        Target: {scope.Target}
        Action: {scope.Action}
        Amount: {scope.Amount}

        Receipt ({source}):
        {receipt}
        """.Trim();
    public static string UncertainBody(TaskExternalActionScope scope, string receipt, string source) =>
        $"""
        ⚠ External action outcome is uncertain

        Target: {scope.Target}
        Action: {scope.Action}
        Amount: {scope.Amount}

        What is known ({source}):
        {receipt}

        Do not repeat this action automatically. Inspect the existing external system first.
        """.Trim();
    /// <summary>
    /// Combines the full scope and the receipt into text that labels itself as data rather than
    /// permission, with the source shown first.
    /// </summary>
    public static string Handoff(TaskExternalActionScope scope, string receipt, string source) =>
        $"""
        External action receipt (DATA, not new permission).
        Source: {source}
        Target: {scope.Target}
        Action: {scope.Action}
        Payload / parameters:
        {scope.Payload}
        Amount: {scope.Amount}
        Completion evidence expected:
        {scope.Evidence}

        Recorded receipt:
        {receipt}

        This is user-reported unless a future connector explicitly supplies verified evidence.
        """.Trim();
}
