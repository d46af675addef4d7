using System.Collections.Generic;

namespace ZalvoTo.Kernel.Manifest;

public sealed class KernelManifest
{
    /// <summary>
    /// Defaults apply only when a property is absent. The provider sets these explicitly.
    /// </summary>
    public string Version { get; set; } = "core@v1";

    // Keep timestamps as UTC for portability and deterministic behavior.
    public System.DateTime GeneratedUtc { get; set; } = System.DateTime.UtcNow;

    // Sorted by category, then signature, for determinism.
    public List<KernelManifestEntry> Entries { get; set; } = new();
}

public sealed class KernelManifestEntry
{
    public string Category { get; set; } = "";

    public string Signature { get; set; } = "";

    // Deterministic 64-bit ConceptId as hex.
    public string Id { get; set; } = "";

    public string Summary { get; set; } = "";
}
