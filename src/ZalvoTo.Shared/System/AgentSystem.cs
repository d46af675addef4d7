/*
 * Runs a ReAct-style agent. Each iteration builds a prompt from the goal, the plugin fragments,
 * the tool list, a phase guide and every earlier step. It sends the prompt to an LLM, either a
 * custom handler or an HTTP chat-completion endpoint, and parses the reply into a tool call. The
 * call then runs a tool, pauses for user approval, or ends the run through FinalAnswer.
 * StartAgentAsync, CancelCurrentAgent and ResumeAfterApprovalAsync share CurrentAgent and one
 * cancellation source, and a run left in Waiting continues only through ResumeAfterApprovalAsync.
 * Keyword checks on the goal and runtime prompt choose research gates that set how much successful
 * evidence must exist before a FinalAnswer is accepted, and business research answers also get a
 * structural check. Malformed prose replies get one same-iteration retry, can be promoted to a
 * final answer, and otherwise become parser-error steps that fail the run after three in a row.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.System
{
    /// <summary>
    /// Agent 시스템 - AI 에이전트의 핵심 로직
    /// ReAct 패턴 구현 (Reasoning + Acting)
    /// </summary>
    public class AgentSystem
    {
        /// <summary>
        /// Category tag passed with every log entry from this class, so its messages can be
        /// filtered together.
        /// </summary>
        private const string LOG_CAT = "AgentSystem";
        /// <summary>
        /// Threshold for the trailing streak returned by CountConsecutiveInvalidResponses; the
        /// streak is counted only from the end of Steps, so earlier invalid steps do not add to it.
        /// </summary>
        private const int MaxConsecutiveInvalidResponses = 3;
        /// <summary>
        /// Evidence minimum for research goals that are neither persistent nor business ones;
        /// GetRequiredResearchEvidenceSteps returns larger literal values for those two contexts.
        /// </summary>
        private const int RequiredResearchEvidenceSteps = 2;
        /// <summary>
        /// Written to LastError when the malformed-reply streak reaches the threshold, so callers
        /// can tell this failure apart from an LLM transport error.
        /// </summary>
        private const string InvalidResponseFailureMessage = "모델 응답 형식 오류가 반복되어 실행을 중단했습니다.";
        /// <summary>
        /// Shared logging singleton; every log call in this class uses LOG_CAT as its category.
        /// </summary>
        private LogService log = LogService.Instance;
        /// <summary>
        /// Injected and reused for every HTTP LLM call; this class never disposes it.
        /// </summary>
        private readonly global::System.Net.Http.HttpClient _httpClient;
        /// <summary>
        /// Supplies the tool list for the prompt, the per-tool approval decision, and tool
        /// execution for both normal and approved steps.
        /// </summary>
        private readonly ToolSystem _toolSystem;
        /// <summary>
        /// Kept in registration order; the prompt sorts active plugins by PromptPriority, and
        /// OrderBy is stable, so plugins with equal priority keep their registration order.
        /// </summary>
        private readonly List<IAgentPlugin> _plugins = new List<IAgentPlugin>();
        /// <summary>
        /// Optional; when it is null, or when it returns null, BuildLanguageInstruction falls back
        /// to its built-in sentence.
        /// </summary>
        private readonly Func<string> _languageInstructionProvider;
        
        /// <summary>
        /// Required non-null by the constructor; Configure replaces it only with a non-blank value,
        /// so it can never become blank through Configure.
        /// </summary>
        private string _apiEndpoint;
        private string _apiKey;
        /// <summary>
        /// Used until Configure supplies a non-blank model name; a blank model in Configure keeps
        /// the current value.
        /// </summary>
        private string _model = "openai/gpt-4o-mini";
        /// <summary>
        /// Null means the HTTP payload carries no "reasoning" object; it also feeds the output
        /// token budget and the managed gateway plan.
        /// </summary>
        private string? _reasoningEffort;
        /// <summary>
        /// Only AiProvider.ManagedCloud changes behaviour, by routing the payload through
        /// SmartManagedAiGateway before the request is sent.
        /// </summary>
        private AiProvider _provider = AiProvider.BYOK;
        /// <summary>
        /// Holds the failure text of the most recent CallLlmAsync; the loop reads it only right
        /// after a null return to fill LastError.
        /// </summary>
        private string? _lastLlmError;
        /// <summary>
        /// When set, CallLlmAsync passes the full prompt to this delegate instead of sending HTTP,
        /// and parses the returned text the same way.
        /// </summary>
        private Func<string, CancellationToken, Task<string>>? _customLlmPromptHandler;
        /// <summary>
        /// One source per run, replaced by each StartAgentAsync; its token flows into the loop, the
        /// LLM calls and tool execution, including the resumed path after approval.
        /// </summary>
        private CancellationTokenSource? _agentCts;
        /// <summary>
        /// True only when a runtime profile supplied at least one non-blank plugin id; a profile
        /// listing only blank ids leaves every plugin allowed.
        /// </summary>
        private bool _restrictPlugins;
        /// <summary>
        /// Passed to each plugin's IsActiveForMode while the prompt is built; a null mode from
        /// SetExecutionMode falls back to "Concept".
        /// </summary>
        private string _currentExecutionMode = "Concept";
        /// <summary>
        /// Ids compared case-insensitively, so "Search" and "search" from a profile count as one
        /// enabled plugin.
        /// </summary>
        private readonly HashSet<string> _enabledPluginIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Trimmed text appended to the prompt after the language instruction; IsResearchContext
        /// and the mission heuristics also scan it.
        /// </summary>
        private string _runtimePrompt = string.Empty;

        /// <summary>
        /// The client, the tool system and the endpoint must be non-null or the constructor throws;
        /// a null key becomes empty, which leaves out the Authorization header.
        /// </summary>
        public AgentSystem(global::System.Net.Http.HttpClient httpClient, ToolSystem toolSystem, 
                          string apiEndpoint, string apiKey, Func<string>? languageInstructionProvider = null)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _toolSystem = toolSystem ?? throw new ArgumentNullException(nameof(toolSystem));
            _apiEndpoint = apiEndpoint ?? throw new ArgumentNullException(nameof(apiEndpoint));
            _apiKey = apiKey ?? "";
            _languageInstructionProvider = languageInstructionProvider;

            // Logs only the endpoint at construction; the key is never written to this log entry.
            log.Info(LOG_CAT, "AgentSystem initialized", $"Endpoint={apiEndpoint}");
        }

        private string BuildLanguageInstruction()
        {
            // Calls the provider on every prompt build, so a provider that reads current settings
            // can change the language rule between iterations of one run.
            return _languageInstructionProvider?.Invoke()
                   ?? "Language preference: match the user's input language unless the user explicitly asks for a different language.";
        }

        public void RegisterPlugin(IAgentPlugin plugin)
        {
            // Null plugins are silently ignored; duplicates are not checked, so registering the
            // same plugin twice emits its prompt fragment twice.
            if (plugin == null) return;
            _plugins.Add(plugin);
            log.Info(LOG_CAT, "Plugin registered: " + plugin.PluginId, null);
        }

        public void SetExecutionMode(string mode) {
            // Takes effect at the next BuildPrompt, even in the middle of a running agent, because
            // the mode is read fresh on every iteration.
            _currentExecutionMode = mode ?? "Concept";
            log.Info(LOG_CAT, "ExecutionMode updated", $"Mode={_currentExecutionMode}");
        }

        public void ApplyRuntimeProfile(AgentRuntimeProfile profile)
        {
            // Resets both the enabled set and the restriction flag before reading the profile, so
            // passing null clears all restrictions and the runtime prompt.
            _enabledPluginIds.Clear();
            _restrictPlugins = false;
            // A null profile or a null RuntimePrompt both yield an empty runtime prompt, which
            // BuildPrompt then leaves out.
            _runtimePrompt = profile?.RuntimePrompt?.Trim() ?? string.Empty;

            // Only a profile that reports plugin restrictions fills the set; otherwise every
            // registered plugin stays eligible, subject to its mode check.
            if (profile?.HasPluginRestrictions == true)
            {
                // Blank ids are dropped here, which is why the restriction flag below depends on
                // the resulting count rather than on the profile's flag.
                foreach (var pluginId in profile.EnabledPluginIds.Where(pluginId => !string.IsNullOrWhiteSpace(pluginId)))
                {
                    _enabledPluginIds.Add(pluginId);
                }

                _restrictPlugins = _enabledPluginIds.Count > 0;
            }

            // The log reports the count after blank ids were dropped, not the count the profile
            // supplied.
            log.Info(LOG_CAT, "Runtime profile applied", $"RestrictedPlugins={_restrictPlugins}, EnabledPlugins={_enabledPluginIds.Count}");
        }

        /// <summary>
        /// API Key 설정
        /// </summary>
        public void SetApiKey(string apiKey)
        {
            // Changes only the key; the endpoint, the model, the reasoning effort and the provider
            // keep their current values.
            _apiKey = apiKey ?? "";
        }

        /// <summary>
        /// 설정 업데이트
        /// </summary>
        public void Configure(string apiEndpoint, string apiKey, string model, string? reasoningEffort = null, AiProvider provider = AiProvider.BYOK)
        {
            // Blank input keeps the previous endpoint, so Configure can update other settings
            // without restating it.
            _apiEndpoint = string.IsNullOrWhiteSpace(apiEndpoint) ? _apiEndpoint : apiEndpoint;
            // Unlike the endpoint and the model, the key is always overwritten; an empty or null
            // key clears authentication and drops the Authorization header on later calls.
            _apiKey = apiKey ?? string.Empty;
            _model = string.IsNullOrWhiteSpace(model) ? _model : model;
            // Blank input clears reasoning entirely; any other value goes through
            // AiReasoningEffort.Normalize with "medium" as its fallback argument.
            _reasoningEffort = string.IsNullOrWhiteSpace(reasoningEffort)
                ? null
                : AiReasoningEffort.Normalize(reasoningEffort, "medium");
            _provider = provider;
            // HasKey logs only whether a key is present, never the key itself.
            log.Info(LOG_CAT, "AgentSystem configured", $"Endpoint={_apiEndpoint}, Provider={_provider}, Model={_model}, Reasoning={_reasoningEffort ?? "none"}, HasKey={!string.IsNullOrWhiteSpace(_apiKey)}");
        }

        public void SetCustomLlmPromptHandler(Func<string, CancellationToken, Task<string>>? handler)
        {
            // Passing null switches CallLlmAsync back to the HTTP path on its next call.
            _customLlmPromptHandler = handler;
        }

        /// <summary>
        /// Can be called from outside a running loop; it cancels the token the loop and the tool
        /// calls observe, and it marks the agent failed immediately instead of waiting for the loop
        /// to unwind.
        /// </summary>
        public void CancelCurrentAgent(string? reason = null)
        {
            try
            {
                // Cancel can throw if the source was already disposed; the exception is swallowed
                // so state cleanup below still runs.
                _agentCts?.Cancel();
            }
            catch
            {
            }

            // Only active states are moved to Failed; a Completed or already Failed agent keeps
            // its outcome and no second failure event fires.
            if (CurrentAgent != null &&
                CurrentAgent.State is AgentState.Thinking or AgentState.Acting or AgentState.Waiting)
            {
                CurrentAgent.State = AgentState.Failed;
                CurrentAgent.CompletedAt = DateTime.Now;
                // A blank reason falls back to "Agent cancelled", which matches the text
                // StartAgentAsync uses for its own cancellation path.
                CurrentAgent.LastError = string.IsNullOrWhiteSpace(reason) ? "Agent cancelled" : reason;
                log.Warning(LOG_CAT, "Agent cancelled", CurrentAgent.LastError);
                OnAgentFailed?.Invoke(CurrentAgent, CurrentAgent.LastError);
            }
        }

        /// <summary>
        /// 새로운 Agent 실행 시작
        /// </summary>
        public async Task<AgentInstance> StartAgentAsync(string goal, int maxIterations = 10)
        {
            // Whitespace-only goals are rejected before any state changes, so CurrentAgent and the
            // cancellation source stay as they were.
            if (string.IsNullOrWhiteSpace(goal))
            {
                log.Error(LOG_CAT, "StartAgentAsync called with empty goal", null, null);
                throw new ArgumentException("Goal cannot be empty", nameof(goal));
            }

            try
            {
                // Starting a new run cancels any previous run's token so its loop stops at its
                // next cancellation check before the shared CurrentAgent is replaced.
                _agentCts?.Cancel();
            }
            catch
            {
            }

            // A new source per run, so a token cancelled for an earlier run cannot stop this one.
            _agentCts = new CancellationTokenSource();

            // State starts at Thinking; maxIterations is stored as given, and a value of 0 or less
            // makes the loop skip straight to its failure handling.
            var agent = new AgentInstance
            {
                Goal = goal,
                MaxIterations = maxIterations,
                State = AgentState.Thinking,
                StartedAt = DateTime.Now
            };

            // Published before the loop runs, so event handlers and ResumeAfterApprovalAsync see
            // this run as the current one.
            CurrentAgent = agent;
            log.Info(LOG_CAT, "Agent started", $"Goal=\"{goal}\", MaxIter={maxIterations}");
            // OnLog is raised only here, once per run, with the goal text.
            OnLog?.Invoke($"Agent started: {goal}");

            try
            {
                // The loop can return with the agent still in Waiting; StartAgentAsync then
                // returns that paused agent, and the caller must later call
                // ResumeAfterApprovalAsync.
                await RunReActLoopAsync(agent, _agentCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Reached when the loop's cancellation check or a cancelled LLM call throws; a
                // cancellation thrown by a tool is caught inside the loop and surfaces at the next
                // iteration's check.
                agent.State = AgentState.Failed;
                agent.LastError = "Agent cancelled";
                agent.CompletedAt = DateTime.Now;
                log.Warning(LOG_CAT, "Agent execution cancelled", $"Goal=\"{goal}\"");
                OnAgentFailed?.Invoke(agent, agent.LastError);
            }
            catch (Exception ex)
            {
                // Any other exception thrown out of the loop lands here, such as one from prompt
                // building or from an event handler; the message becomes LastError.
                agent.State = AgentState.Failed;
                agent.LastError = ex.Message;
                log.Error(LOG_CAT, "Agent execution failed", ex, $"Goal=\"{goal}\"");
                OnAgentFailed?.Invoke(agent, ex.Message);
            }

            // Logged for every outcome, including a run paused in Waiting, so the step count and
            // elapsed time here may not be final.
            log.Info(LOG_CAT, "Agent finished", $"State={agent.State}, Elapsed={agent.ElapsedTime.TotalSeconds:F2}s, Steps={agent.Steps.Count}");
            return agent;
        }

        /// <summary>
        /// ReAct 루프 실행
        /// </summary>
        private async Task RunReActLoopAsync(AgentInstance agent, CancellationToken cancellationToken)
        {
            // Continues while budget remains and no FinalAnswer was accepted; a Waiting or Failed
            // state inside the body leaves through return, not through this condition.
            while (agent.CurrentIteration < agent.MaxIterations && 
                   agent.State != AgentState.Completed)
            {
                // Checked at the start of each iteration, so a cancel lands between steps; the LLM
                // and tool calls also receive the token directly.
                cancellationToken.ThrowIfCancellationRequested();
                // Incremented before any work, so a malformed reply, a blocked FinalAnswer or a
                // failed tool each still uses one unit of MaxIterations.
                agent.CurrentIteration++;
                log.Debug(LOG_CAT, $"ReAct iteration {agent.CurrentIteration}/{agent.MaxIterations}", null);

                // 1. THINK: LLM에게 다음 행동 결정 요청
                agent.State = AgentState.Thinking;
                // Rebuilt from the full step history every iteration, so the prompt grows with
                // each step recorded so far.
                var prompt = BuildPrompt(agent);
                log.Debug(LOG_CAT, "Calling LLM", $"PromptLength={prompt.Length}");
                
                // Returns null for HTTP, status and JSON failures; cancellation is rethrown
                // instead and ends the run through StartAgentAsync.
                var llmResponse = await CallLlmAsync(prompt, cancellationToken);
                // A failed LLM call ends the run at once with no retry, unlike a malformed but
                // delivered reply.
                if (llmResponse == null)
                {
                    agent.State = AgentState.Failed;
                    agent.LastError = _lastLlmError ?? "LLM call failed";
                    log.Error(LOG_CAT, "LLM call failed", null, agent.LastError);
                    OnAgentFailed?.Invoke(agent, agent.LastError);
                    return;
                }

                // Adds the provider-reported total; calls through the custom handler and replies
                // without usage data add zero.
                agent.TotalTokensUsed += llmResponse.TokensUsed;
                // Taken before the optional repair retry, so the ExecutionTime of this iteration's
                // step includes the time of the retry call.
                var stepStart = DateTime.Now;

                // The same-iteration repair retry only fires when the previous step was not
                // already a parser-error step, so at most one extra LLM call happens per malformed
                // streak; later malformed replies go straight to recording an invalid step and
                // rely on the FORMAT REPAIR section in the next prompt.
                if (llmResponse.IsMalformedResponse &&
                    !ShouldPromoteMalformedResponseToFinalAnswer(agent, llmResponse) &&
                    CountConsecutiveInvalidResponses(agent) == 0)
                {
                    // The repair prompt is the original prompt plus retry instructions, so all
                    // earlier context is sent again.
                    var repairPrompt = BuildImmediateFormatRepairPrompt(prompt, llmResponse, agent);
                    log.Warning(LOG_CAT, "Malformed LLM response; retrying once in same iteration", $"Preview={Truncate(llmResponse.RawContent ?? llmResponse.Thought, 100)}");
                    var repairedResponse = await CallLlmAsync(repairPrompt, cancellationToken);
                    if (repairedResponse == null)
                    {
                        agent.State = AgentState.Failed;
                        agent.LastError = _lastLlmError ?? "LLM format repair retry failed";
                        log.Error(LOG_CAT, "LLM format repair retry failed", null, agent.LastError);
                        OnAgentFailed?.Invoke(agent, agent.LastError);
                        return;
                    }

                    // Tokens from both the failed and the repaired reply are counted; only the
                    // repaired reply is used further.
                    agent.TotalTokensUsed += repairedResponse.TokensUsed;
                    llmResponse = repairedResponse;
                }

                // Re-checked after the optional retry because the repaired reply can itself be
                // malformed; promotion is evaluated again since the retry may have changed
                // LooksLikeContinuation.
                if (llmResponse.IsMalformedResponse)
                {
                    if (ShouldPromoteMalformedResponseToFinalAnswer(agent, llmResponse))
                    {
                        // The promoted reply is treated as a FinalAnswer below and still passes
                        // through the premature-answer and business-research gates.
                        llmResponse = PromoteMalformedResponseToFinalAnswer(llmResponse);
                        log.Info(LOG_CAT, "Promoted malformed prose response to FinalAnswer", $"Preview={Truncate(llmResponse.RawContent ?? llmResponse.Thought, 100)}");
                    }
                    else
                    {
                        // Uses CurrentIteration as the step number, so the invalid step and any
                        // later successful step never share a number within one pass.
                        var invalidStep = CreateInvalidResponseStep(agent.CurrentIteration, llmResponse, stepStart);
                        agent.Steps.Add(invalidStep);
                        log.Warning(LOG_CAT, $"Step {invalidStep.StepNumber} malformed response", $"Preview={Truncate(llmResponse.RawContent ?? llmResponse.Thought, 100)}");
                        OnStepStarted?.Invoke(agent, invalidStep);
                        // ExecutionTime is set between the start and completion events, so
                        // OnStepStarted handlers see it still unset.
                        invalidStep.ExecutionTime = DateTime.Now - stepStart;
                        OnStepCompleted?.Invoke(agent, invalidStep);

                        // Counted after the new invalid step is appended, so with
                        // MaxConsecutiveInvalidResponses = 3 the run fails on the third
                        // parser-error step in a row; any successful step in between resets the
                        // streak.
                        var consecutiveInvalidResponses = CountConsecutiveInvalidResponses(agent);
                        if (consecutiveInvalidResponses >= MaxConsecutiveInvalidResponses)
                        {
                            agent.State = AgentState.Failed;
                            agent.CompletedAt = DateTime.Now;
                            agent.LastError = InvalidResponseFailureMessage;
                            log.Warning(LOG_CAT, "Repeated malformed LLM responses", $"Count={consecutiveInvalidResponses}");
                            OnAgentFailed?.Invoke(agent, agent.LastError);
                            return;
                        }

                        // Skips tool execution but still consumes an iteration, so malformed
                        // replies count toward MaxIterations.
                        continue;
                    }
                }

                // A JSON reply without a tool becomes an empty name, which is neither FinalAnswer
                // nor blocked here and is passed on to the approval check and ExecuteAsync as is.
                var toolName = llmResponse.Tool ?? string.Empty;
                // Arguments are held by reference from the parsed reply, and
                // ResumeAfterApprovalAsync later executes with these same arguments.
                var step = new AgentStep
                {
                    StepNumber = agent.CurrentIteration
                    , Thought = llmResponse.Thought
                    , ToolName = toolName
                    , ToolArguments = llmResponse.Arguments
                };

                // Added before execution, so OnStepStarted handlers and a later approval resume
                // find the step as the last entry.
                agent.Steps.Add(step);
                log.Info(LOG_CAT, $"Step {step.StepNumber} created", $"Tool={step.ActionDisplayName}, Thought={Truncate(step.Thought, 50)}");
                OnStepStarted?.Invoke(agent, step);

                // 2. ACT: 도구 실행
                try
                {
                    // Matched case-insensitively against "FinalAnswer" and "final_answer", so both
                    // spellings from the model end the run.
                    if (IsFinalAnswer(toolName))
                    {
                        // A blocked FinalAnswer stays in Steps with Error "리서치 근거 부족";
                        // WasLastStepBlockedPrematureFinalAnswer matches that exact string to add
                        // FINALANSWER REPAIR to the next prompt, so both texts must change
                        // together.
                        if (ShouldBlockPrematureFinalAnswer(agent))
                        {
                            step.Error = "리서치 근거 부족";
                            step.Observation = BuildPrematureFinalAnswerObservation(agent);
                            step.ExecutionTime = DateTime.Now - stepStart;
                            agent.State = AgentState.Thinking;
                            log.Info(LOG_CAT, "Blocked premature FinalAnswer", $"Evidence={CountSuccessfulEvidenceSteps(agent)}/{RequiredResearchEvidenceSteps}");
                            OnStepCompleted?.Invoke(agent, step);
                            continue;
                        }

                        // A missing "answer" argument defaults to "Task completed"; a present but
                        // null value yields null, which the business check then treats as an empty
                        // answer.
                        var finalAnswer = llmResponse.Arguments.TryGetValue("answer", out var ans) ? ans?.ToString() : "Task completed";
                        // Runs only after the evidence gate passed, so a business answer must
                        // clear both the evidence count and the structural answer check.
                        if (ShouldBlockInsufficientBusinessResearchAnswer(agent, finalAnswer, out var businessResearchObservation))
                        {
                            step.Error = "사업 연구 답안 보강 필요";
                            step.Observation = businessResearchObservation;
                            step.ExecutionTime = DateTime.Now - stepStart;
                            agent.State = AgentState.Thinking;
                            OnStepCompleted?.Invoke(agent, step);
                            continue;
                        }

                        // The accepted answer is stored as the step's observation; callers read
                        // the result from this last step.
                        step.Observation = finalAnswer;
                        step.ExecutionTime = DateTime.Now - stepStart;
                        agent.State = AgentState.Completed;
                        agent.CompletedAt = DateTime.Now;
                        log.Info(LOG_CAT, "Agent completed with FinalAnswer", $"Answer=" + Truncate(step.Observation, 100));
                        OnStepCompleted?.Invoke(agent, step);
                        OnAgentCompleted?.Invoke(agent);
                        return;
                    }

                    // Set before the approval check, so a tool that needs approval briefly passes
                    // through Acting before Waiting.
                    agent.State = AgentState.Acting;

                    // Returning here leaves State = Waiting with this step last in Steps;
                    // ResumeAfterApprovalAsync relies on both to find and run the pending tool,
                    // and it re-enters the loop with CurrentIteration unchanged.
                    if (_toolSystem.RequiresApproval(toolName))
                    {
                        step.RequiresApproval = true;
                        agent.State = AgentState.Waiting;
                        log.Warning(LOG_CAT, "Waiting for user approval", $"Tool=" + toolName);
                        OnApprovalRequired?.Invoke(agent, step);
                        return;
                    }

                    log.Debug(LOG_CAT, "Executing tool: " + toolName, null);
                    // Receives the run's token; what it returns is stored as is, and later success
                    // checks treat a result starting with "Error:" as a failure.
                    var result = await _toolSystem.ExecuteAsync(toolName, llmResponse.Arguments, cancellationToken);
                    // No success flag is stored; IsSuccessfulActionStep later judges this step
                    // from its tool name, Error and Observation.
                    step.Observation = result;
                    step.ExecutionTime = DateTime.Now - stepStart;
                    log.Info(LOG_CAT, "Tool executed", $"Tool=" + toolName + ", Result=" + Truncate(result, 100));
                    OnStepCompleted?.Invoke(agent, step);
                }
                catch (Exception ex)
                {
                    // Also catches a cancellation thrown by the tool; the step records it and the
                    // next iteration's ThrowIfCancellationRequested then ends the run.
                    step.Error = ex.Message;
                    // The "Error:" prefix makes LooksLikeToolFailureObservation count this step as
                    // a failure, and it shows in the next prompt's history.
                    step.Observation = $"Error: {ex.Message}";
                    step.ExecutionTime = DateTime.Now - stepStart;
                    log.Error(LOG_CAT, $"Step {step.StepNumber} failed", ex, "Tool=" + step.ToolName);
                    OnStepCompleted?.Invoke(agent, step);
                }
            }

            // Reached either by exhausting MaxIterations or when MaxIterations is 0 or negative
            // and the loop never ran; the soft-complete check refuses the latter since it requires
            // MaxIterations > 0.
            if (agent.State != AgentState.Completed)
            {
                // For persistent research the budget limit can count as a finished tranche rather
                // than a failure.
                if (ShouldSoftCompleteAtIterationCeiling(agent))
                {
                    agent.State = AgentState.Completed;
                    agent.CompletedAt = DateTime.Now;
                    // Clears any error left from earlier steps so a soft-completed run does not
                    // report one.
                    agent.LastError = null;
                    log.Info(LOG_CAT, "Soft-completed at iteration ceiling", $"Iterations={agent.CurrentIteration}/{agent.MaxIterations}, Steps={agent.Steps.Count}");
                    OnAgentCompleted?.Invoke(agent);
                    return;
                }

                // CompletedAt is not set on this path, unlike the soft-completion path above.
                agent.State = AgentState.Failed;
                agent.LastError = "Max iterations reached";
                log.Warning(LOG_CAT, "Max iterations reached", $"Iterations={agent.MaxIterations}");
                OnAgentFailed?.Invoke(agent, agent.LastError);
            }
        }

        /// <summary>
        /// 승인 후 실행 재개
        /// </summary>
        public async Task ResumeAfterApprovalAsync(bool approved)
        {
            // Ignores calls unless a paused run exists, so repeated or late approvals do nothing
            // beyond a warning.
            if (CurrentAgent == null || CurrentAgent.State != AgentState.Waiting)
            {
                log.Warning(LOG_CAT, "ResumeAfterApproval called but no agent waiting", null);
                return;
            }

            // A run cancelled while waiting is turned into a failure through CancelCurrentAgent
            // instead of running the tool.
            if (_agentCts?.IsCancellationRequested == true)
            {
                CancelCurrentAgent("Agent cancelled");
                return;
            }

            // Safe to index the last step because Waiting is only set right after the step needing
            // approval was added.
            var lastStep = CurrentAgent.Steps[CurrentAgent.Steps.Count - 1];
            // Records the decision on the step before branching, so both outcomes keep it.
            lastStep.IsApproved = approved;
            log.Info(LOG_CAT, "User approval received", $"Approved={approved}, Tool={lastStep.ToolName}");

            // Rejection ends the run as Completed, not Failed, and the rejected tool is never
            // executed.
            if (!approved)
            {
                lastStep.Observation = "User rejected this action";
                // Measured from the step's Timestamp, so it includes the whole time the user took
                // to decide.
                lastStep.ExecutionTime = DateTime.Now - lastStep.Timestamp;
                CurrentAgent.State = AgentState.Completed;
                CurrentAgent.CompletedAt = DateTime.Now;
                log.Info(LOG_CAT, "Agent stopped by user rejection", null);
                OnStepCompleted?.Invoke(CurrentAgent, lastStep);
                OnAgentCompleted?.Invoke(CurrentAgent);
                return;
            }

            // Moves out of Waiting before the await, so a second concurrent resume call hits the
            // guard above and returns.
            CurrentAgent.State = AgentState.Acting;
            var stepStart = DateTime.Now;
            var toolName = lastStep.ToolName;
            // Guards a step whose tool name is blank; running it would have no tool to dispatch.
            if (string.IsNullOrWhiteSpace(toolName))
            {
                lastStep.Error = "Approved step has no tool name";
                lastStep.Observation = "Error: Tool name is missing";
                log.Error(LOG_CAT, "Approved step has empty tool name", null, null);
                OnStepCompleted?.Invoke(CurrentAgent, lastStep);
                // Sets Failed and LastError without calling CancelCurrentAgent, because the state
                // is already Acting and that method acts only on active states.
                CurrentAgent.State = AgentState.Failed;
                CurrentAgent.LastError = lastStep.Error;
                OnAgentFailed?.Invoke(CurrentAgent, lastStep.Error);
                return;
            }

            // Captured locally, so after the await this code keeps working on the paused run even
            // if CurrentAgent is replaced by a new StartAgentAsync.
            var agent = CurrentAgent;
            // Falls back to a token that never cancels when no source exists.
            var token = _agentCts?.Token ?? CancellationToken.None;
            try
            {
                // Errors in the approved tool are recorded on the step and the loop still resumes,
                // so the model sees the "Error:" observation and can react to it.
                var result = await _toolSystem.ExecuteAsync(toolName, lastStep.ToolArguments, token);
                // Stored the same way as a normal tool result, so the success checks treat
                // approved and unapproved steps alike.
                lastStep.Observation = result;
                lastStep.ExecutionTime = DateTime.Now - stepStart;
                log.Info(LOG_CAT, "Approved tool executed", $"Result=" + Truncate(result, 100));
                OnStepCompleted?.Invoke(agent, lastStep);
            }
            catch (Exception ex)
            {
                lastStep.Error = ex.Message;
                lastStep.Observation = $"Error: {ex.Message}";
                log.Error(LOG_CAT, "Approved tool execution failed", ex, null);
                OnStepCompleted?.Invoke(agent, lastStep);
            }

            // Resumes the same loop with the same agent; CurrentIteration continues from where
            // approval paused, so the approval pause does not reset the iteration budget.
            await RunReActLoopAsync(agent, token);
        }

        // === Helper Methods ===

        private string BuildPrompt(AgentInstance agent)
        {
            // Sections are appended in a fixed order: intro and language, runtime prompt, plugin
            // fragments, tool list, format rules, goal, phase guide, context rules, step history,
            // evidence status, then any repair blocks.
            var sb = new StringBuilder();
            // Each context flag re-runs keyword checks on the goal and runtime prompt, so a
            // runtime profile changed mid-run can switch contexts between iterations.
            var isResearchContext = IsResearchContext(agent);
            var isPersistentResearchContext = IsPersistentResearchContext(agent);
            var isBusinessOpportunityResearchContext = IsBusinessOpportunityResearchContext(agent);
            var isDeepResearchContext = IsDeepResearchContext(agent);
            // Evaluates to 6, 4, 2 or 0 depending on the context, and is used both in the phase
            // guide and in the progress lines below.
            var requiredResearchEvidenceSteps = GetRequiredResearchEvidenceSteps(agent);
            // Evidence is only counted for research goals; non-research runs report 0 and
            // GetRequiredResearchEvidenceSteps also returns 0 for them.
            var successfulEvidenceSteps = isResearchContext ? CountSuccessfulEvidenceSteps(agent) : 0;
            // Counts successful non-FinalAnswer tool steps over the whole history, not only the
            // latest ones.
            var successfulActionSteps = CountSuccessfulActionSteps(agent);
            // Progress is successful action steps over MaxIterations, clamped to 0..1; e.g. 3
            // successes with MaxIterations 10 gives 0.3. The outer check avoids dividing when
            // MaxIterations is 0 or negative.
            var progressRatio = agent.MaxIterations > 0
                ? Math.Clamp((double)successfulActionSteps / Math.Max(1, agent.MaxIterations), 0, 1)
                : 0;
            // Only the most recent step feeds the phase guide; older steps reach the model only
            // through the history section.
            var latestStep = agent.Steps.LastOrDefault();
            // The guide receives the goal in its first two arguments, the latest thought, tool and
            // error, and the progress and evidence numbers; its Title, Summary, Why, Gap and
            // Candidates fill the phase section.
            var scaffoldPhase = AgentExplorationPhaseGuide.Build(
                agent.Goal,
                agent.Goal,
                latestStep?.Thought,
                logicalSections: null,
                runtimeErrors: latestStep != null && !string.IsNullOrWhiteSpace(latestStep.Error) ? [latestStep.Error] : Array.Empty<string>(),
                compileErrors: Array.Empty<string>(),
                progressRatio: progressRatio,
                isResearchContext: isResearchContext,
                successfulEvidenceSteps: successfulEvidenceSteps,
                requiredEvidenceSteps: requiredResearchEvidenceSteps,
                toolName: latestStep?.ToolName,
                hasExecutedTool: latestStep != null);

            // The model reads the whole prompt as one user message, so this opening line acts as
            // the role instruction.
            sb.AppendLine("You are an AI assistant that helps users accomplish tasks.");
            sb.AppendLine();
            sb.AppendLine(BuildLanguageInstruction());
            sb.AppendLine("The 'thought' field and the 'answer' field must follow that language preference.");
            // Omitted when blank, so an empty runtime profile adds no extra blank line.
            if (!string.IsNullOrWhiteSpace(_runtimePrompt))
            {
                sb.AppendLine();
                sb.AppendLine(_runtimePrompt);
            }

            // Plugin fragments appear only when active for the current execution mode and, if the
            // runtime profile restricts plugins, only when their id is enabled; lower
            // PromptPriority is emitted first.
            foreach (var plugin in _plugins
                .Where(p => p.IsActiveForMode(_currentExecutionMode))
                .Where(p => !_restrictPlugins || _enabledPluginIds.Contains(p.PluginId))
                .OrderBy(p => p.PromptPriority).ToList())
            {
                // Fragments are fetched on every prompt build, so a plugin can change its text
                // between iterations.
                var fragment = plugin.GetPromptFragment();
                if (!string.IsNullOrWhiteSpace(fragment)) {
                    sb.AppendLine();
                    sb.AppendLine(fragment);
                }
            }

            sb.AppendLine("You have access to the following tools:");
            sb.AppendLine();

            // Lists every tool the tool system reports, regardless of plugin restrictions or
            // execution mode.
            var tools = _toolSystem.GetAllTools();
            foreach (var tool in tools)
            {
                sb.AppendLine($"- {tool.Name}: {tool.Description}");
            }

            sb.AppendLine();
            // The keys thought, tool and arguments named here are the ones ParseLlmResponse reads;
            // changing one side requires changing the other.
            sb.AppendLine("When you want to use a tool, respond in this JSON format:");
            sb.AppendLine("{\"thought\": \"your reasoning in the preferred language\", \"tool\": \"tool_name\", \"arguments\": {\"arg1\": \"value1\"}}");
            sb.AppendLine();
            sb.AppendLine("When you have completed the task, use the 'FinalAnswer' tool with {\"answer\": \"final answer in the preferred language\"}");
            sb.AppendLine("Do not reply with plain prose outside JSON. If you are continuing the work, you must still emit a tool JSON object, not a sentence like '다음 단계는 ...'.");
            sb.AppendLine();

            // The raw goal is embedded as is; its keywords are what the research checks look for.
            sb.AppendLine($"User's Goal: {agent.Goal}");
            sb.AppendLine();
            sb.AppendLine("현재 탐구 phase:");
            sb.AppendLine($"- 단계: {scaffoldPhase.Title}");
            sb.AppendLine($"- 요약: {scaffoldPhase.Summary}");
            if (!string.IsNullOrWhiteSpace(scaffoldPhase.Why))
            {
                sb.AppendLine($"- 선택 이유: {scaffoldPhase.Why}");
            }

            if (!string.IsNullOrWhiteSpace(scaffoldPhase.Gap))
            {
                sb.AppendLine($"- 지금 부족한 점: {scaffoldPhase.Gap}");
            }

            if (scaffoldPhase.Candidates.Count > 0)
            {
                sb.AppendLine("- 다음 후보:");
                // At most three candidates are listed even if the guide returns more.
                foreach (var candidate in scaffoldPhase.Candidates.Take(3))
                {
                    sb.AppendLine($"  - {candidate}");
                }
            }

            // Tells the model that running out of budget ends a tranche, which matches
            // ShouldSoftCompleteAtIterationCeiling.
            if (isPersistentResearchContext)
            {
                sb.AppendLine("- persistent research는 loop 예산에 닿아도 실패가 아니라 tranche rollover입니다. 이번 run에서 확보한 결론과 남은 frontier를 정리해 다음 tranche가 바로 이어질 수 있게 탐구합니다.");
            }

            if (isBusinessOpportunityResearchContext)
            {
                sb.AppendLine("- business research frontier: 시장 후보, 지불 의사, 경쟁 밀도, acquisition wedge, pricing hypothesis, time-to-cash를 계속 압축합니다.");
                sb.AppendLine("- 다양성 규칙: 처음부터 하나의 가설에 고정되지 말고 acquisition/sales, ops/backoffice, content/media, education/knowledge, compliance/data 같은 상이한 family 최소 5개를 유지하세요.");
                sb.AppendLine("- 답안을 닫기 전에는 최소 3개의 서로 다른 후보를 랭킹하고, 최소 2개의 버린 가설 또는 후순위 가설 이유를 남기세요.");
                sb.AppendLine("- 직전 tranche의 1위 가설이 강해 보여도, 이번 step에서는 반대 근거 또는 대체 family를 최소 1회 더 검증하세요.");
                // Interpolates the business minimum from GetMinimumSuccessfulActionSteps, which is
                // 10 in this context.
                sb.AppendLine($"- persistent business research는 성공 step {GetMinimumSuccessfulActionSteps(agent)}개 이상 누적하기 전에는 tranche를 닫지 않습니다.");
            }

            // Deep research equals business research here, so whenever the business block above is
            // printed this block follows it.
            if (isDeepResearchContext)
            {
                sb.AppendLine("- Deep Research Marathon 규칙: mission complete는 research pearl 30개와 최종 synthesis가 모였을 때만 가능합니다.");
                sb.AppendLine("- 이번 tranche의 목표는 서로 다른 research pearl 5개를 확보하는 것입니다. FinalAnswer는 전체 종료가 아니라 이번 tranche 요약입니다.");
                sb.AppendLine("- 각 pearl은 이전 pearl과 다른 angleKey를 가져야 하고, lane이 분산되어야 하며, 실제 근거와 다음 실험을 포함해야 합니다.");
                sb.AppendLine("- 빨리 답하는 것보다 non-obvious, high-leverage, non-duplicate research pearl을 찾는 것을 우선합니다.");
                sb.AppendLine("- FinalAnswer answer에는 `## Pearl 01 · Lane · Title` 형식의 pearl 5개를 포함하고, 각 pearl마다 `AngleKey:`, `Lane:`, `핵심 발견:`, `왜 새로운가:`, `근거:`, `실행 방법:`, `예상 임팩트:`, `위험/반론:`, `다음 실험:`, `점수:`를 빠짐없이 씁니다.");
                sb.AppendLine("- 이번 tranche pearl 5개 중 최소 1개는 반대 관점, 역발상, 또는 fusion 전략이어야 합니다.");
            }

            sb.AppendLine("- 이번 응답의 thought에는 왜 지금 이 phase에서 해당 도구를 먼저 쓰는지 한 문장으로 적습니다.");
            sb.AppendLine("- FinalAnswer를 쓸 때는 answer를 `...` 또는 `…`로 끝내지 말고, 산출물/링크 전용 섹션 없이 본문을 완결합니다.");

            // The first branch wins while minimum evidence is missing; the persistent-research
            // hint only applies once evidence is met but overall work is still short.
            if (isResearchContext && successfulEvidenceSteps < requiredResearchEvidenceSteps)
            {
                sb.AppendLine("- 리서치 근거 기준을 채우기 전에는 FinalAnswer를 후보에서 제외하고, 검색/읽기/근거 정리 도구만 고릅니다.");
            }
            else if (isPersistentResearchContext && !HasEnoughSuccessfulWorkToFinalize(agent))
            {
                sb.AppendLine("- 최소 근거는 일부 확보했더라도 아직 탐구 라운드를 닫지 말고, 남은 frontier를 더 줄이는 추가 근거/비교/검증 도구를 우선 고릅니다.");
            }

            sb.AppendLine();

            // Parser-error and blocked steps are included too, so the model sees its own earlier
            // malformed replies and gate refusals.
            if (agent.Steps.Count > 0)
            {
                sb.AppendLine("Previous steps:");
                foreach (var step in agent.Steps)
                {
                    // Falls back to "Thinking" when a step has no display name.
                    var displayToolName = string.IsNullOrWhiteSpace(step.ActionDisplayName) ? "Thinking" : step.ActionDisplayName;
                    sb.AppendLine($"단계 {step.StepNumber}:");
                    sb.AppendLine($"  사고: {step.Thought}");
                    sb.AppendLine($"  행동: {displayToolName}");
                    sb.AppendLine($"  관찰: {step.Observation}");
                    if (!string.IsNullOrEmpty(step.Error))
                    {
                        sb.AppendLine($"  오류: {step.Error}");
                    }
                }
                sb.AppendLine();
            }

            // The shown count is capped at the requirement; e.g. 7 evidence steps against a
            // requirement of 6 prints 6/6.
            if (isResearchContext)
            {
                sb.AppendLine($"리서치 근거 진행률: {Math.Min(successfulEvidenceSteps, requiredResearchEvidenceSteps)}/{requiredResearchEvidenceSteps}");
                if (successfulEvidenceSteps < requiredResearchEvidenceSteps)
                {
                    sb.AppendLine($"- FinalAnswer는 Web.Search, Web.FetchPage, Browser.* 성공 step {requiredResearchEvidenceSteps}개 확보 전에는 사용할 수 없습니다.");
                    sb.AppendLine("- 다음 단계는 검색, 페이지 읽기, 브라우저 추출 중 하나로 근거를 더 수집하세요.");
                    sb.AppendLine("- 이번 응답의 tool은 FinalAnswer가 아니라 Web.Search, Web.FetchPage, Browser.* 중 하나여야 합니다.");
                }
                else if (isPersistentResearchContext && !HasEnoughSuccessfulWorkToFinalize(agent))
                {
                    sb.AppendLine("- 근거 최소치는 넘었지만 아직 persistent research tranche를 닫기엔 이릅니다.");
                    // The follow-up line names business frontier questions only in the business
                    // context and generic gaps otherwise.
                    sb.AppendLine(isBusinessOpportunityResearchContext
                        ? "- 다음 단계는 시장 압축, 지불 의사, 경쟁 밀도, acquisition wedge, pricing hypothesis 중 남은 질문을 더 줄이는 도구여야 합니다."
                        : "- 다음 단계는 남은 근거 간극을 더 줄이는 비교, 검증, 구조화 도구여야 합니다.");
                    sb.AppendLine("- 이번 응답의 tool은 FinalAnswer가 아니라 Web.Search, Web.FetchPage, Browser.*, Extract.Structured, Evidence.Save 같은 탐구 도구여야 합니다.");
                }
                else
                {
                    sb.AppendLine("- 근거 기준을 충족했으니 필요한 정리를 마치면 FinalAnswer로 종료할 수 있습니다.");
                }

                sb.AppendLine();
            }

            // Appears for exactly one prompt after a premature FinalAnswer refusal, because the
            // check looks only at the last step.
            if (WasLastStepBlockedPrematureFinalAnswer(agent))
            {
                sb.AppendLine("FINALANSWER REPAIR:");
                sb.AppendLine("- 직전 FinalAnswer는 리서치 근거 부족으로 거부되었습니다.");
                sb.AppendLine("- 이번 응답의 tool은 FinalAnswer가 될 수 없습니다.");
                sb.AppendLine("- Web.Search, Web.FetchPage, Browser.* 중 하나를 사용해 근거를 더 수집하세요.");
                sb.AppendLine("- 예시: {\"thought\":\"공식 근거를 먼저 찾겠습니다.\",\"tool\":\"Web.Search\",\"arguments\":{\"query\":\"핵심 검색어\"}}");
                sb.AppendLine();
            }

            // Driven by the tail of Steps, so this section appears only while the most recent
            // steps are parser-error steps.
            if (CountConsecutiveInvalidResponses(agent) > 0)
            {
                sb.AppendLine("FORMAT REPAIR:");
                sb.AppendLine("- 직전 응답은 JSON이 아닌 일반 문장이라 실패했습니다.");
                sb.AppendLine("- 이번 응답은 설명, 머리말, 코드 블록 없이 JSON 객체 하나만 출력하세요.");
                // When enough work exists, the repair text pushes the model to finish rather than
                // to call another tool.
                if (HasEnoughSuccessfulWorkToFinalize(agent))
                {
                    sb.AppendLine("- 이미 충분한 실행 결과를 확보했으니 이번에는 FinalAnswer 도구 JSON으로 즉시 마무리하세요.");
                }
                else if (isResearchContext)
                {
                    // A plain copy of the count computed at the top; it is 0 outside research.
                    var successfulEvidenceStepsForRepair = successfulEvidenceSteps;
                    if (successfulEvidenceStepsForRepair < requiredResearchEvidenceSteps)
                    {
                        sb.AppendLine($"- 리서치 근거가 아직 {Math.Min(successfulEvidenceStepsForRepair, requiredResearchEvidenceSteps)}/{requiredResearchEvidenceSteps} 입니다. 이번에는 Web.Search, Web.FetchPage, Browser.* 중 하나를 JSON으로 호출하세요.");
                        sb.AppendLine("- 예시: {\"thought\":\"먼저 공식 근거를 찾겠습니다.\",\"tool\":\"Web.Search\",\"arguments\":{\"query\":\"핵심 검색어\"}}");
                    }
                    else
                    {
                        // Within a repair block the persistent wording appears only if finalizing
                        // is still not allowed, mirroring the earlier guidance.
                        sb.AppendLine(isPersistentResearchContext && !HasEnoughSuccessfulWorkToFinalize(agent)
                            ? "- 최소 근거는 있지만 아직 탐구를 더 이어가야 합니다. 이번에는 FinalAnswer 대신 근거/비교/구조화 도구 JSON을 호출하세요."
                            : "- 리서치 근거 기준을 충족했다면 FinalAnswer 도구 JSON으로 종료하고, 아직 부족하면 근거 도구를 JSON으로 호출하세요.");
                    }
                }
                else
                {
                    sb.AppendLine("- 아직 작업이 남았다면 다음 행동에 맞는 허용 도구를 JSON으로 호출하세요.");
                }

                sb.AppendLine();
            }

            // Ends the prompt with a direct question so the model's reply is its next single step.
            sb.AppendLine("Now, what is your next step? Follow the language preference above.");

            return sb.ToString();
        }

        /// <summary>
        /// Builds on the exact prompt that produced the malformed reply and appends retry
        /// instructions plus up to 800 characters of the bad reply, so the model sees its own
        /// mistake.
        /// </summary>
        private string BuildImmediateFormatRepairPrompt(string originalPrompt, LlmResponse malformedResponse, AgentInstance agent)
        {
            // Prefers the raw reply because Thought may hold only part of it; falls back to empty
            // so the preview section is dropped.
            var malformedContent = malformedResponse.RawContent ?? malformedResponse.Thought ?? string.Empty;
            // Starts from the prompt that produced the bad reply, so any FORMAT REPAIR or evidence
            // guidance in it is kept.
            var sb = new StringBuilder(originalPrompt);
            sb.AppendLine();
            sb.AppendLine("FORMAT RETRY:");
            sb.AppendLine("- 직전 응답은 JSON 객체가 아니어서 실행하지 않았습니다. 같은 단계에서 한 번만 즉시 재시도합니다.");
            sb.AppendLine("- 설명, 머리말, 코드 블록 없이 JSON 객체 하나만 출력하세요.");
            // Uses the same finalize gate as BuildPrompt, so retry advice matches what the
            // FinalAnswer checks will later accept.
            if (HasEnoughSuccessfulWorkToFinalize(agent))
            {
                sb.AppendLine("- 충분한 실행 결과가 있다면 FinalAnswer 도구 JSON으로 마무리하세요.");
            }
            else if (IsResearchContext(agent))
            {
                sb.AppendLine("- 아직 탐구가 남아 있다면 FinalAnswer 대신 Web.Search, Web.FetchPage, Browser.*, Extract.Structured, Evidence.Save 같은 탐구 도구 JSON을 호출하세요.");
            }
            else
            {
                sb.AppendLine("- 아직 작업이 남아 있다면 다음 행동에 맞는 허용 도구 JSON을 호출하세요.");
            }

            if (!string.IsNullOrWhiteSpace(malformedContent))
            {
                sb.AppendLine("- 직전 잘못된 응답 미리보기:");
                // Includes at most 800 characters, plus an ellipsis when cut, so a very long prose
                // reply does not double the prompt size.
                sb.AppendLine(Truncate(malformedContent, 800));
            }

            // The example always shows Web.Search, even in non-research runs.
            sb.AppendLine("- 예시: {\"thought\":\"필요한 근거를 먼저 확인하겠습니다.\",\"tool\":\"Web.Search\",\"arguments\":{\"query\":\"핵심 검색어\"}}");
            return sb.ToString();
        }

        private async Task<LlmResponse?> CallLlmAsync(string prompt, CancellationToken cancellationToken)
        {
            // Local wall-clock time, used only to log the round-trip duration.
            var startTime = DateTime.Now;
            // Cleared on every call so a failure message always belongs to the latest call;
            // callers read it right after a null return.
            _lastLlmError = null;
            try
            {
                if (_customLlmPromptHandler != null)
                {
                    // A custom handler bypasses HTTP entirely and reports zero tokens, so
                    // TotalTokensUsed does not grow for custom-handled runs.
                    var customContent = await _customLlmPromptHandler(prompt, cancellationToken);
                    // The custom handler's text is parsed exactly like HTTP content, so it must
                    // follow the same JSON tool format.
                    var customResponse = ParseLlmResponse(customContent);
                    customResponse.TokensUsed = 0;
                    return customResponse;
                }

                // The whole prompt goes in one user message; temperature is fixed at 0.7 and the
                // output budget comes from the reasoning effort.
                var payload = new Dictionary<string, object>
                {
                    ["model"] = _model,
                    ["messages"] = new[] { new { role = "user", content = prompt } },
                    ["temperature"] = 0.7,
                    ["max_completion_tokens"] = TextBillingProfile.GetDefaultOutputTokenBudget(_reasoningEffort)
                };
                if (!string.IsNullOrWhiteSpace(_reasoningEffort))
                {
                    payload["reasoning"] = new { effort = _reasoningEffort };
                }

                // The managed gateway plan may rewrite the payload dictionary in place, so it must
                // run after model, reasoning and token budget are set.
                if (_provider == AiProvider.ManagedCloud)
                {
                    // The plan is built from the prompt, the reasoning effort and the model, then
                    // applied to the payload; the endpoint check selects how it is applied.
                    var plan = SmartManagedAiGateway.BuildPlan([prompt], _reasoningEffort, _model);
                    SmartManagedAiGateway.ApplyToDictionaryPayload(payload, plan, SmartManagedAiGateway.UsesAiChatGateway(_apiEndpoint));
                }

                // Posts to the configured endpoint with the serialized payload as a UTF-8 JSON
                // body.
                var request = new global::System.Net.Http.HttpRequestMessage(global::System.Net.Http.HttpMethod.Post, _apiEndpoint)
                {
                    Content = new global::System.Net.Http.StringContent(
                        JsonSerializer.Serialize(payload),
                        global::System.Text.Encoding.UTF8,
                        "application/json")
                };

                // Omitted for an empty key, so endpoints that need no key can be used as is.
                if (!string.IsNullOrWhiteSpace(_apiKey))
                {
                    request.Headers.Add("Authorization", $"Bearer {_apiKey}");
                }

                // The token cancels the send; the body read that follows is not given the token.
                var response = await _httpClient.SendAsync(request, cancellationToken);
                var responseContent = await response.Content.ReadAsStringAsync();
                var elapsed = DateTime.Now - startTime;

                log.Debug(LOG_CAT, "LLM response received", $"Status={response.StatusCode}, Elapsed={elapsed.TotalMilliseconds:F0}ms");

                if (!response.IsSuccessStatusCode)
                {
                    // Keeps the status code and the first 200 characters of the body, enough to
                    // tell an auth error from a rate limit.
                    _lastLlmError = $"LLM API error: {(int)response.StatusCode} {response.StatusCode}. Body={Truncate(responseContent, 200)}";
                    log.Error(LOG_CAT, "LLM API error", null, _lastLlmError);
                    return null;
                }

                // 응답 파싱
                using var doc = JsonDocument.Parse(responseContent);
                // Assumes an OpenAI-style chat completion shape; a missing "choices" or "message"
                // throws and is reported through the generic catch as an LLM call failure.
                var content = doc.RootElement
                    .GetProperty("choices")[0]
                    .GetProperty("message")
                    .GetProperty("content")
                    .GetString();
                var totalTokens = 0;
                // Usage is optional; without "usage.total_tokens" the call counts as 0 tokens.
                if (doc.RootElement.TryGetProperty("usage", out var usageElement) &&
                    usageElement.TryGetProperty("total_tokens", out var totalTokensElement))
                {
                    // Throws if the value is not an Int32, which the generic catch below reports
                    // as an LLM call failure.
                    totalTokens = totalTokensElement.GetInt32();
                }

                // A null message content becomes an empty string, which ParseLlmResponse turns
                // into a FinalAnswer of "No response".
                var parsed = ParseLlmResponse(content ?? "");
                parsed.TokensUsed = totalTokens;
                return parsed;
            }
            catch (OperationCanceledException)
            {
                // Rethrown rather than returned as null, so cancellation ends the run instead of
                // counting as an LLM failure.
                _lastLlmError = "LLM call cancelled";
                throw;
            }
            catch (global::System.Net.Http.HttpRequestException ex)
            {
                // Network-level failures return null, and the loop turns that into a failed run
                // without retry.
                log.Error(LOG_CAT, "HTTP request failed", ex, null);
                _lastLlmError = $"HTTP request failed: {ex.Message}";
                return null;
            }
            catch (JsonException ex)
            {
                // Covers a body that is not valid JSON, such as an HTML error page returned with a
                // success status.
                log.Error(LOG_CAT, "Failed to parse LLM response JSON", ex, null);
                _lastLlmError = $"Failed to parse LLM response JSON: {ex.Message}";
                return null;
            }
            catch (Exception ex)
            {
                // Also covers KeyNotFoundException from missing response properties and type
                // errors from GetString or GetInt32.
                log.Error(LOG_CAT, "LLM call failed", ex, null);
                _lastLlmError = $"LLM call failed: {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Turns model text into an LlmResponse: a valid JSON object becomes a tool call, empty
        /// text becomes a FinalAnswer, and anything else becomes a malformed response for the
        /// loop's repair path.
        /// </summary>
        private LlmResponse ParseLlmResponse(string? content)
        {
            // Empty content is turned into a FinalAnswer of "No response", so an empty reply ends
            // the run rather than counting as malformed, unless a research gate blocks it.
            if (string.IsNullOrEmpty(content))
            {
                log.Warning(LOG_CAT, "ParseLlmResponse received empty content", null);
                return new LlmResponse
                {
                    Tool = "FinalAnswer",
                    Arguments = new Dictionary<string, object?> { { "answer", "No response" } }
                };
            }

            try
            {
                // Picks a fenced JSON block first, otherwise the first balanced brace span that
                // parses; prose before or after that object is ignored.
                var jsonString = ExtractFirstJsonObject(content);
                if (!string.IsNullOrWhiteSpace(jsonString))
                {
                    // Parsing the string a second time is safe because ExtractFirstJsonObject only
                    // returns text that already parsed or looks like an object.
                    using var doc = JsonDocument.Parse(jsonString);
                    var root = doc.RootElement;

                    // A non-string "tool" makes GetString throw, which the catch below turns into
                    // a malformed response.
                    var hasToolProperty = root.TryGetProperty("tool", out var toolElement);
                    var hasAnswerProperty = root.TryGetProperty("answer", out var answerElement);

                    // RawContent keeps the full reply, including any prose around the JSON, for
                    // logging and promotion.
                    var response = new LlmResponse
                    {
                        Thought = root.TryGetProperty("thought", out var t) ? t.GetString() ?? "" : "",
                        Tool = hasToolProperty ? toolElement.GetString() ?? "" : "",
                        RawContent = content
                    };

                    // arguments 파싱
                    if (root.TryGetProperty("arguments", out var args))
                    {
                        // EnumerateObject throws if "arguments" is not an object, so a string or
                        // array there makes the whole reply malformed.
                        foreach (var prop in args.EnumerateObject())
                        {
                            response.Arguments[prop.Name] = ConvertJsonElement(prop.Value);
                        }
                    }
                    else if (root.TryGetProperty("arguments_json", out var argumentsJsonElement) &&
                             argumentsJsonElement.ValueKind == JsonValueKind.String)
                    {
                        // Used only when "arguments" is absent; a stringified object is decoded
                        // into the same argument map.
                        foreach (var prop in ParseStringifiedArguments(argumentsJsonElement.GetString()))
                        {
                            response.Arguments[prop.Key] = prop.Value;
                        }
                    }

                    // A top-level "answer" is copied into arguments only when arguments did not
                    // already supply one.
                    if (hasAnswerProperty && !response.Arguments.ContainsKey("answer"))
                    {
                        response.Arguments["answer"] = ConvertJsonElement(answerElement);
                    }

                    // An answer-only JSON object without a tool is treated as FinalAnswer.
                    if (string.IsNullOrWhiteSpace(response.Tool) && hasAnswerProperty)
                    {
                        response.Tool = "FinalAnswer";
                        log.Info(LOG_CAT, "Promoted answer-only JSON response to FinalAnswer", null);
                    }

                    // Reached only for a parsed object; extraction returning null falls through to
                    // the malformed path below.
                    log.Debug(LOG_CAT, "LLM response parsed", $"Tool={response.Tool}");
                    return response;
                }
            }
            catch (Exception ex)
            {
                // Swallowed on purpose: any parse error falls through to the malformed path below
                // instead of failing the call.
                log.Warning(LOG_CAT, "Failed to parse LLM JSON response", $"Error={ex.Message}");
            }

            // Marks replies that read like a plan for a next step, which makes promotion to a
            // final answer harder.
            var looksLikeContinuation = LooksLikeContinuationResponse(content);
            log.Warning(LOG_CAT, "Treating raw text as malformed tool response", $"Continuation={looksLikeContinuation}, Preview={Truncate(content, 120)}");

            // JSON 파싱 실패 시 - 형식 오류 step을 거쳐 재시도하고, 반복 실패 시 전체 루프 종료
            return new LlmResponse
            {
                Thought = content,
                RawContent = content,
                IsMalformedResponse = true,
                LooksLikeContinuation = looksLikeContinuation,
                Arguments = new Dictionary<string, object?>()
            };
        }

        private AgentStep CreateInvalidResponseStep(int stepNumber, LlmResponse llmResponse, DateTime timestamp)
        {
            // The raw reply becomes the step's Thought, so the next prompt's history shows exactly
            // what the model wrote.
            var previewSource = llmResponse.RawContent ?? llmResponse.Thought ?? string.Empty;
            return new AgentStep
            {
                StepNumber = stepNumber,
                Thought = previewSource,
                DisplayToolName = "모델 응답 형식 오류",
                Observation = BuildInvalidResponseObservation(previewSource),
                Timestamp = timestamp,
                Error = "도구 JSON 또는 FinalAnswer JSON이 필요합니다.",
                IsParserError = true
            };
        }

        /// <summary>
        /// Uses the whole raw reply as the answer, falling back to Thought and then a fixed
        /// completion text.
        /// </summary>
        private static LlmResponse PromoteMalformedResponseToFinalAnswer(LlmResponse llmResponse)
        {
            // A blank raw reply falls back to Thought, and a null Thought to a fixed completion
            // sentence.
            var answer = !string.IsNullOrWhiteSpace(llmResponse.RawContent)
                ? llmResponse.RawContent
                : llmResponse.Thought ?? "작업을 완료했습니다.";

            // Keeps TokensUsed and RawContent, so token totals and logs still describe the
            // original reply.
            return new LlmResponse
            {
                Thought = llmResponse.Thought,
                Tool = "FinalAnswer",
                Arguments = new Dictionary<string, object?> { ["answer"] = answer },
                TokensUsed = llmResponse.TokensUsed,
                RawContent = llmResponse.RawContent
            };
        }

        /// <summary>
        /// Counts parser-error steps backward from the end, stopping at the first non-parser step;
        /// 0 when Steps is empty.
        /// </summary>
        private static int CountConsecutiveInvalidResponses(AgentInstance agent)
        {
            // Only the tail is counted; e.g. flags [parser, ok, parser, parser] give 2.
            var consecutive = 0;
            for (var i = agent.Steps.Count - 1; i >= 0; i--)
            {
                if (!agent.Steps[i].IsParserErrorStep)
                {
                    break;
                }

                consecutive++;
            }

            return consecutive;
        }

        /// <summary>
        /// Gate for closing a run. Non-research needs one successful action; research additionally
        /// needs the evidence minimum, the action minimum, and for persistent research enough
        /// iterations. E.g. business research needs 6 evidence steps, 10 successful actions and
        /// CurrentIteration of at least min(MaxIterations, 10).
        /// </summary>
        private bool HasEnoughSuccessfulWorkToFinalize(AgentInstance agent)
        {
            var successfulActionSteps = CountSuccessfulActionSteps(agent);
            // With no successful tool step nothing may be finalized, even for non-research goals;
            // a FinalAnswer on the first step is still accepted through the separate gate, which
            // skips non-research runs.
            if (successfulActionSteps == 0)
            {
                return false;
            }

            if (!IsResearchContext(agent))
            {
                return true;
            }

            var requiredEvidenceSteps = GetRequiredResearchEvidenceSteps(agent);
            // Only tool steps whose name is Web.Search, Web.FetchPage or Browser.* count as
            // evidence; other successful tools add to actions only.
            if (CountSuccessfulEvidenceSteps(agent) < requiredEvidenceSteps)
            {
                return false;
            }

            if (successfulActionSteps < GetMinimumSuccessfulActionSteps(agent))
            {
                return false;
            }

            // E.g. persistent non-business research with MaxIterations 8 needs CurrentIteration of
            // at least min(8, 5) = 5.
            if (IsPersistentResearchContext(agent) && agent.CurrentIteration < Math.Min(agent.MaxIterations, GetMinimumSuccessfulActionSteps(agent)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Persistent research only promotes prose on the last or second-to-last iteration;
        /// otherwise prose that reads like a plan is promoted only if it also reads like a
        /// conclusion or the budget is nearly spent.
        /// </summary>
        private bool ShouldPromoteMalformedResponseToFinalAnswer(AgentInstance agent, LlmResponse llmResponse)
        {
            // Prefers the raw reply, falling back to Thought when RawContent is null.
            var content = llmResponse.RawContent ?? llmResponse.Thought;
            if (string.IsNullOrWhiteSpace(content) || !HasEnoughSuccessfulWorkToFinalize(agent))
            {
                return false;
            }

            // E.g. with MaxIterations 10 only iterations 9 and 10 pass this check.
            if (IsPersistentResearchContext(agent) && agent.CurrentIteration < agent.MaxIterations - 1)
            {
                return false;
            }

            // Prose without continuation markers is treated as a finished answer once the work
            // gates pass.
            if (!llmResponse.LooksLikeContinuation)
            {
                return true;
            }

            // A plan-like reply still qualifies when it also has a conclusion marker such as "결론"
            // or "summary".
            return LooksLikeFinalNarrative(content) || agent.CurrentIteration >= (agent.MaxIterations - 1);
        }

        /// <summary>
        /// Only persistent research may end as Completed at the ceiling, treating the budget as a
        /// tranche boundary; with no successful action it still completes if any step produced an
        /// observation.
        /// </summary>
        private bool ShouldSoftCompleteAtIterationCeiling(AgentInstance agent)
        {
            if (!IsPersistentResearchContext(agent))
            {
                return false;
            }

            // A non-positive budget or an unfinished budget never soft-completes.
            if (agent.MaxIterations <= 0 || agent.CurrentIteration < agent.MaxIterations)
            {
                return false;
            }

            if (CountSuccessfulActionSteps(agent) <= 0)
            {
                // E.g. a persistent run whose only steps were failed tools still completes,
                // because "Error:" observations are non-blank.
                return agent.Steps.Any(step => !string.IsNullOrWhiteSpace(step.Observation));
            }

            return true;
        }

        private int CountSuccessfulActionSteps(AgentInstance agent)
        {
            // Counted fresh on each call by scanning all steps, so there is no cached count to
            // keep in sync.
            return agent.Steps.Count(IsSuccessfulActionStep);
        }

        private int CountSuccessfulEvidenceSteps(AgentInstance agent)
        {
            // Evidence steps are a subset of successful action steps, so this count never exceeds
            // CountSuccessfulActionSteps.
            return agent.Steps.Count(step => IsSuccessfulActionStep(step) && IsEvidenceTool(step.ToolName));
        }

        /// <summary>
        /// Non-research runs are never blocked here; their FinalAnswer is accepted at any time.
        /// </summary>
        private bool ShouldBlockPrematureFinalAnswer(AgentInstance agent)
        {
            // For research, a FinalAnswer passes only when HasEnoughSuccessfulWorkToFinalize also
            // passes.
            return IsResearchContext(agent) && !HasEnoughSuccessfulWorkToFinalize(agent);
        }

        private bool WasLastStepBlockedPrematureFinalAnswer(AgentInstance agent)
        {
            var latestStep = agent.Steps.LastOrDefault();
            // Matches the exact Error string set on blocked steps, using ordinal comparison.
            return latestStep != null
                && IsFinalAnswer(latestStep.ToolName)
                && string.Equals(latestStep.Error, "리서치 근거 부족", StringComparison.Ordinal);
        }

        private string BuildPrematureFinalAnswerObservation(AgentInstance agent)
        {
            var successfulEvidenceSteps = CountSuccessfulEvidenceSteps(agent);
            var requiredEvidenceSteps = GetRequiredResearchEvidenceSteps(agent);
            // Persistent runs with the evidence minimum met get a message about closing the
            // tranche too early rather than about missing evidence.
            if (IsPersistentResearchContext(agent) && successfulEvidenceSteps >= requiredEvidenceSteps)
            {
                return $"최소 리서치 근거는 확보했지만 아직 tranche를 닫기엔 이릅니다. 현재 근거 {Math.Min(successfulEvidenceSteps, requiredEvidenceSteps)}/{requiredEvidenceSteps}. 다음 단계에서 Web.Search, Web.FetchPage, Browser.*, Extract.Structured, Evidence.Save 도구로 남은 frontier를 더 줄이세요.";
            }

            // The count shown is capped at the requirement, matching the progress line in the
            // prompt.
            return $"리서치 근거 부족으로 FinalAnswer를 보류했습니다. 현재 근거 {Math.Min(successfulEvidenceSteps, requiredEvidenceSteps)}/{requiredEvidenceSteps}. 다음 단계에서 Web.Search, Web.FetchPage, Browser.* 도구로 근거를 더 수집하세요.";
        }

        /// <summary>
        /// Applies only to business research. Outside deep research an answer passes with at least
        /// 3 ranked entries, 1 rejection marker and no trailing ellipsis; deep research (currently
        /// the same context) also needs 5 pearl headings, 5 distinct AngleKeys, 3 distinct Lanes, 5
        /// "다음 실험" fields and 1 novelty marker.
        /// </summary>
        private bool ShouldBlockInsufficientBusinessResearchAnswer(AgentInstance agent, string? answer, out string observation)
        {
            // Always assigned first so callers get an empty observation whenever no block happens.
            observation = string.Empty;
            if (!IsBusinessOpportunityResearchContext(agent))
            {
                return false;
            }

            // A null answer, such as a present-but-null "answer" argument, becomes empty and is
            // blocked just below.
            var normalizedAnswer = (answer ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedAnswer))
            {
                observation = "사업 연구 답안이 비어 있습니다. 다음 단계에서 대안 가설을 더 검증한 뒤, 최소 3개의 ranked 후보와 버린 가설 이유를 포함해 다시 정리하세요.";
                return true;
            }

            var rankEntryCount = CountBusinessResearchRankEntries(normalizedAnswer);
            var rejectionSignalCount = CountBusinessResearchRejectionSignals(normalizedAnswer);
            // Both three ASCII dots and the single ellipsis character count as an unfinished
            // ending.
            var weakEnding = normalizedAnswer.EndsWith("...", StringComparison.Ordinal)
                || normalizedAnswer.EndsWith("…", StringComparison.Ordinal);
            var isDeepResearchContext = IsDeepResearchContext(agent);
            // The pearl counts are computed only in the deep context and stay zero otherwise.
            var pearlSectionCount = isDeepResearchContext ? CountResearchPearlSections(normalizedAnswer) : 0;
            var distinctAngleKeyCount = isDeepResearchContext ? CountDistinctResearchPearlFieldValues(normalizedAnswer, "AngleKey") : 0;
            var distinctLaneCount = isDeepResearchContext ? CountDistinctResearchPearlFieldValues(normalizedAnswer, "Lane") : 0;
            var nextExperimentCount = isDeepResearchContext ? CountResearchPearlFieldOccurrences(normalizedAnswer, "다음 실험") : 0;
            var noveltySignalCount = isDeepResearchContext ? CountResearchPearlNoveltySignals(normalizedAnswer) : 0;

            // Since deep equals business here, this early return is not reached for the business
            // answers that get this far; the deep branch below decides them.
            if (!isDeepResearchContext && rankEntryCount >= 3 && rejectionSignalCount >= 1 && !weakEnding)
            {
                return false;
            }

            if (isDeepResearchContext)
            {
                // E.g. five pearls with AngleKeys A to E, Lanes X, Y, Z, five "다음 실험" lines, one
                // "역발상" mention, three ranks and one "탈락" pass.
                if (pearlSectionCount >= 5
                    && distinctAngleKeyCount >= 5
                    && distinctLaneCount >= 3
                    && nextExperimentCount >= 5
                    && noveltySignalCount >= 1
                    && rankEntryCount >= 3
                    && rejectionSignalCount >= 1
                    && !weakEnding)
                {
                    return false;
                }

                observation =
                    $"Deep Research tranche 답안이 아직 부족합니다. 현재 pearl {pearlSectionCount}/5개, angleKey {distinctAngleKeyCount}개, lane {distinctLaneCount}개, 다음 실험 {nextExperimentCount}개, 반대/퓨전 신호 {noveltySignalCount}개, ranked 후보 {rankEntryCount}개, 탈락/후순위 표시 {rejectionSignalCount}개입니다. 다음 단계에서 새로운 lane을 더 파고, FinalAnswer에는 `## Pearl 01 · Lane · Title` 형식의 research pearl 5개와 각 pearl의 AngleKey/Lane/핵심 발견/왜 새로운가/근거/실행 방법/예상 임팩트/위험/다음 실험/점수를 완결된 문장으로 다시 정리하세요.";
                return true;
            }

            observation =
                $"사업 연구 답안이 아직 너무 빨리 수렴했습니다. 현재 ranked 후보 {rankEntryCount}개, 탈락/후순위 표시 {rejectionSignalCount}개입니다. 다음 단계에서 대체 family를 더 검증하고, 최소 3개의 ranked 후보와 최소 1개의 버린 가설 이유를 완결된 문장으로 다시 정리하세요.";
            return true;
        }

        /// <summary>
        /// A step counts as successful only if it ran a real tool other than FinalAnswer, has no
        /// Error, and its observation is non-empty and does not start with "Error:".
        /// </summary>
        private bool IsSuccessfulActionStep(AgentStep step)
        {
            // A FinalAnswer step never counts as a successful action, even when it was accepted.
            return step.HasExecutableTool
                && !IsFinalAnswer(step.ToolName)
                && string.IsNullOrWhiteSpace(step.Error)
                && !LooksLikeToolFailureObservation(step.Observation);
        }

        private static bool IsEvidenceTool(string? toolName)
        {
            // Trimmed and compared case-insensitively; e.g. " browser.click " counts as evidence.
            var normalized = (toolName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            // Only these two exact names and the Browser. prefix qualify; names like
            // Web.SearchNews do not.
            return normalized.Equals("Web.Search", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Web.FetchPage", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Browser.", StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeToolFailureObservation(string? observation)
        {
            // Treats a missing observation as failure, so a tool that returns an empty string does
            // not count as success.
            if (string.IsNullOrWhiteSpace(observation))
            {
                return true;
            }

            // Leading whitespace is ignored, and the prefix check is case-insensitive, so "
            // error: timeout" counts as a failure.
            var normalized = observation.TrimStart();
            return normalized.StartsWith("Error:", StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeFinalNarrative(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            // Markers are matched as substrings anywhere in the text; e.g. "핵심" inside any
            // sentence is enough.
            var normalized = content.Trim();
            string[] finalMarkers =
            {
                "요약", "정리", "결론", "추천", "최종", "종합하면", "핵심", "따라서",
                "summary", "in conclusion", "recommend", "overall"
            };

            return finalMarkers.Any(marker => normalized.Contains(marker, StringComparison.OrdinalIgnoreCase));
        }

        private static int CountBusinessResearchRankEntries(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return 0;
            }

            // Line-start numbering such as "1. " or "2위 " takes priority; inline "N위" is counted
            // only when no line-start numbering exists, so the two styles are never summed. Only
            // single digits 1 to 9 match.
            var numberedMatches = Regex.Matches(content, @"(?m)^\s*(?:[1-9][\.\)]|[1-9]위)\s+");
            if (numberedMatches.Count > 0)
            {
                return numberedMatches.Count;
            }

            // Requires a non-word character or the end after "위", so "1위 후보" counts but "1위는" does
            // not, because the Hangul particle is a word character.
            var inlineRankMatches = Regex.Matches(content, @"(?:^|\s)([1-9])위\b");
            return inlineRankMatches.Count;
        }

        /// <summary>
        /// Counts how many distinct markers appear, not how often; repeating "탈락" five times still
        /// counts as 1.
        /// </summary>
        private static int CountBusinessResearchRejectionSignals(string content)
        {
            string[] markers =
            {
                "버린 가설", "탈락", "제외", "기각", "후순위", "밀린 이유"
            };

            // Case-insensitive substring checks over the whole answer.
            return markers.Count(marker => content.Contains(marker, StringComparison.OrdinalIgnoreCase));
        }

        private static int CountResearchPearlSections(string content)
        {
            // Counts lines starting with two or three '#' then "Pearl" and a number,
            // case-insensitively; "# Pearl 1" and "#### Pearl 1" do not count.
            return Regex.Matches(content, @"(?mi)^#{2,3}\s*Pearl\s+\d+").Count;
        }

        private static int CountDistinctResearchPearlFieldValues(string content, string fieldName)
        {
            return ExtractResearchPearlFieldValues(content, fieldName).Count;
        }

        private static int CountResearchPearlFieldOccurrences(string content, string fieldName)
        {
            // Counts every matching field line, so repeated "다음 실험:" lines all add to the total.
            return Regex.Matches(
                    content,
                    @"(?mi)^\s*(?:[-*]\s*)?" + Regex.Escape(fieldName) + @"\s*:",
                    RegexOptions.CultureInvariant)
                .Count;
        }

        private static int CountResearchPearlNoveltySignals(string content)
        {
            string[] markers =
            {
                "반대", "역발상", "퓨전", "fusion", "contrarian", "새 방향", "대체 방향"
            };

            // Counts distinct markers present, not occurrences; e.g. "반대" appearing twice counts
            // once.
            return markers.Count(marker => content.Contains(marker, StringComparison.OrdinalIgnoreCase));
        }

        private static HashSet<string> ExtractResearchPearlFieldValues(string content, string fieldName)
        {
            // Captures the rest of the line after the colon, allowing an optional "-" or "*"
            // bullet before the field name.
            var matches = Regex.Matches(
                content,
                @"(?mi)^\s*(?:[-*]\s*)?" + Regex.Escape(fieldName) + @"\s*:\s*(?<value>[^\r\n]+)");
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in matches)
            {
                // Normalized values that end up empty are skipped, so a field holding only
                // punctuation adds no distinct value.
                var value = NormalizeResearchPearlFieldValue(match.Groups["value"].Value);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    values.Add(value);
                }
            }

            return values;
        }

        private static string NormalizeResearchPearlFieldValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Collapses runs of whitespace to one space before stripping punctuation.
            var normalized = Regex.Replace(value, @"\s+", " ").Trim();
            // Strips punctuation other than '-', '_', '/' and spaces, so "Growth!" and "growth"
            // collapse into one distinct value after the case-insensitive set.
            return Regex.Replace(normalized, @"[^\p{L}\p{Nd}\-_/ ]+", string.Empty).Trim();
        }

        /// <summary>
        /// Keyword match on the goal or runtime prompt; any goal containing "research", "연구" or
        /// similar turns on the evidence gates.
        /// </summary>
        private bool IsResearchContext(AgentInstance agent)
        {
            // An empty goal makes only the runtime prompt and the mission heuristic able to turn
            // research on.
            var goal = agent.Goal ?? string.Empty;
            // The runtime check is a plain substring match, so any profile text containing "Role:
            // Researcher" enables research.
            return _runtimePrompt.Contains("Role: Researcher", StringComparison.OrdinalIgnoreCase)
                || goal.Contains("요청 역할: Researcher", StringComparison.OrdinalIgnoreCase)
                || goal.Contains("research", StringComparison.OrdinalIgnoreCase)
                || goal.Contains("리서치", StringComparison.OrdinalIgnoreCase)
                || goal.Contains("연구", StringComparison.OrdinalIgnoreCase)
                || goal.Contains("조사", StringComparison.OrdinalIgnoreCase)
                || ResearchMissionHeuristics.IsPersistentResearchMission(goal, _runtimePrompt);
        }

        private bool IsPersistentResearchContext(AgentInstance agent)
        {
            // Requires the research context too, so a heuristic match alone does not make a run
            // persistent.
            return IsResearchContext(agent) && ResearchMissionHeuristics.IsPersistentResearchMission(agent.Goal, _runtimePrompt);
        }

        private bool IsBusinessOpportunityResearchContext(AgentInstance agent)
        {
            // Nested above persistent, so business implies persistent, which implies research.
            return IsPersistentResearchContext(agent) && ResearchMissionHeuristics.IsBusinessOpportunityMission(agent.Goal, _runtimePrompt);
        }

        /// <summary>
        /// Deep research currently means exactly business opportunity research, so the pearl rules
        /// and business rules always apply together.
        /// </summary>
        private bool IsDeepResearchContext(AgentInstance agent)
        {
            return IsBusinessOpportunityResearchContext(agent);
        }

        /// <summary>
        /// Evidence minimum by context: 6 for business, 4 for persistent,
        /// RequiredResearchEvidenceSteps (2) for other research, 0 outside research.
        /// </summary>
        private int GetRequiredResearchEvidenceSteps(AgentInstance agent)
        {
            if (!IsResearchContext(agent))
            {
                return 0;
            }

            // Checked from the narrowest context outward so business takes precedence over
            // persistent.
            return IsBusinessOpportunityResearchContext(agent)
                ? 6
                : IsPersistentResearchContext(agent) ? 4 : RequiredResearchEvidenceSteps;
        }

        /// <summary>
        /// Successful action minimum by context: 10 business, 5 persistent, 1 otherwise.
        /// </summary>
        private int GetMinimumSuccessfulActionSteps(AgentInstance agent)
        {
            if (!IsResearchContext(agent))
            {
                return 1;
            }

            // Non-persistent research needs just one successful action, the same as non-research.
            return IsBusinessOpportunityResearchContext(agent)
                ? 10
                : IsPersistentResearchContext(agent) ? 5 : 1;
        }

        private string BuildInvalidResponseObservation(string? rawContent)
        {
            // Line breaks become spaces so the preview fits on one line in the step history.
            var normalized = (rawContent ?? string.Empty)
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim();

            return string.IsNullOrWhiteSpace(normalized)
                ? "모델이 도구 JSON 대신 일반 문장을 반환했습니다. 다음 응답에서는 JSON 객체 하나만 출력해야 합니다."
                : $"모델이 도구 JSON 대신 일반 문장을 반환했습니다. 다음 응답에서는 JSON 객체 하나만 출력해야 합니다. 원문: {Truncate(normalized, 140)}";
        }

        /// <summary>
        /// JSON null and undefined become empty strings rather than null, so tools receive "" for a
        /// null argument. Integers that fit in a long stay long; other numbers become double.
        /// </summary>
        private static object? ConvertJsonElement(JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number => element.TryGetInt64(out var longValue) ? longValue : element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => string.Empty,
                JsonValueKind.Undefined => string.Empty,
                JsonValueKind.Object => ConvertJsonObject(element),
                JsonValueKind.Array => ConvertJsonArray(element),
                _ => element.ToString()
            };
        }

        /// <summary>
        /// Nested objects use case-insensitive keys, unlike the top-level Arguments dictionary
        /// whose comparer is set by LlmResponse.
        /// </summary>
        private static Dictionary<string, object?> ConvertJsonObject(JsonElement element)
        {
            // Builds a fresh dictionary per nested object, recursing through ConvertJsonElement.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                values[property.Name] = ConvertJsonElement(property.Value);
            }

            return values;
        }

        /// <summary>
        /// Throws JsonException on malformed text or a non-object root; ParseLlmResponse catches it
        /// and treats the whole reply as malformed.
        /// </summary>
        private static Dictionary<string, object?> ParseStringifiedArguments(string? argumentsJson)
        {
            // Blank input yields an empty map, so an empty "arguments_json" string leaves
            // Arguments unchanged.
            if (string.IsNullOrWhiteSpace(argumentsJson))
            {
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            }

            // Throws JsonException on invalid text; ParseLlmResponse's catch turns that into a
            // malformed reply.
            using var doc = JsonDocument.Parse(argumentsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("arguments_json must decode to a JSON object.");
            }

            return ConvertJsonObject(doc.RootElement);
        }

        private static List<object?> ConvertJsonArray(JsonElement element)
        {
            // Elements are converted recursively, so arrays of objects become lists of
            // dictionaries.
            var values = new List<object?>();
            foreach (var item in element.EnumerateArray())
            {
                values.Add(ConvertJsonElement(item));
            }

            return values;
        }

        private static string? ExtractFirstJsonObject(string content)
        {
            // Blank content returns null, and the caller then treats the reply as malformed.
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            // A fenced block is only used if its body, after dropping a leading "json" language
            // tag line, both starts with '{' and ends with '}'; otherwise the raw brace scan below
            // still runs over the whole content, fences included.
            var fencedCodeStart = content.IndexOf("```", StringComparison.Ordinal);
            // Only the first fence pair is inspected; a JSON object in a later fenced block is
            // found only by the brace scan.
            if (fencedCodeStart >= 0)
            {
                var fencedCodeEnd = content.IndexOf("```", fencedCodeStart + 3, StringComparison.Ordinal);
                if (fencedCodeEnd > fencedCodeStart)
                {
                    // The body excludes both fence markers but still contains any language tag on
                    // its first line.
                    var fencedCodeBody = content.Substring(fencedCodeStart + 3, fencedCodeEnd - (fencedCodeStart + 3));
                    fencedCodeBody = fencedCodeBody.Trim();
                    var newlineIndex = fencedCodeBody.IndexOf('\n');
                    // A tag line is dropped only when it is exactly "json", ignoring case; other
                    // tags stay and make the object check fail.
                    if (newlineIndex > 0 && fencedCodeBody.Substring(0, newlineIndex).Trim().Equals("json", StringComparison.OrdinalIgnoreCase))
                    {
                        fencedCodeBody = fencedCodeBody.Substring(newlineIndex + 1).Trim();
                    }

                    // Only the outer braces are checked here; the body is not parsed, so invalid
                    // JSON in a fence is returned and fails later in ParseLlmResponse.
                    if (LooksLikeJsonObject(fencedCodeBody))
                    {
                        return fencedCodeBody;
                    }
                }
            }

            // Fallback scan: try every '{' as a start, track depth while skipping braces inside
            // quoted strings (honoring backslash escapes), and return the first balanced span that
            // JsonDocument accepts. Prose like "use {x} then {\"tool\":...}" fails on "{x}" and
            // the scan resumes at the next '{'.
            for (var start = 0; start < content.Length; start++)
            {
                // Each '{' starts a new attempt, so the cost grows with the number of braces in a
                // long reply.
                if (content[start] != '{')
                {
                    continue;
                }

                var depth = 0;
                var inString = false;
                var escaped = false;

                for (var i = start; i < content.Length; i++)
                {
                    var c = content[i];

                    // Inside a string only quote and escape handling matter, so braces in values
                    // such as "a{b" do not change depth.
                    if (inString)
                    {
                        if (escaped)
                        {
                            escaped = false;
                        }
                        else if (c == '\\')
                        {
                            escaped = true;
                        }
                        else if (c == '"')
                        {
                            inString = false;
                        }

                        continue;
                    }

                    if (c == '"')
                    {
                        inString = true;
                        continue;
                    }

                    if (c == '{')
                    {
                        depth++;
                    }
                    else if (c == '}')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            // The candidate spans from this start to the matching close brace,
                            // inclusive.
                            var candidate = content.Substring(start, i - start + 1);
                            try
                            {
                                using var validationDoc = JsonDocument.Parse(candidate);
                                return candidate;
                            }
                            catch
                            {
                                // Continue searching from a later brace if this was not a valid object.
                                break;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A shape check only, used for fenced blocks.
        /// </summary>
        private static bool LooksLikeJsonObject(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            return text.StartsWith("{", StringComparison.Ordinal)
                   && text.EndsWith("}", StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts "FinalAnswer" and "final_answer" in any case; a null or empty name is never a
        /// final answer.
        /// </summary>
        private bool IsFinalAnswer(string? toolName)
        {
            // Null and empty names return false, so steps without a tool never count as final.
            if (string.IsNullOrEmpty(toolName)) return false;
            // Lowercased with the invariant culture, so the result does not depend on the
            // machine's locale.
            var normalized = toolName.ToLowerInvariant();
            return normalized == "finalanswer" || normalized == "final_answer";
        }

        private static bool LooksLikeContinuationResponse(string? content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            var normalized = content.Trim();
            string[] continuationMarkers =
            {
                "다음 단계", "다음으로", "먼저", "그 다음", "그 뒤", "이후",
                "진행하겠습니다", "확인하겠습니다", "수집하겠습니다", "보강하기 위해",
                "교차검증", "next step", "i will", "we will", "then ", "continue"
            };

            // Substring matching, so markers like "then " or "이후" can also match inside longer
            // sentences that merely mention them.
            return continuationMarkers.Any(marker => normalized.Contains(marker, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The result can be up to maxLength + 3 characters because of the appended ellipsis.
        /// </summary>
        private string Truncate(string? text, int maxLength)
        {
            // Null or empty input yields an empty string, so log lines never show "null".
            if (string.IsNullOrEmpty(text)) return "";
            if (text.Length > maxLength)
                return text.Substring(0, maxLength) + "...";
            return text;
        }

        // === Events ===
        
        public event Action<AgentInstance, AgentStep>? OnStepStarted;
        /// <summary>
        /// Raised for every step, including parser-error steps, blocked FinalAnswers, failed tools
        /// and approved or rejected steps.
        /// </summary>
        public event Action<AgentInstance, AgentStep>? OnStepCompleted;
        /// <summary>
        /// Raised just before the loop returns in Waiting; the handler is expected to lead to a
        /// ResumeAfterApprovalAsync call.
        /// </summary>
        public event Action<AgentInstance, AgentStep>? OnApprovalRequired;
        /// <summary>
        /// Raised for an accepted FinalAnswer, a soft completion at the iteration ceiling, and a
        /// user rejection.
        /// </summary>
        public event Action<AgentInstance>? OnAgentCompleted;
        /// <summary>
        /// Carries the same text as LastError, except the generic-exception path, which passes the
        /// exception message directly.
        /// </summary>
        public event Action<AgentInstance, string>? OnAgentFailed;
        /// <summary>
        /// Raised only when a run starts.
        /// </summary>
        public event Action<string>? OnLog;

        /// <summary>
        /// Set only by StartAgentAsync; it keeps pointing at the last run after it completes or
        /// fails.
        /// </summary>
        public AgentInstance? CurrentAgent { get; private set; }
    }

}
