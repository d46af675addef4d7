namespace ZalvoTo.Shared.Services
{
    /// <summary>
    /// Normalizes, hashes and words the condition and the observed result of an external wait
    /// step (a step that sleeps without an AI request until the user records what happened).
    /// </summary>
    internal static class TaskExternalWaitPolicy
    {
        public const int MaxCondition = 4000;
        public const int MaxObservation = 4000;

        /// <summary>
        /// Trimmed, with line breaks folded to "\n" and clipped; applying it twice gives the same
        /// text, so a saved condition compares equal to a freshly derived one.
        /// </summary>
        public static string Condition(string? text)
        {
            var condition = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            return condition.Length > MaxCondition ? condition[..MaxCondition].TrimEnd() : condition;
        }

        /// <summary>The user's report of the external result: required, bounded, no NUL.</summary>
        public static string Observation(string? text)
        {
            var observation = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            if (observation.Length == 0)
                throw new InvalidOperationException("Describe the external result that was observed.");
            if (observation.Length > MaxObservation || observation.IndexOf('\0') >= 0)
                throw new InvalidOperationException($"The external result must be at most {MaxObservation} characters.");
            return observation;
        }

        public static string ObservationHash(string observation) =>
            CanvasImageBatchPolicy.Hash("external-wait-observation-v1\n" + observation);

        /// <summary>Binds the condition to its Task and step, so a hash copied from another step does not verify.</summary>
        public static string ConditionHash(Guid rootId, Guid stepId, string condition) =>
            CanvasImageBatchPolicy.Hash("external-wait-condition-v1\n" + rootId.ToString("D") + "\n" +
                stepId.ToString("D") + "\n" + condition);

        /// <summary>What the step hands to the work that depends on it.</summary>
        public static string Handoff(string condition, string observation, string source) =>
            "External condition:\n" + condition + "\n\nObserved result (" + source + "):\n" + observation;

        public static string WaitingBody(string condition) =>
            "Waiting for an external result. No AI request is running.\n\nCondition:\n" + condition;

        public static string ObservedBody(string condition, string observation, string source) =>
            "External result recorded (" + source + ").\n\nCondition:\n" + condition + "\n\nObserved:\n" + observation;
    }
}
