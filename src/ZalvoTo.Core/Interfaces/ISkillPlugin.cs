/*
 * Exposes a skill's manifest, async initialization, and an estimate and a run that both take the
 * same input and context.
 */
using ZalvoTo.Core.Skills;

namespace ZalvoTo.Core.Interfaces
{
    public interface ISkillPlugin
    {
        SkillManifest Manifest { get; }

        Task InitializeAsync();

        Task<SkillEstimate> EstimateAsync(SkillInput input, SkillContext context, CancellationToken cancellationToken = default);

        Task<SkillRunResult> RunAsync(SkillInput input, SkillContext context, CancellationToken cancellationToken = default);
    }
}
