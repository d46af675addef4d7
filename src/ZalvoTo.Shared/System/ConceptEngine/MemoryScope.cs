using System;
using System.Collections.Generic;

namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>
    /// A memory scope represents a level in the call stack.
    /// Variables are looked up in the current scope first, then traversed up to parents.
    /// </summary>
    public class MemoryScope
    {
        /// <summary>
        /// Dictionary mapping variable ConceptIDs to their memory slots.
        /// </summary>
        private readonly Dictionary<ulong, MemorySlot> variables = new();

        /// <summary>
        /// Parent scope for variable lookup chain.
        /// </summary>
        public MemoryScope? Parent { get; set; }

        /// <summary>
        /// Human-readable name for debugging (e.g., function name, loop label).
        /// </summary>
        public string ScopeName { get; set; }

        public MemoryScope(string name = "anonymous")
        {
            ScopeName = name;
        }

        /// <summary>
        /// Set a variable in this scope.
        /// </summary>
        public void SetVariable(ulong nameId, ulong typeId, object? value)
        {
            if (!variables.ContainsKey(nameId))
            {
                // A slot is created only on first write, so a later write keeps the same slot
                // object for anyone already holding it.
                variables[nameId] = new MemorySlot();
            }

            var slot = variables[nameId];
            slot.Value = value;
            slot.TypeId = typeId;
            slot.IsDirty = true;
            slot.LastAccessTime = DateTime.Now;
        }

        /// <summary>
        /// Retrieve a variable from this scope or any parent scope.
        /// Returns null if not found anywhere in the chain.
        /// </summary>
        public MemorySlot? GetVariable(ulong nameId)
        {
            if (variables.TryGetValue(nameId, out var slot))
            {
                // Only a direct hit updates the access time at this level; for inherited names the
                // parent updates its own slot.
                slot.LastAccessTime = DateTime.Now;
                return slot;
            }

            // Search parent chain
            return Parent?.GetVariable(nameId);
        }

        /// <summary>
        /// Check if this scope has a variable.
        /// </summary>
        public bool HasVariable(ulong nameId)
        {
            // Checks this scope only, unlike GetVariable.
            return variables.ContainsKey(nameId);
        }

        /// <summary>
        /// Get all variable IDs in this scope (not parents).
        /// </summary>
        public IEnumerable<ulong> GetAllVariableIds() => variables.Keys;

        /// <summary>
        /// Clear the dirty flag for all variables in this scope.
        /// </summary>
        public void ClearDirtyFlags()
        {
            foreach (var slot in variables.Values)
            {
                slot.IsDirty = false;
            }
        }
    }
}
