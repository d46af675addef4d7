using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Core.Skills;

/// <summary>
/// The registered skills by manifest id, compared without case; when two skills share an id the
/// first one registered is kept.
/// </summary>
public sealed class SkillRegistry
{
    private readonly Dictionary<string, ISkillPlugin> _skills = new(StringComparer.OrdinalIgnoreCase);

    public SkillRegistry(IEnumerable<ISkillPlugin> skills)
    {
        foreach (var skill in skills ?? Enumerable.Empty<ISkillPlugin>())
        {
            var id = skill?.Manifest?.Id;
            if (!string.IsNullOrWhiteSpace(id))
                _skills.TryAdd(id, skill!);
        }
    }

    /// <summary>Manifests in ascending Priority, then by display name.</summary>
    public IReadOnlyList<SkillManifest> ListManifests() => _skills.Values
        .Select(skill => skill.Manifest)
        .OrderBy(manifest => manifest.Priority)
        .ThenBy(manifest => manifest.DisplayName, StringComparer.OrdinalIgnoreCase)
        .ToList();

    public ISkillPlugin? Get(string skillId) =>
        skillId != null && _skills.TryGetValue(skillId, out var skill) ? skill : null;
}
