using System;

namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>
    /// Represents a single variable slot in memory with its value and metadata.
    /// </summary>
    public class MemorySlot
    {
        /// <summary>
        /// The actual value stored in this slot.
        /// </summary>
        public object? Value { get; set; }

        /// <summary>
        /// The ConceptID representing the type of this value (e.g., TYPE_INT, TYPE_STRING).
        /// </summary>
        public ulong TypeId { get; set; }

        /// <summary>
        /// Flag indicating if this value has been modified since last checkpoint.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Last time this slot was accessed (for memory management).
        /// </summary>
        public DateTime LastAccessTime { get; set; }

        public MemorySlot() 
        {
            // Unlike the value constructor, this leaves IsDirty false and TypeId 0 until a value
            // is set.
            LastAccessTime = DateTime.Now;
        }

        public MemorySlot(object? value, ulong typeId = 0)
        {
            Value = value;
            TypeId = typeId;
            IsDirty = true;
            LastAccessTime = DateTime.Now;
        }
    }

}
