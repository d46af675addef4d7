/*
 * Builds the user-facing text for an AI connection failure. When the detail is one of two known
 * local-runtime errors, it returns a fixed hint, localized for languages starting with "ko"; any
 * other detail is shown as given after a generic prefix.
 */
using System;

namespace ZalvoTo.Shared.Services;

public static class StudioAiConnectionMessage
{
    public static bool MissingLocalRuntime(string? detail)
    {
        // Matching ignores case, and a null detail never counts as a missing runtime.
        return detail is not null
               && (detail.Contains("Codex local runtime is not available", StringComparison.OrdinalIgnoreCase)
                   || detail.Contains("Set up Codex with the Start with Codex shortcut", StringComparison.OrdinalIgnoreCase));
    }

    public static string Format(string? safeDetail, string? language)
    {
        if (!MissingLocalRuntime(safeDetail))
        {
            return $"AI connection error: {safeDetail}";
        }

        // "ko" and "ko-KR" both pick the Korean text; a null language gives English.
        return language?.StartsWith("ko", StringComparison.OrdinalIgnoreCase) == true
            ? "Codex에 연결하지 못했습니다. AI 설정에서 연결 상태를 확인한 뒤 다시 보내 주세요. 요청 내용은 이 캔버스에 남아 있습니다."
            : "Codex is not connected. Check the connection in AI settings, then send again. Your request remains in this Canvas.";
    }
}
