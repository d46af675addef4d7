using System.Collections.Generic;

namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>
    /// Knowledge base storing composite concepts learned by the system.
    /// This is the "long-term memory" for behaviors.
    /// </summary>
    public class KnowledgeBase
    {
        /// <summary>
        /// Primary index: concept ID -> concept
        /// </summary>
        private readonly Dictionary<ulong, CompositeConcept> concepts = new();

        /// <summary>
        /// Secondary index: name -> concept ID
        /// </summary>
        private readonly Dictionary<string, ulong> nameIndex = new();

        /// <summary>
        /// Register a composite concept in the knowledge base.
        /// </summary>
        public void Register(CompositeConcept concept)
        {
            if (concept == null)
                return;

            // Re-registering an ID replaces the stored concept.
            concepts[concept.Id] = concept;

            if (!string.IsNullOrEmpty(concept.Name))
            {
                // Names are stored case-insensitively, and a duplicate name moves to the newest
                // ID. The old concept's name entry is not cleared when an ID is replaced under a
                // new name.
                nameIndex[concept.Name.ToLowerInvariant()] = concept.Id;
            }
        }

        /// <summary>
        /// Retrieve a concept by ID.
        /// Returns null if not found.
        /// </summary>
        public CompositeConcept? Get(ulong id)
        {
            if (concepts.TryGetValue(id, out var concept))
            {
                // Reads count as use: every lookup, including GetByName, changes LastUsedAt and
                // UsageCount.
                concept.LastUsedAt = global::System.DateTime.Now;
                concept.UsageCount++;
                return concept;
            }
            return null;
        }

        /// <summary>
        /// Retrieve a concept by name.
        /// </summary>
        public CompositeConcept? GetByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            if (nameIndex.TryGetValue(name.ToLowerInvariant(), out ulong id))
            {
                return Get(id);
            }
            return null;
        }

        /// <summary>
        /// Check if a concept exists.
        /// </summary>
        public bool Contains(ulong id) => concepts.ContainsKey(id);

        /// <summary>
        /// Get all concepts.
        /// </summary>
        public IEnumerable<CompositeConcept> GetAll() => concepts.Values;

        /// <summary>
        /// Get count of concepts in the knowledge base.
        /// </summary>
        public int Count => concepts.Count;

        /// <summary>
        /// Remove a concept (for debugging / cleanup).
        /// </summary>
        public bool Remove(ulong id)
        {
            if (concepts.TryGetValue(id, out var concept))
            {
                concepts.Remove(id);
                if (!string.IsNullOrEmpty(concept.Name))
                {
                    // Removes the name key even if it now points to another ID that took over the
                    // same name.
                    nameIndex.Remove(concept.Name.ToLowerInvariant());
                }
                return true;
            }
            return false;
        }
    }

}
