// Stand-in for an LLM provider, which cannot be had here: the plan of a Task's image job ("Plan
// exactly N distinct static PNG deliverables for this image job ... Request: ..."), applied to the
// answer filled from the schema. It holds exactly N items: the things the request lists after its
// colon where it lists N, else one a leading term of the request. Each has its own file-name key (a
// unique lowercase slug of its name), its name, the category the item or request names (else
// "other"), its own prompt from the request, and is transparent or pixel art only where the request
// asks for it.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Llm;

public static partial class JsonAnswer
{
    private static void ApplyImagePlanRules(JsonObject answer, string instructions)
    {
        var plan = ImagePlan().Match(instructions);
        if (!plan.Success || Records(answer, "items").FirstOrDefault() is not { } template) return;
        var count = Math.Clamp(int.Parse(plan.Groups[1].Value), 1, 48);
        var request = new PromptText(ImageRequest().Match(instructions) is { Success: true } r ? r.Groups[1].Value : instructions);
        var text = PromptText.Clip(request.Text, 2000);

        // "...: a red sword, a blue shield and a green potion" lists the subjects; otherwise the
        // request's leading terms are, one each.
        var colon = text.LastIndexOf(':');
        var listed = colon < 0 ? [] : ListSplit().Split(text[(colon + 1)..])
            .Select(p => Article().Replace(p.Trim().TrimEnd('.', '!', '?', '…'), "")).Where(p => p.Length > 0).ToList();
        var terms = request.Keywords.Count > 0 ? request.Keywords : [request.Title()];
        var names = listed.Count == count ? listed
            : Enumerable.Range(0, count).Select(i => count == 1 ? request.Title() : $"{terms[i % terms.Count]} image {i / terms.Count + 1}").ToList();

        var keys = new HashSet<string>(StringComparer.Ordinal);
        var items = new JsonArray();
        foreach (var name in names)
        {
            var item = template.DeepClone().AsObject();
            item["key"] = ShortKey(name, keys);
            item["name"] = PromptText.Clip(char.ToUpperInvariant(name[0]) + name[1..], 100);
            item["category"] = Categories.FirstOrDefault(c => Regex.IsMatch(name, $@"\b{c}", RegexOptions.IgnoreCase))
                ?? Categories.FirstOrDefault(c => Regex.IsMatch(text, $@"\b{c}", RegexOptions.IgnoreCase)) ?? "other";
            item["prompt"] = PromptText.Clip($"{name}. {text}", 3000);
            item["transparent"] = Regex.IsMatch(text, @"transparen|alpha", RegexOptions.IgnoreCase);
            item["pixelArt"] = Regex.IsMatch(text, @"pixel[ -]?art", RegexOptions.IgnoreCase);
            items.Add(item);
        }

        answer["items"] = items;
    }

    private static readonly string[] Categories = ["background", "character", "item", "skill", "ui"];

    [GeneratedRegex(@"Plan exactly (\d+) distinct static PNG deliverables")]
    private static partial Regex ImagePlan();

    [GeneratedRegex(@"^Request:\n([\s\S]*?)\n(?:Upstream data:|References:|\n)", RegexOptions.Multiline)]
    private static partial Regex ImageRequest();
}
