using System;
using System.Collections.Generic;

namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>
    /// The execution engine for the ConceptEngine.
    /// Executes sequences of ConceptIDs by dispatching to either:
    /// - NativeFunctionEngine (HardWired C# behaviors)
    /// - KnowledgeBase (SoftWired learned composite behaviors)
    /// </summary>
    public class ConceptRuntime
    {
        private MemoryContext memory;
        private NativeFunctionEngine nativeEngine;
        private KnowledgeBase knowledgeBase;
        private const string LOG_CAT = "ConceptRuntime";
        private readonly LogService log = LogService.Instance;
        /// <summary>
        /// This depth only rises for composites; native calls do not count.
        /// </summary>
        private int currentDepth;

        /// <summary>
        /// Maximum recursion depth to prevent stack overflow.
        /// </summary>
        public int MaxRecursionDepth { get; set; } = 100;

        /// <summary>
        /// Total number of concept executions since startup.
        /// </summary>
        public int TotalExecutions { get; private set; }

        /// <summary>
        /// Total number of successful executions.
        /// </summary>
        public int SuccessfulExecutions { get; private set; }

        /// <summary>
        /// Total number of failed executions.
        /// </summary>
        public int FailedExecutions { get; private set; }

        /// <summary>
        /// Event fired when a concept execution starts.
        /// </summary>
        public event Action<ulong, string>? OnConceptExecuting;

        /// <summary>
        /// Event fired when a concept execution completes.
        /// </summary>
        public event Action<ulong, string, bool>? OnConceptExecuted;

        public ConceptRuntime(NativeFunctionEngine nativeEngine, KnowledgeBase knowledgeBase)
        {
            this.nativeEngine = nativeEngine ?? throw new ArgumentNullException(nameof(nativeEngine));
            this.knowledgeBase = knowledgeBase ?? throw new ArgumentNullException(nameof(knowledgeBase));
            this.memory = new MemoryContext();

            log.Info(LOG_CAT, "ConceptRuntime initialized");
        }

        /// <summary>
        /// Construct a runtime that uses an existing memory context.
        /// </summary>
        public ConceptRuntime(NativeFunctionEngine nativeEngine, KnowledgeBase knowledgeBase, MemoryContext memory)
        {
            this.nativeEngine = nativeEngine ?? throw new ArgumentNullException(nameof(nativeEngine));
            this.knowledgeBase = knowledgeBase ?? throw new ArgumentNullException(nameof(knowledgeBase));
            this.memory = memory ?? throw new ArgumentNullException(nameof(memory));

            log.Info(LOG_CAT, "ConceptRuntime initialized with custom MemoryContext");
        }

        /// <summary>
        /// Get the underlying memory context.
        /// </summary>
        public MemoryContext Memory => memory;

        /// <summary>
        /// Execute a sequence of concepts.
        /// Handles pointer advancement internally so native functions don't need to.
        /// </summary>
        public void ExecuteSequence(List<ulong> conceptIds)
        {
            if (conceptIds == null || conceptIds.Count == 0)
            {
                log.Warning(LOG_CAT, "ExecuteSequence called with empty sequence");
                return;
            }

            log.Debug(LOG_CAT, "ExecuteSequence started", $"Count={conceptIds.Count}");

            // The step comes from ExecuteSingle, which is always at least 1, so the loop always
            // ends.
            int i = 0;
            while (i < conceptIds.Count)
            {
                try
                {
                    ulong currentId = conceptIds[i];
                    int skip = ExecuteSingle(currentId, conceptIds, i);
                    i += skip;
                }
                catch (Exception ex)
                {
                    log.Error(LOG_CAT, $"ExecuteSequence failed at pointer {i}", ex);
                    // Failures can be counted again here after Execute already counted them, so
                    // FailedExecutions can exceed the real number of failures.
                    FailedExecutions++;
                    throw;
                }
            }

            log.Debug(LOG_CAT, "ExecuteSequence completed");
        }

        /// <summary>
        /// Execute a single concept with optional argument pre-loading.
        /// </summary>
        public void Execute(ulong conceptId, List<ulong>? args = null)
        {
            args ??= new List<ulong>();

            TotalExecutions++;

            // Checked before dispatch; reaching the limit throws without entering the concept.
            if (currentDepth >= MaxRecursionDepth)
            {
                string msg = $"Max recursion depth ({MaxRecursionDepth}) exceeded";
                log.Error(LOG_CAT, msg, null, $"ConceptId={ConceptIdBuilder.ToHexString(conceptId)}");
                FailedExecutions++;
                throw new InvalidOperationException(msg);
            }

            var functionName = nativeEngine.GetFunctionName(conceptId);
            log.Debug(LOG_CAT, "Executing concept", $"ID={ConceptIdBuilder.ToHexString(conceptId)}, Name={functionName}, Depth={currentDepth}");
            OnConceptExecuting?.Invoke(conceptId, functionName);

            bool success = false;
            var startTime = DateTime.Now;

            try
            {
                // 1. Check if it's a HardWired function
                if (nativeEngine.IsRegistered(conceptId))
                {
                    log.Debug(LOG_CAT, "Executing HardWired function: " + functionName);
                    nativeEngine.Execute(conceptId, memory, args);
                    success = true;
                    SuccessfulExecutions++;
                    return;
                }

                // 2. Check if it's a SoftWired composite concept
                if (knowledgeBase.Contains(conceptId))
                {
                    // Get, not a second lookup, so usage stats update on each run.
                    var composite = knowledgeBase.Get(conceptId);
                    if (composite == null)
                    {
                        string msg = "Concept was reported as present but could not be loaded: " + ConceptIdBuilder.ToHexString(conceptId);
                        log.Error(LOG_CAT, msg);
                        FailedExecutions++;
                        throw new KeyNotFoundException(msg);
                    }

                    log.Debug(LOG_CAT, "Executing SoftWired concept: " + composite.Name, $"SubCount={composite.DefinitionSequence.Count}");

                    // Track recursion depth for SoftWired concepts
                    currentDepth++;
                    // Every composite gets its own scope. The finally below pops it and restores
                    // depth even when the body throws.
                    memory.PushScope(composite.Name);
                    try
                    {
                        // Pre-bind arguments to parameters
                        for (int i = 0; i < Math.Min(args.Count, composite.ParameterCount); i++)
                        {
                            // Parameters live at fixed slot IDs 0x80000000 + index. For example,
                            // the second argument binds to 0x80000001.
                            ulong paramId = 0x80000000UL + (ulong)i;
                            // Arguments are variable IDs and are resolved through the caller's
                            // scope chain; if lookup fails, the parameter is left unset.
                            var slot = memory.GetVariable(args[i]);
                            if (slot != null)
                            {
                                memory.SetVariable(paramId, slot.TypeId, slot.Value);
                            }
                        }

                        ExecuteSequence(composite.DefinitionSequence);
                        success = true;
                        SuccessfulExecutions++;
                    }
                    finally
                    {
                        memory.PopScope();
                        currentDepth--;
                    }
                    return;
                }

                // 3. Concept not found
                string errorMsg = "Unknown concept: " + ConceptIdBuilder.ToHexString(conceptId);
                log.Error(LOG_CAT, errorMsg);
                FailedExecutions++;
                throw new KeyNotFoundException(errorMsg);
            }
            catch (Exception ex) when (ex is not InvalidOperationException and not KeyNotFoundException)
            {
                log.Error(LOG_CAT, "Execution failed for " + ConceptIdBuilder.ToHexString(conceptId), ex);
                FailedExecutions++;
                throw;
            }
            finally
            {
                var elapsed = DateTime.Now - startTime;
                log.Debug(LOG_CAT, "Concept execution finished", $"Success={success}, Elapsed={elapsed.TotalMilliseconds:F2}ms");
                OnConceptExecuted?.Invoke(conceptId, functionName, success);
            }
        }

        /// <summary>
        /// Execute a single concept at the given position in a sequence.
        /// Handles pointer advancement for special cases (like actions with arguments).
        /// Returns number of positions advanced (usually 1).
        /// </summary>
        private int ExecuteSingle(ulong id, List<ulong> sequence, int position)
        {
            var domain = ConceptIdBuilder.GetDomain(id);

            switch (domain)
            {
                case ConceptIdBuilder.DOMAIN_LOGIC:
                    return ExecuteLogic(id, sequence, position);

                case ConceptIdBuilder.DOMAIN_ACTION:
                    return ExecuteAction(id, sequence, position);

                case ConceptIdBuilder.DOMAIN_DATA:
                    // Data tokens are parameters, skip them
                    log.Debug(LOG_CAT, "Data token skipped", "ID=" + ConceptIdBuilder.ToHexString(id));
                    return 1;

                case ConceptIdBuilder.DOMAIN_RELATION:
                    // Relation tokens are parameters, skip them
                    log.Debug(LOG_CAT, "Relation token skipped", "ID=" + ConceptIdBuilder.ToHexString(id));
                    return 1;

                case ConceptIdBuilder.DOMAIN_COMPOSITE:
                    // Composite concepts are executed via Execute()
                    Execute(id);
                    return 1;

                default:
                    log.Warning(LOG_CAT, $"Unknown domain: {domain}", "ID=" + ConceptIdBuilder.ToHexString(id));
                    return 1;
            }
        }

        /// <summary>
        /// Execute a logic (control) concept.
        /// Logic concepts are currently only logged.
        /// </summary>
        private int ExecuteLogic(ulong id, List<ulong> sequence, int position)
        {
            log.Debug(LOG_CAT, "Logic execution (not implemented)", "ID=" + ConceptIdBuilder.ToHexString(id));
            return 1;
        }

        /// <summary>
        /// Execute an action concept.
        /// Actions typically take one or more data arguments.
        /// This method collects arguments and passes them to the action.
        /// </summary>
        private int ExecuteAction(ulong id, List<ulong> sequence, int position)
        {
            // Collect arguments: subsequent data concepts
            var args = new List<ulong>();
            // Up to 3 following IDs of any domain except action or logic are consumed as
            // arguments. That includes composite IDs, which are then passed instead of executed.
            for (int i = position + 1; i < sequence.Count && args.Count < 3; i++)
            {
                ulong nextId = sequence[i];
                byte domain = ConceptIdBuilder.GetDomain(nextId);

                // Stop if we hit another action or logic
                if (domain == ConceptIdBuilder.DOMAIN_ACTION || domain == ConceptIdBuilder.DOMAIN_LOGIC)
                    break;

                args.Add(nextId);
            }

            log.Debug(LOG_CAT, $"ExecuteAction", $"ID={ConceptIdBuilder.ToHexString(id)}, Args={args.Count}");

            // Execute the action with collected arguments
            Execute(id, args);

            // Return: 1 (for the action) + number of args consumed
            return 1 + args.Count;
        }

        /// <summary>
        /// Reset the runtime to a clean state.
        /// </summary>
        public void Reset()
        {
            // Resets the memory passed to the constructor, which other holders may share.
            memory.Reset();
            currentDepth = 0;
            TotalExecutions = 0;
            SuccessfulExecutions = 0;
            FailedExecutions = 0;
            log.Info(LOG_CAT, "ConceptRuntime reset");
        }

        /// <summary>
        /// Get execution statistics.
        /// </summary>
        public string GetStats()
        {
            return $"Total: {TotalExecutions}, Success: {SuccessfulExecutions}, Failed: {FailedExecutions}";
        }
    }
}
