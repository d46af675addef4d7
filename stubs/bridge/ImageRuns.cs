// Stand-in for the bridge's Codex image runs (POST /api/codex/image): the image model behind the
// bridge is an outside service and cannot be had here, and no renderer is rebuilt. Each request is
// answered with a plain PNG this file draws from the request itself: the asked size ("WxH"), a
// disc and a background in the colours the item's own text names (its revision line first where
// one is given, then its "Item:" and instruction lines, else the whole prompt; where it names none,
// taken from that text's hash),
// transparent where the prompt asks for a genuine alpha background, and the prompt's "Item:" (else
// its first sentence) as a caption. Reference images are not drawn in. Each answer names the ChatGPT
// subscription as its provider, the one whose answers the app settles as definite: a drawn image as
// made, a refused prompt as failed.
using System.IO.Compression;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bridge;

public static class ImageRuns
{
    public static void Map(WebApplication app) => app.MapPost("/api/codex/image", (JsonElement body) =>
    {
        var prompt = body.TryGetProperty("prompt", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()!.Trim() : "";
        if (prompt.Length == 0)
            return new { success = false, providerKind = "ChatGptSubscription", dataBase64 = (string?)null, mimeType = (string?)null, error = "The image prompt is empty." };
        var size = body.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        var match = Regex.Match(size ?? "", @"^(\d{2,4})x(\d{2,4})$");
        var (width, height) = match.Success
            ? (Math.Clamp(int.Parse(match.Groups[1].Value), 16, 2048), Math.Clamp(int.Parse(match.Groups[2].Value), 16, 2048))
            : (1024, 1024);
        return new { success = true, providerKind = "ChatGptSubscription", dataBase64 = (string?)Convert.ToBase64String(Draw(prompt, width, height)), mimeType = (string?)"image/png", error = (string?)null };
    });

    private static readonly Dictionary<string, uint> Named = new()
    {
        ["red"] = 0xD64545, ["orange"] = 0xF08A24, ["yellow"] = 0xF2D13A, ["green"] = 0x3FA34D, ["teal"] = 0x2A9D8F,
        ["blue"] = 0x3A6FD8, ["purple"] = 0x8250C4, ["pink"] = 0xE86FA8, ["brown"] = 0x8B5A2B, ["black"] = 0x1E1E1E,
        ["white"] = 0xF5F5F5, ["gray"] = 0x8A8F98, ["grey"] = 0x8A8F98, ["gold"] = 0xD4AF37, ["golden"] = 0xD4AF37, ["silver"] = 0xC0C4CC
    };

    // 3x5 glyphs, one row of three bits per line, top row first.
    private const string GlyphChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-";
    private static readonly int[] Glyphs =
    [
        0b010_101_111_101_101, 0b110_101_110_101_110, 0b011_100_100_100_011, 0b110_101_101_101_110, 0b111_100_110_100_111,
        0b111_100_110_100_100, 0b011_100_101_101_011, 0b101_101_111_101_101, 0b111_010_010_010_111, 0b001_001_001_101_010,
        0b101_101_110_101_101, 0b100_100_100_100_111, 0b101_111_111_101_101, 0b110_101_101_101_101, 0b010_101_101_101_010,
        0b110_101_110_100_100, 0b010_101_101_110_011, 0b110_101_110_101_101, 0b011_100_010_001_110, 0b111_010_010_010_010,
        0b101_101_101_101_111, 0b101_101_101_101_010, 0b101_101_111_111_101, 0b101_101_010_101_101, 0b101_101_010_010_010,
        0b111_001_010_100_111, 0b111_101_101_101_111, 0b010_110_010_010_111, 0b110_001_010_100_111, 0b110_001_010_001_110,
        0b101_101_111_001_001, 0b111_100_110_001_110, 0b011_100_111_101_111, 0b111_001_010_010_010, 0b111_101_111_101_111,
        0b111_101_111_001_110, 0b000_000_111_000_000
    ];

    public static byte[] Draw(string prompt, int width, int height)
    {
        // A batch item's prompt quotes the whole objective too; the item is drawn from its own lines.
        var own = string.Join("\n", Regex.Matches(prompt, @"(?<=^|\s)Item(?: instruction)?: [^\n]*|^(?:Instruction|Revision|User revision for this item only): [^\n]*",
            RegexOptions.Multiline).Select(m => m.Value));
        if (own.Length == 0) own = prompt;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(own));
        // A revision given for the item is drawn first: its colours come before those of the item's other lines.
        var revision = string.Join("\n", Regex.Matches(prompt, @"^(?:Revision|User revision for this item only): ([^\n]*)", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
        var colours = Regex.Matches((revision + "\n" + own).ToLowerInvariant(), @"\b[a-z]+\b").Select(m => m.Value)
            .Where(Named.ContainsKey).Select(w => Named[w]).Distinct().ToList();
        uint Pick(int i) => i < colours.Count ? colours[i] : (uint)(hash[3 * i] << 16 | hash[3 * i + 1] << 8 | hash[3 * i + 2]);
        var transparent = Regex.IsMatch(prompt, @"transparent alpha|transparent=true", RegexOptions.IgnoreCase);
        // The first colour goes to the disc (the item), the next to the background; on a transparent
        // image the caption is drawn dark.
        uint accent = Pick(0), top = Pick(1), bottom = Mix(top, 0x000000, 0.45);
        var ink = transparent ? Mix(accent, 0x000000, 0.6) : 0xFFFFFF;
        var caption = CaptionOf(prompt);

        var rgba = new byte[width * height * 4];
        void Set(int x, int y, uint rgb, byte alpha = 255)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            var i = (y * width + x) * 4;
            rgba[i] = (byte)(rgb >> 16); rgba[i + 1] = (byte)(rgb >> 8); rgba[i + 2] = (byte)rgb; rgba[i + 3] = alpha;
        }
        if (!transparent)
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    Set(x, y, Mix(top, bottom, (double)y / height));
        double cx = width / 2.0, cy = height * 0.42, r = Math.Min(width, height) * 0.3;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    Set(x, y, Mix(accent, 0xFFFFFF, 0.25 * (cy - y + r) / (2 * r)));

        // The caption goes under the disc, as large as fits the width.
        var scale = Math.Max(1, Math.Min(width * 9 / 10 / Math.Max(1, caption.Length * 4), height / 10));
        var textX = (width - (caption.Length * 4 - 1) * scale) / 2;
        var textY = (int)Math.Min(height - 6 * scale, cy + r + scale * 2);
        for (var c = 0; c < caption.Length; c++)
        {
            var index = GlyphChars.IndexOf(caption[c]);
            if (index < 0) continue;
            for (var row = 0; row < 5; row++)
                for (var col = 0; col < 3; col++)
                    if ((Glyphs[index] >> ((4 - row) * 3 + (2 - col)) & 1) == 1)
                        for (var dy = 0; dy < scale; dy++)
                            for (var dx = 0; dx < scale; dx++)
                                Set(textX + (c * 4 + col) * scale + dx, textY + row * scale + dy, ink);
        }
        return Png(width, height, rgba);
    }

    /// <summary>The prompt's "Item:" (to the end of its line or sentence), else its first line that is not a marker, in the glyphs above.</summary>
    private static string CaptionOf(string prompt)
    {
        var lines = prompt.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // "Item: sword — Red sword (item)" on its own line, or "... Item: sword. Purpose: ..." within one.
        var item = Regex.Match(prompt, @"(?<=(?:^|\s)Item: )[^\n]+?(?=\.\s|\n|$)", RegexOptions.Multiline);
        var line = item.Success ? item.Value : lines.FirstOrDefault(l => !Regex.IsMatch(l, "^[A-Z0-9_]+$")) ?? prompt;
        var text = Regex.Replace(line.ToUpperInvariant(), "[^A-Z0-9-]+", " ").Trim();
        return text.Length > 28 ? text[..28].TrimEnd() : text;
    }

    private static uint Mix(uint a, uint b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        uint Channel(int shift) => (uint)Math.Round(((a >> shift) & 0xFF) * (1 - t) + ((b >> shift) & 0xFF) * t);
        return Channel(16) << 16 | Channel(8) << 8 | Channel(0);
    }

    private static byte[] Png(int width, int height, byte[] rgba)
    {
        using var raw = new MemoryStream();
        using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                zlib.Write(rgba, y * width * 4, width * 4);
            }
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 6;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream stream, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        Span<byte> number = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        stream.Write(typed);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, Crc32.HashToUInt32(typed));
        stream.Write(number);
    }
}
