/*
 * Builds prompt text for an AI backend in two ways. The first downloads a knowledge base once: a
 * JSON manifest of file names is fetched, each listed file is appended to one cached string, and
 * later calls return that cache. The second builds a contextual prompt from fixed instructions,
 * optional plugin knowledge and the selected board nodes, kept within a token budget that counts
 * three characters as one token. The knowledge flag is set on every exit from initialization,
 * including failures, so a failed load is not retried by later calls. The three small classes at
 * the end are plain data holders for tool metadata and results.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalvoTo.Shared.System;

/// <summary>
/// 長期記憶システム (Long-term Memory System) - 単一責任版
/// 唯一の責任：プロンプトにキャンバス（文脈）を付与すること。
/// 
/// 設計原則：
/// 1. シンプルな文脈検出（キャンバスあり/なし、PDFあり/なしのみ）
/// 2. 曖昧さの排除（複数の解釈を作らない）
/// 3. 決定論的な動作（同じ入力は必ず同じ出力）
/// </summary>
public class MemorySystem
{
    // --- フィールド変更：スコープ作成者として ---
    private readonly IServiceProvider serviceProvider;

    // --- メソッド引数削除用：必要なサービスもスコープから取得する ---
    private readonly TokenService _tokenService; // TokenService を MemorySystem 内でも利用する場合

    private readonly LocalRagService _ragService;
    /// <summary>
    /// Base location for both the manifest and the knowledge files; each manifest entry is appended
    /// after a slash to form that file's address.
    /// </summary>
    private const string KnowledgeBaseUrl = "https://image.knowledge-store.example/ai-knowledge";
    private const string ManifestFileName = "knowledge-manifest.json";
    /// <summary>
    /// Becomes true on every exit path of InitializeAsync (success, empty manifest, fatal error),
    /// so once set no further fetch happens for this instance.
    /// </summary>
    private bool isInitialized = false;
    /// <summary>
    /// Stays empty when the manifest is missing or empty, holds the concatenated files after a
    /// load, and holds a fixed error marker after a fatal error.
    /// </summary>
    private string fullKnowledgeBaseContent = string.Empty;
    /// <summary>
    /// Guards only the second check of isInitialized; the fetch itself runs after the lock is
    /// released.
    /// </summary>
    private readonly object initializationLock = new object();

    // --- コンストラクタ TokenService をDI（AgentTool から渡された instance を使う） ---
    public MemorySystem(
        IServiceProvider serviceProvider,
        TokenService tokenService,  // <-- AgentTool から渡された唯一のインスタンスを受け取る
        LocalRagService ragService
    )
    {
        this.serviceProvider = serviceProvider;
        _tokenService = tokenService;
        _ragService = ragService;
    }
    /// <summary>
    /// Triggers the one-time load on first use, then returns the cached string; callers get an
    /// empty string when no manifest entries were found.
    /// </summary>
    public async Task<string> GetFullKnowledgeContextAsync()
    {
        if (!isInitialized)
        {
            await InitializeAsync(); // このメソッド内で構築・キャッシュされる
        }
        return fullKnowledgeBaseContent; // 構築済みのプロンプト文字列を返す
    }

    /// <summary>
    /// Fetches the manifest, then each listed file in order, using an HttpClient resolved from a
    /// fresh DI scope that is disposed when the method ends.
    /// </summary>
    private async Task InitializeAsync()
    {
        // 単一起動の前提では isInitialized を lock の中で再チェックする必要はほぼありませんが、
        // 安全のため簡単な二重チェックを残しても問題ありません（処理は初回のみ実行）。

        if (isInitialized) return;
        // The lock covers only this recheck, not the download below.
        lock (initializationLock)
        {
            if (isInitialized) return;
        }

        // --- コンストラクタで保存した serviceProvider からスコープ生成 ---
        using var scope = serviceProvider.CreateScope();

        // --- スコープから HttpClient を取得したいが、HttpClient は scope ではなく DI から取得されることが多いので代替処理 ---
        var httpClient = scope.ServiceProvider.GetRequiredService<HttpClient>();

        try
        {
            Console.WriteLine("[MemorySystem] Initialization started. Fetching knowledge manifest.");

            // --- manifestのURLはそのまま、取得には scope 内の httpClient を使う ---
            string manifestUrl = $"{KnowledgeBaseUrl}/{ManifestFileName}";
            // Remains null when the request or JSON parsing throws, because the inner catch
            // absorbs the exception and lets the empty-manifest branch handle it.
            List<string> knowledgeFileNames = null;
            try
            {
                knowledgeFileNames = await httpClient.GetFromJsonAsync<List<string>>(manifestUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MemorySystem] manifest load failed: {ex.Message}");
                // continue with null/empty -> treat as no files
            }
            if (knowledgeFileNames == null || knowledgeFileNames.Count == 0)
            {
                Console.WriteLine("[MemorySystem] Knowledge manifest is empty or null.");
                // Marking initialized here means an unreachable or empty manifest is not requested
                // again; the content stays empty.
                isInitialized = true;
                return;
            }

            Console.WriteLine($"[MemorySystem] Manifest loaded. Found {knowledgeFileNames.Count} knowledge files.");

            var sb = new StringBuilder();
            // Files are fetched one at a time in manifest order, and a file that fails is logged
            // and skipped. For a manifest ["a.md", "b.md"] where b.md fails, the result is a.md's
            // text followed by a.md's end marker only.
            foreach (string fileName in knowledgeFileNames)
            {
                string fileUrl = $"{KnowledgeBaseUrl}/{fileName}";
                try
                {
                    string content = await httpClient.GetStringAsync(fileUrl);
                    sb.AppendLine(content);
                    sb.AppendLine($"\n// --- End of knowledge file: {fileName} --- //\n");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MemorySystem] Failed to load file {fileName}: {ex.Message}");
                }
            }

            // A partial result is cached as final even if some files failed to load.
            fullKnowledgeBaseContent = sb.ToString();
            isInitialized = true;
            Console.WriteLine($"[MemorySystem] Initialization complete. Total size: {fullKnowledgeBaseContent.Length}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MemorySystem] Fatal error: {ex.Message}");
            // Later calls return this marker instead of knowledge, so callers get a non-empty
            // string that states the failure.
            fullKnowledgeBaseContent = "[MemorySystem error: failed to load knowledge base]";
            isInitialized = true;
        }
    }

    /// <summary>
    /// ユーザーのキーボード（addText）で生成する時、文脈を第1オプションとして付加する
    /// （トークンベース制御）
    /// </summary>
    // 背景コンテキストとして取り込むノードの条件：
    // - 選択されたコンテキストノードのみを対象とする
    // - currentNodeId と一致するノードは除外
    // - isAiEnabled が true のもののみ取り込む（UI でスイッチを描画しているので連携）
    // - ContentType が text / note / memo / code / pdf / directory を対象
    // - 選択がない場合は背景なし（空文脈）で送る
    // - 対象ノードは createdAt 昇順で含める
    public Task<(string ContextualPrompt, string UserPrompt)> ConstructContextualPromptAsync(
        string userPrompt,
        List<NodeModel> allNodes,
        Guid? currentNodeId,
        Guid? boardId = null,
        string pluginContext = null,
        Guid? selectedContextNodeId = null,
        IReadOnlyCollection<Guid> selectedContextNodeIds = null,
        // NEW: トークン予算 (デフォルト 12000)
        int maxTokenBudget = 12000)
    {
        // Writes instructions, then plugin knowledge, then node history, each taken from a shared
        // remainingBudget estimated at one token per three characters.
        var sb = new StringBuilder();
        int estimatedTokensUsed = 0;

        Console.WriteLine($"[MemorySystem] Building context... (Budget: {maxTokenBudget})");

        // 1. システムプロンプト & 安全策（重複を排除しクリーンな指示に）
        sb.AppendLine("You are an expert AI assistant acting as a MindMap generator.");
        sb.AppendLine("Your goal is to create a concise, well-structured response for the NEW node based on the user's input.");

        sb.AppendLine("\n### CRITICAL INSTRUCTIONS ###");
        sb.AppendLine("1. **Direct Answer Only**: Answer the user's current specific question/topic.");
        sb.AppendLine("2. **No Leakage**: DO NOT output the text '--- BOARD CONTEXT ---' or any part of the existing node contents in your final response.");
        sb.AppendLine("3. **Context Usage**: Use the provided context ONLY to maintain consistency (e.g., tone, language, topic depth). Do not summarize it unless asked.");
        sb.AppendLine("4. **Formatting**: Use clear Markdown (Headings, Bullet points). Respond in the same language as the user.");
        sb.AppendLine("5. **NO XML/HTML TAGS**: The context below uses <Node> and <File> tags to structure history. DO NOT use these tags or any other XML/HTML in your answer—return plain Markdown only.");

        // トークン予算計算: userPrompt と instructions を先に見積もり
        int estimatedUserTokens = userPrompt.Length / 3;
        int instructionReserve = 500; // system instr + markers
        // Example: a 12000 budget with a 3000-character user prompt leaves 12000 - 1000 - 500 =
        // 10500. A very long prompt can make this negative, which truncates the plugin block to
        // nothing and admits no nodes.
        int remainingBudget = maxTokenBudget - estimatedUserTokens - instructionReserve;

        // 1.5 [NEW] 専門知識 (PluginContext) の追加
        if (!string.IsNullOrWhiteSpace(pluginContext))
        {
            string pluginBlock = $"\n--- ★ EXPERT KNOWLEDGE (Reference Only) ---\n{pluginContext}\n";
            // The whole block, header included, is costed at one token per three characters.
            int pluginTokens = pluginBlock.Length / 3;

            if (pluginTokens <= remainingBudget)
            {
                sb.AppendLine(pluginBlock);
                remainingBudget -= pluginTokens;
                estimatedTokensUsed += pluginTokens;
            }
            else
            {
                // 入れきらない場合は削る（エラーにしない）
                sb.AppendLine("\n--- ★ EXPERT KNOWLEDGE (TRUNCATED) ---");
                // Converts the leftover tokens back into characters. A remaining budget of 200
                // keeps the first 600 characters; a negative budget keeps only the header.
                int cutLen = Math.Max(0, remainingBudget * 3);
                sb.AppendLine(pluginContext.Substring(0, Math.Min(pluginContext.Length, cutLen)));

                // Only the non-negative leftover is counted as used, and the budget is then
                // exhausted.
                estimatedTokensUsed += Math.Max(0, remainingBudget);
                remainingBudget = 0;
            }
        }

        // 2. ノードの選択と除外フィルタリング
        var exclusionTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Note" };

        // 指定したコンテキストノードを取得（複数優先・互換: 単一指定）
        // タスクボードでノード/ファイル選択なし → 単一プロンプトとして送る（背景なし）
        var selectedContextIds = new HashSet<Guid>();
        // The multi-id list takes precedence and empty GUIDs are dropped; the single id is used
        // only when the list yields nothing.
        if (selectedContextNodeIds != null)
        {
            foreach (var id in selectedContextNodeIds)
                if (id != Guid.Empty) selectedContextIds.Add(id);
        }
        if (selectedContextIds.Count == 0 && selectedContextNodeId.HasValue && selectedContextNodeId.Value != Guid.Empty)
        {
            selectedContextIds.Add(selectedContextNodeId.Value);
        }

        var selectedNodes = new List<NodeModel>();
        if (selectedContextIds.Count > 0)
        {
            // The order here follows allNodes; requested ids with no matching node simply produce
            // no entry.
            foreach (var node in allNodes.Where(n => selectedContextIds.Contains(n.Id)))
                selectedNodes.Add(node);

            // A size mismatch means some ids had no node in allNodes, and those ids are logged.
            if (selectedNodes.Count != selectedContextIds.Count)
            {
                var foundIds = selectedNodes.Select(n => n.Id).ToHashSet();
                var notFound = selectedContextIds.Where(id => !foundIds.Contains(id));
                Console.WriteLine($"[MemorySystem] Some selected context nodes were not found: {string.Join(", ", notFound)}");
            }
        }
        else
        {
            // タスクボード等でノードを選択していない場合は背景なしで送る
            Console.WriteLine("[MemorySystem] No selected context node. Building prompt without board context.");
        }

        // Removes the node being generated and nodes with the AI switch off, keeps only the listed
        // content types (exact lowercase match), and sorts oldest first.
        var historyNodesCandidate = selectedNodes
            .Where(n => n.Id != currentNodeId && n.IsAiEnabled) // ここ！AIスイッチがONのものだけ
            .Where(n => n.ContentType == "text" || n.ContentType == "note" || n.ContentType == "memo" || n.ContentType == "code" || n.ContentType == "pdf" || n.ContentType == "directory")
            .OrderBy(n => n.CreatedAt)
            .ToList();

        var historyNodes = historyNodesCandidate;


        // 3. 背景コンテキストの構築 (ノード優先 -> トークン予算制, リファクタ版)
        int includedCount = 0;
        int mergedTokens = 0;

        // This header and note are written even when no history node qualifies.
        sb.AppendLine("\n### BACKGROUND CONTEXT (Previous Conversation History) ###");
        sb.AppendLine("(Note: These are existing nodes on the map. Use them for context, but DO NOT repeat them.)");

        foreach (var node in historyNodes)
        {
            // --- 本文取得 ---
            // PDFのみ CanvasPdfText を使用。それ以外は Response。
            string content = (node.ContentType == "pdf")
                ? CanvasPdfText.Read(node).Text
                : node.Response;
            // The trimmed text is used only for the checks below; the untrimmed content is what
            // gets embedded.
            var text = content?.Trim();

            // 空、除外対象、blob参照は除く。
            if (!string.IsNullOrEmpty(text)
                && !exclusionTypes.Contains(text)
                && !text.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
            {
                // A node with no prompt is labelled "Note" in the id attribute.
                string promptLabel = node.Prompt ?? "Note";
                // For non-PDF nodes a precomputed CachedContextString is used verbatim and is not
                // truncated. Otherwise the content is wrapped in a Node tag and cut to 4000
                // characters.
                string body = (node.ContentType != "pdf" && !string.IsNullOrEmpty(node.CachedContextString))
                    ? node.CachedContextString
                    : $"\n<Node id='{promptLabel}' type='{node.ContentType}'>\n{truncate(content, 4000)}\n</Node>\n";

                // Every node costs at least 20 tokens: a 30-character body counts as 20, not 10.
                int estimatedTokens = Math.Max(20, body.Length / 3);

                // トークン予算チェック
                if (remainingBudget >= estimatedTokens)
                {
                    sb.Append(body);
                    remainingBudget -= estimatedTokens;
                    mergedTokens += estimatedTokens;
                    includedCount++;
                }
                else
                {
                    // 予算超過 -> それ以上は追加しない
                    sb.AppendLine("\n(Remaining context truncated due to limit...)\n");
                    // Stops at the first node that does not fit, so later and possibly smaller
                    // nodes are not tried; the included history stays an unbroken oldest-first
                    // run.
                    break;
                }
            }
        }

        // The log compares included nodes with all qualifying nodes, not with the selected ones.
        Console.WriteLine($"[MemorySystem] Direct Context Merged: {includedCount}/{historyNodes.Count} nodes, ~{mergedTokens} tokens.");

        // 4. 最後の指示
        sb.AppendLine("\n--- END OF SYSTEM INSTRUCTIONS ---");
        // Closing reminder placed after the context so it is the last instruction before the user
        // prompt.
        sb.AppendLine("Remember: Output only the content for the new node. Do not repeat the context.");

        // 【根本修正】ContextualPrompt には文脈だけを返す（重複・ループ・トークン超過の原因になる UserPrompt は返さない）
        // IAiBackend が Prompt + UserPrompt を連結するため、ここで UserPrompt を入れると二重送信になる。
        return Task.FromResult((sb.ToString(), userPrompt));
    }



    /// <summary>
    /// 文字列を指定文字数でトリムするヘルパー
    /// </summary>
    string truncate(string value, int maxChars)
    {
        // Null or empty input becomes an empty string. Longer input keeps maxChars characters plus
        // "...", so the output can reach maxChars + 3 characters.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (value.Length > maxChars)
            return value.Substring(0, maxChars) + "...";
        return value;
    }

} // class

/// <summary>
/// Tool description produced by ToolSystem.GetAllTools, which fills Name, Description and
/// RequiresApproval and leaves Parameters as an empty list.
/// </summary>
public class ToolInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<ToolParameter> Parameters { get; set; } = new();
    public bool RequiresApproval { get; set; } = false;
}

/// <summary>
/// Describes one named argument of a tool, with its type text and whether it is required.
/// </summary>
public class ToolParameter
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Required { get; set; } = false;
}

/// <summary>
/// Outcome of one tool run: a success flag, output text, an optional error and the elapsed time.
/// </summary>
public class ToolExecutionResult
{
    public bool Success { get; set; }
    public string Output { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike Output, which defaults to an empty string.
    /// </summary>
    public string? Error { get; set; }
    public TimeSpan ExecutionTime { get; set; }
}
