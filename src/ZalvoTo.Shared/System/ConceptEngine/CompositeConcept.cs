using System.Collections.Generic;
using System;

namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>
    /// A composite concept: a sequence of other concepts that can be executed as a unit.
    /// This allows the system to learn and reuse patterns.
    /// </summary>
    public class CompositeConcept
    {
        /// <summary>
        /// High-bit ID (domain=0xFF) identifying this composite concept.
        /// </summary>
        public ulong Id { get; set; }

        /// <summary>
        /// Human-readable name for this concept (e.g., "print_greeting").
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Description of what this concept does.
        /// </summary>
        public string Description { get; set; } = "";

        /// <summary>
        /// The sequence of concept IDs that make up this composite.
        /// When executed, these are executed in order.
        /// </summary>
        public List<ulong> DefinitionSequence { get; set; } = new();

        /// <summary>
        /// Number of parameters this concept expects.
        /// </summary>
        public int ParameterCount { get; set; }

        /// <summary>
        /// Names of the parameters (for debugging and error messages).
        /// </summary>
        public List<string> ParameterNames { get; set; } = new();

        /// <summary>
        /// When this concept was created.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// When this concept was last used.
        /// </summary>
        public DateTime LastUsedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// How many times this concept has been executed.
        /// </summary>
        public int UsageCount { get; set; }

        /// <summary>
        /// Default constructor for serialization.
        /// </summary>
        public CompositeConcept() { }

        /// <summary>
        /// Create a composite concept with a name and sequence.
        /// </summary>
        public CompositeConcept(ulong id, string name, List<ulong> sequence)
        {
            // Only these three fields are set; ParameterCount stays 0, so the runtime binds no
            // arguments unless a caller sets it.
            Id = id;
            Name = name ?? "";
            // A null sequence becomes empty, which the runtime treats as a no-op with a warning.
            DefinitionSequence = sequence ?? new List<ulong>();
        }
    }

}
