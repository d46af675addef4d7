/*
 * Plain data types for a ReAct-style agent run: AgentInstance holds one run and its ordered
 * AgentStep list, each step records a thought, the chosen tool with its arguments and the
 * resulting observation, and LlmResponse carries one parsed model reply before it becomes a step.
 * Only the computed properties hold logic; everything else is settable state.
 */
using System;
using System.Collections.Generic;

namespace ZalvoTo.Shared.System
{
    /// <summary>
    /// 에이전트 인스턴스
    /// </summary>
    public class AgentInstance
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "Agent";
        public string Goal { get; set; } = string.Empty;
        public AgentState State { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public List<AgentStep> Steps { get; set; } = new();
        public int MaxIterations { get; set; } = 10;
        public int CurrentIteration { get; set; }
        public string? LastError { get; set; }
        public int TotalTokensUsed { get; set; }
        /// <summary>
        /// Measures from StartedAt to CompletedAt, using the current local time for either missing
        /// end: a run started at 10:00 and not yet completed reads as its running time so far, and
        /// a run never started reads as about zero.
        /// </summary>
        public TimeSpan ElapsedTime => (CompletedAt ?? DateTime.Now) - (StartedAt ?? DateTime.Now);
    }

    /// <summary>
    /// 에이전트 단계 (ReAct 패턴)
    /// </summary>
    public class AgentStep
    {
        private const string ParserErrorLabel = "모델 응답 형식 오류";

        public int StepNumber { get; set; }
        public string? Thought { get; set; }                    // LLM의 추론
        public string? ToolName { get; set; }                   // 실행할 도구
        public string? DisplayToolName { get; set; }
        public Dictionary<string, object> ToolArguments { get; set; } = new();  // 도구 인자
        public string? Observation { get; set; }                // 실행 결과
        public bool RequiresApproval { get; set; }              // 승인이 필요한지
        public bool IsApproved { get; set; }                    // 승인되었는지
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public TimeSpan ExecutionTime { get; set; }
        public string? Error { get; set; }
        public bool IsParserError { get; set; }
        /// <summary>
        /// A step counts as a parser error either by its flag or by the sentinel tool name,
        /// compared ignoring case, so both routes mark a bad model reply and keep HasExecutableTool
        /// false.
        /// </summary>
        public bool IsParserErrorStep => IsParserError || string.Equals(ToolName, "__invalid_response__", StringComparison.OrdinalIgnoreCase);
        public bool HasExecutableTool => !IsParserErrorStep && !string.IsNullOrWhiteSpace(ToolName);
        /// <summary>
        /// Picks DisplayToolName when it has text; otherwise the fixed parser-error label for
        /// parser-error steps, else ToolName, else an empty string.
        /// </summary>
        public string ActionDisplayName => string.IsNullOrWhiteSpace(DisplayToolName)
            ? (IsParserErrorStep ? ParserErrorLabel : ToolName ?? string.Empty)
            : DisplayToolName;
    }

    /// <summary>
    /// LLM 응답 (추론 + 도구 선택)
    /// </summary>
    public class LlmResponse
    {
        public string? Thought { get; set; }                    // 추론 과정
        public string? Tool { get; set; }                       // 선택한 도구
        public Dictionary<string, object> Arguments { get; set; } = new();  // 도구 인자
        public int TokensUsed { get; set; }
        public string? RawContent { get; set; }                 // 원본 응답
        public bool IsMalformedResponse { get; set; }
        public bool LooksLikeContinuation { get; set; }
    }
}
