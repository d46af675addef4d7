namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>
    /// The runtime's variable memory: a stack of scopes over one global scope. Lookups walk from
    /// the innermost scope outwards; writes go to the innermost scope.
    /// </summary>
    public class MemoryContext
    {
        private MemoryScope current = new("global");

        /// <summary>Number of scopes on the stack, counting the global scope.</summary>
        public int Depth { get; private set; } = 1;

        public void PushScope(string name)
        {
            current = new MemoryScope(string.IsNullOrWhiteSpace(name) ? "anonymous" : name) { Parent = current };
            Depth++;
        }

        /// <summary>Leaves the innermost scope; the global scope is never popped.</summary>
        public void PopScope()
        {
            if (current.Parent == null)
            {
                return;
            }

            current = current.Parent;
            Depth--;
        }

        public void SetVariable(ulong nameId, ulong typeId, object? value) => current.SetVariable(nameId, typeId, value);

        public MemorySlot? GetVariable(ulong nameId) => current.GetVariable(nameId);

        /// <summary>Drops every scope and variable, leaving an empty global scope.</summary>
        public void Reset()
        {
            current = new MemoryScope("global");
            Depth = 1;
        }
    }
}
