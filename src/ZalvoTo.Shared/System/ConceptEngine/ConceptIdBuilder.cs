using System;

namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>
    /// Utility for constructing and managing 64-bit Concept IDs.
    /// 
    /// Structure (64 bits):
    /// [63:56] Domain (8 bits) - Logic, Data, Action, Relation, Composite
    /// [55:48] Type (8 bits) - Subtype within domain
    /// [47:32] Layer (16 bits) - Hardware (0) or Learned (>0)
    /// [31:0] Serial (32 bits) - Unique identifier within layer
    /// </summary>
    public static class ConceptIdBuilder
    {
        public const byte DOMAIN_LOGIC = 0x01;
        public const byte DOMAIN_DATA = 0x02;
        public const byte DOMAIN_ACTION = 0x03;
        public const byte DOMAIN_RELATION = 0x04;
        public const byte DOMAIN_COMPOSITE = 0xFF;

        public const byte TYPE_PRIMITIVE = 0x01;
        public const byte TYPE_CONTROL = 0x02;
        public const byte TYPE_MATH = 0x03;
        public const byte TYPE_STRING = 0x04;
        public const byte TYPE_IO = 0x05;
        public const byte TYPE_CUSTOM = 0x10;

        /// <summary>
        /// Build a complete 64-bit Concept ID from components.
        /// </summary>
        public static ulong CreateId(byte domain, byte type, ushort layer, uint serial)
        {
            // Example: CreateId(0x03, 0x05, 0, 7) gives 0x0305000000000007.
            ulong id = 0UL;
            id |= ((ulong)domain) << 56;
            id |= ((ulong)type) << 48;
            id |= ((ulong)layer) << 32;
            id |= (ulong)serial;
            return id;
        }

        /// <summary>
        /// Create a deterministic ID from a signature string (e.g., "Console.WriteLine").
        /// Useful for hardware functions that need consistent IDs across restarts.
        /// </summary>
        public static ulong CreateIdFromSignature(string signature, byte domain, byte type, ushort layer = 0)
        {
            // The serial depends only on the characters, so the same signature always gives the
            // same ID; different signatures can collide within 32 bits.
            uint serial = StableHash32(signature);
            return CreateId(domain, type, layer, serial);
        }

        /// <summary>
        /// Compute a stable 32-bit hash of a string.
        /// Uses FNV-1a algorithm for consistency across platforms and runs.
        /// </summary>
        private static uint StableHash32(string? signature)
        {
            if (signature == null)
                return 0;

            const uint FNV_OFFSET = 2166136261u;
            const uint FNV_PRIME = 16777619u;

            uint hash = FNV_OFFSET;
            foreach (char c in signature)
            {
                // Each UTF-16 char is folded in whole, not as separate bytes.
                hash ^= c;
                hash *= FNV_PRIME;
            }
            return hash;
        }

        /// <summary>
        /// Extract domain from a concept ID.
        /// </summary>
        public static byte GetDomain(ulong id) => (byte)(id >> 56);

        /// <summary>
        /// Extract type from a concept ID.
        /// </summary>
        public static byte GetType(ulong id) => (byte)((id >> 48) & 0xFF);

        /// <summary>
        /// Extract layer from a concept ID.
        /// </summary>
        public static ushort GetLayer(ulong id) => (ushort)((id >> 32) & 0xFFFF);

        /// <summary>
        /// Extract serial from a concept ID.
        /// </summary>
        public static uint GetSerial(ulong id) => (uint)(id & 0xFFFFFFFF);

        /// <summary>
        /// Check if this is a high-level (learned) concept layer.
        /// </summary>
        public static bool IsHighLevel(ulong id) => GetLayer(id) > 0;

        /// <summary>
        /// Check if this is hardware (C#) behavior.
        /// </summary>
        public static bool IsHardWired(ulong id) => GetDomain(id) != DOMAIN_COMPOSITE;

        /// <summary>
        /// Format a concept ID as a readable hex string.
        /// </summary>
        public static string ToHexString(ulong id) => $"0x{id:X16}";
    }

}
