/*
 * Turns a model's list of supported output sizes into a short list of aspect-ratio presets (auto,
 * 1:1, 4:3, 3:4, 16:9, 9:16). BuildAspectPresets parses each size, snaps it to the nearest preset
 * by log ratio and area, and keeps one winner per preset. ResolveSelectedPreset rebuilds that list
 * on every call and picks the user's choice, the mode default, or the first entry.
 * GetRequestedSize then turns the chosen option into the "WxH" string or "auto" to send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public static class ImageRouterAspectPresetCatalog
{
    /// <summary>
    /// Each preset ID is also its label; AutoPresetId doubles as the requested-size value when the
    /// model picks its own resolution.
    /// </summary>
    public const string AutoPresetId = "auto";
    public const string SquarePresetId = "1:1";
    public const string LandscapePresetId = "4:3";
    public const string PortraitPresetId = "3:4";
    public const string WidePresetId = "16:9";
    public const string TallPresetId = "9:16";

    /// <summary>
    /// Tolerance on |ln(sizeRatio / presetRatio)|, for example 1536x1024 has ratio 1.5 and is 0.118
    /// from 4:3 but 0.170 from 16:9, so it maps to 4:3, while 3:1 at 0.523 from 16:9 is dropped.
    /// </summary>
    private const double RatioTolerance = 0.16;
    private const string AutoNote = "모델이 해상도를 자동으로 결정합니다.";
    private const string CustomNote = "선택한 비율로 직접 생성합니다.";
    private const string MappedNote = "모델 지원 해상도에 맞춰 자동 매핑됩니다.";

    /// <summary>
    /// Listed in the order presets are returned; TargetArea is the pixel count of CustomSize, for
    /// example 1152*864 = 995328.
    /// </summary>
    private static readonly IReadOnlyList<AspectPresetDefinition> PresetDefinitions =
    [
        new("1:1", "1:1", 1d, "1024x1024", 1_048_576),
        new("4:3", "4:3", 4d / 3d, "1152x864", 995_328),
        new("3:4", "3:4", 3d / 4d, "864x1152", 995_328),
        new("16:9", "16:9", 16d / 9d, "1280x720", 921_600),
        new("9:16", "9:16", 9d / 16d, "720x1280", 921_600),
    ];

    /// <summary>
    /// Returns at least one option: with no sizes, five custom presets for Image mode or a single
    /// auto option otherwise; with any "custom" entry, the five custom presets; else only presets
    /// with a mapped size, falling back to auto.
    /// </summary>
    public static IReadOnlyList<AspectPresetOption> BuildAspectPresets(ModelCatalogOption model, GlobalAiInputMode mode)
    {
        var sizes = NormalizeSupportedSizes(model?.SupportedSizes);
        if (sizes.Count == 0)
        {
            return mode == GlobalAiInputMode.Image
                ? CreateCustomPresetOptions()
                : [CreateAutoOption()];
        }

        var candidates = sizes
            .Select(CreateConcreteCandidate)
            .Where(candidate => candidate is not null)
            .Cast<ConcreteSizeCandidate>()
            .ToArray();

        if (sizes.Any(size => string.Equals(size, "custom", StringComparison.OrdinalIgnoreCase)))
        {
            return CreateCustomPresetOptions();
        }

        if (candidates.Length > 0)
        {
            var bestByPreset = new Dictionary<string, ConcreteSizeCandidate>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates)
            {
                // Ranks every preset for this size by ratio distance, then by area distance, so
                // each size joins only its nearest preset.
                var bestMatch = PresetDefinitions
                    .Select(definition => new
                    {
                        Definition = definition,
                        RatioDistance = ComputeRatioDistance(candidate.Ratio, definition.Ratio),
                        AreaDistance = ComputeAreaDistance(candidate.Area, definition.TargetArea),
                    })
                    .OrderBy(match => match.RatioDistance)
                    .ThenBy(match => match.AreaDistance)
                    .ThenByDescending(match => candidate.Area)
                    .FirstOrDefault();

                if (bestMatch is null || bestMatch.RatioDistance > RatioTolerance)
                {
                    continue;
                }

                // When several sizes snap to one preset, IsBetterCandidate decides which one
                // stays, so the result does not depend on the order of the list.
                if (!bestByPreset.TryGetValue(bestMatch.Definition.Id, out var currentBest) ||
                    IsBetterCandidate(candidate, currentBest, bestMatch.Definition))
                {
                    bestByPreset[bestMatch.Definition.Id] = candidate;
                }
            }

            // Walks PresetDefinitions rather than the dictionary so output order stays 1:1, 4:3,
            // 3:4, 16:9, 9:16; ResolvedSize keeps the model's own trimmed string.
            var presets = PresetDefinitions
                .Where(definition => bestByPreset.ContainsKey(definition.Id))
                .Select(definition =>
                {
                    var candidate = bestByPreset[definition.Id];
                    return new AspectPresetOption
                    {
                        Id = definition.Id,
                        Label = definition.Label,
                        ResolvedSize = candidate.Size,
                        IsAuto = false,
                        Note = MappedNote,
                    };
                })
                .ToArray();

            if (presets.Length > 0)
            {
                return presets;
            }
        }

        return [CreateAutoOption()];
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive; an ID absent from the rebuilt list, such as "auto"
    /// when mapped presets exist, falls to the mode default, and if that is also absent, to the
    /// first preset, for example 1:1 in Video mode when the model only lists 1024x1024.
    /// </summary>
    public static AspectPresetOption ResolveSelectedPreset(
        ModelCatalogOption model,
        string? selectedPresetId,
        GlobalAiInputMode mode)
    {
        var presets = BuildAspectPresets(model, mode);
        if (presets.Count == 0)
        {
            return CreateAutoOption();
        }

        var normalizedSelectedId = NormalizePresetId(selectedPresetId);
        if (!string.IsNullOrWhiteSpace(normalizedSelectedId))
        {
            var exact = presets.FirstOrDefault(option =>
                string.Equals(option.Id, normalizedSelectedId, StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                return exact;
            }
        }

        var defaultPresetId = GetDefaultPresetId(mode);
        return presets.FirstOrDefault(option =>
            string.Equals(option.Id, defaultPresetId, StringComparison.OrdinalIgnoreCase))
            ?? presets[0];
    }

    public static string GetDefaultPresetId(GlobalAiInputMode mode)
    {
        return mode switch
        {
            GlobalAiInputMode.Image => SquarePresetId,
            GlobalAiInputMode.Video => WidePresetId,
            _ => SquarePresetId,
        };
    }

    /// <summary>
    /// Yields "auto" for null, auto, or blank presets and for unparseable sizes; otherwise the
    /// canonical form, so " 1280 X 720 " becomes "1280x720".
    /// </summary>
    public static string GetRequestedSize(AspectPresetOption preset)
    {
        if (preset is null || preset.IsAuto || string.IsNullOrWhiteSpace(preset.ResolvedSize))
        {
            return AutoPresetId;
        }

        return NormalizeSizeString(preset.ResolvedSize) ?? AutoPresetId;
    }

    /// <summary>
    /// Accepts "WxH" with a lowercase or uppercase x and optional spaces around each part; both
    /// numbers must parse as positive invariant integers, and on any failure width and height are
    /// left at 0.
    /// </summary>
    public static bool TryParseSize(string? value, out int width, out int height)
    {
        width = 0;
        height = 0;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        // A lowercase x is preferred; an uppercase X is used only when no lowercase one exists.
        var separatorIndex = normalized.IndexOf('x');
        if (separatorIndex < 0)
        {
            separatorIndex = normalized.IndexOf('X');
        }

        // Rejects a separator in the first or last position, such as "x768" or "1024x", because
        // one side would be empty.
        if (separatorIndex <= 0 || separatorIndex >= normalized.Length - 1)
        {
            return false;
        }

        var widthPart = normalized[..separatorIndex].Trim();
        var heightPart = normalized[(separatorIndex + 1)..].Trim();
        if (!int.TryParse(widthPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out width) ||
            !int.TryParse(heightPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out height) ||
            width <= 0 ||
            height <= 0)
        {
            width = 0;
            height = 0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Drops blanks, trims, and removes case-insensitive duplicates, keeping the first spelling.
    /// </summary>
    private static IReadOnlyList<string> NormalizeSupportedSizes(IReadOnlyList<string>? sizes)
    {
        return (sizes ?? Array.Empty<string>())
            .Where(size => !string.IsNullOrWhiteSpace(size))
            .Select(size => size.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string? NormalizeSizeString(string size)
    {
        if (!TryParseSize(size, out var width, out var height))
        {
            return null;
        }

        return $"{width}x{height}";
    }

    private static string? NormalizePresetId(string? presetId)
    {
        return string.IsNullOrWhiteSpace(presetId) ? null : presetId.Trim();
    }

    /// <summary>
    /// Working in log space makes the distance symmetric between wide and tall shapes: 16:9 against
    /// 1:1 and 9:16 against 1:1 both give ln(16/9), about 0.575.
    /// </summary>
    private static double ComputeRatioDistance(double left, double right)
    {
        return Math.Abs(Math.Log(left / right));
    }

    /// <summary>
    /// Also log-scaled, so half and double the target area are equally far, about 0.693.
    /// </summary>
    private static double ComputeAreaDistance(int area, int targetArea)
    {
        return Math.Abs(Math.Log(area / (double)targetArea));
    }

    private static ConcreteSizeCandidate? CreateConcreteCandidate(string size)
    {
        if (!TryParseSize(size, out var width, out var height))
        {
            return null;
        }

        // Ratio uses floating-point division so 1280x720 gives 1.777... rather than 1.
        return new ConcreteSizeCandidate(size, width, height, width / (double)height, width * height);
    }

    /// <summary>
    /// Tie-breaks in order: closer ratio, closer area, larger area, then the size string that sorts
    /// first ordinally ignoring case, so the winner is deterministic.
    /// </summary>
    private static bool IsBetterCandidate(
        ConcreteSizeCandidate candidate,
        ConcreteSizeCandidate currentBest,
        AspectPresetDefinition definition)
    {
        var candidateRatioDistance = ComputeRatioDistance(candidate.Ratio, definition.Ratio);
        var currentRatioDistance = ComputeRatioDistance(currentBest.Ratio, definition.Ratio);
        if (!AreClose(candidateRatioDistance, currentRatioDistance))
        {
            return candidateRatioDistance < currentRatioDistance;
        }

        var candidateAreaDistance = ComputeAreaDistance(candidate.Area, definition.TargetArea);
        var currentAreaDistance = ComputeAreaDistance(currentBest.Area, definition.TargetArea);
        if (!AreClose(candidateAreaDistance, currentAreaDistance))
        {
            return candidateAreaDistance < currentAreaDistance;
        }

        if (candidate.Area != currentBest.Area)
        {
            return candidate.Area > currentBest.Area;
        }

        return string.Compare(candidate.Size, currentBest.Size, StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Treats distances within 0.00001 as equal so floating-point noise does not decide between
    /// sizes that are effectively tied.
    /// </summary>
    private static bool AreClose(double left, double right)
    {
        return Math.Abs(left - right) < 0.00001d;
    }

    private static AspectPresetOption CreateAutoOption()
    {
        return new AspectPresetOption
        {
            Id = AutoPresetId,
            Label = "자동",
            ResolvedSize = null,
            IsAuto = true,
            Note = AutoNote,
        };
    }

    /// <summary>
    /// Used when the model accepts arbitrary sizes, so each preset requests its fixed CustomSize
    /// directly.
    /// </summary>
    private static IReadOnlyList<AspectPresetOption> CreateCustomPresetOptions()
    {
        return PresetDefinitions
            .Select(definition => new AspectPresetOption
            {
                Id = definition.Id,
                Label = definition.Label,
                ResolvedSize = definition.CustomSize,
                IsAuto = false,
                Note = CustomNote,
            })
            .ToArray();
    }

    private sealed record AspectPresetDefinition(
        string Id,
        string Label,
        double Ratio,
        string CustomSize,
        int TargetArea);

    /// <summary>
    /// Size holds the trimmed string as the model listed it; Area is width*height in pixels.
    /// </summary>
    private sealed record ConcreteSizeCandidate(
        string Size,
        int Width,
        int Height,
        double Ratio,
        int Area);
}
