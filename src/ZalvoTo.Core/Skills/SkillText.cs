namespace ZalvoTo.Core.Skills;

public static class SkillText
{
    /// <summary>The first value that is not null or blank, trimmed; empty when there is none.</summary>
    public static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }
}
