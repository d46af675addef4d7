namespace ZalvoTo.Core.Skills;

/// <summary>
/// Runs a registered skill by id: it is estimated first with the same input and context, and a
/// skill whose estimate asks for approval is not run.
/// </summary>
public sealed class SkillRunner
{
    private readonly SkillRegistry _registry;

    public SkillRunner(SkillRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public async Task<SkillRunResult> RunAsync(
        string skillId,
        SkillInput input,
        SkillContext context,
        CancellationToken cancellationToken = default)
    {
        var skill = _registry.Get(skillId);
        if (skill is null)
            return new SkillRunResult { Success = false, Message = $"Skill '{skillId}' is not available." };

        input ??= new SkillInput();
        context ??= new SkillContext();
        var estimate = await skill.EstimateAsync(input, context, cancellationToken);
        if (estimate.RequiresApproval)
            return new SkillRunResult
            {
                Success = false,
                Message = $"{skill.Manifest.DisplayName} needs approval before it runs."
            };

        cancellationToken.ThrowIfCancellationRequested();
        return await skill.RunAsync(input, context, cancellationToken)
            ?? new SkillRunResult { Success = false, Message = $"{skill.Manifest.DisplayName} returned no result." };
    }
}
