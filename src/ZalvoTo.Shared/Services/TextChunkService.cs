using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// 分块文本读取服务，支持大日志文件的按需加载
/// </summary>
public class TextChunkService
{
    // 文件信息缓存 (nodeId → FileInfo)
    private readonly ConcurrentDictionary<string, TextFileInfo> _fileInfos = new();
    
    // 块缓存 (nodeId:startLine → lines) ，限制大小防止 OOM
    private readonly ConcurrentDictionary<string, string[]> _chunkCache = new();
    /// <summary>
    /// Bound checked only when file-backed chunks are added in GetChunkAsync; registration adds its
    /// line-0 chunk without checking it.
    /// </summary>
    private const int MAX_CACHE_ENTRIES = 50;
    
    // 默认块大小
    public const int CHUNK_LINE_COUNT = 100;
    
    // 大文件阈值 (50KB)
    public const int LARGE_FILE_THRESHOLD = 51200;
    
    /// <summary>
    /// 注册节点并扫描文件
    /// </summary>
    public async Task<TextFileInfo> RegisterFileAsync(string nodeId, string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File not found: {filePath}");
        
        // 一次性顺序扫描，同时完成：1) 统计总行数  2) 缓存第一块内容
        var (totalLineCount, firstChunk) = await ScanFileAsync(filePath, CHUNK_LINE_COUNT);
        
        // TotalLineCount is fixed here, and later reads clamp against it even if the file grows or
        // shrinks.
        TextFileInfo info = new TextFileInfo
        {
            NodeId = nodeId,
            FilePath = filePath,
            TotalLineCount = totalLineCount,
            TotalByteSize = new FileInfo(filePath).Length
        };
        
        // Re-registering a node id overwrites its info and its line-0 chunk, while chunks cached
        // at other start lines stay.
        _fileInfos[nodeId] = info;
        
        // 将从扫描中获取的第一块内容放入缓存
        // 避免后续读取第一块时再次读文本文件
        _chunkCache[$"{nodeId}:0"] = firstChunk;
        
        return info;
    }
    
    /// <summary>
    /// 注册节点并缓存内容 (用于非文件内容，如日志环形缓冲)
    /// </summary>
    public TextFileInfo RegisterContent(string nodeId, string content)
    {
        // Splitting on '\n' keeps any '\r', and a trailing newline adds an empty final line, so
        // "a\nb\n" counts 3 lines here.
        string[] lines = content.Split('\n');
        
        TextFileInfo info = new TextFileInfo
        {
            NodeId = nodeId,
            FilePath = null, // 无文件，运行时读缓存
            TotalLineCount = lines.Length,
            TotalByteSize = global::System.Text.Encoding.UTF8.GetByteCount(content),
            CachedLines = lines
        };
        
        _fileInfos[nodeId] = info;
        
        // 预缓存第一块，后续读取第一块可直接命中
        string[] firstChunkLines = lines.Take(CHUNK_LINE_COUNT).ToArray();
        _chunkCache[$"{nodeId}:0"] = firstChunkLines;
        
        return info;
    }
    
    /// <summary>
    /// 获取指定块的内容
    /// </summary>
    public async Task<TextChunk> GetChunkAsync(string nodeId, int startLine, int lineCount = CHUNK_LINE_COUNT)
    {
        if (!_fileInfos.TryGetValue(nodeId, out TextFileInfo? info))
        {
            return new TextChunk 
            { 
                Content = "", 
                StartLine = 0, 
                LineCount = 0,
                TotalLineCount = 0
            };
        }
        
        // 确保行号范围有效
        startLine = Math.Max(0, startLine);
        // With 250 total lines, start 200 and count 100 give end 250 and 50 lines; start 300 gives
        // a negative count and the empty result below.
        int actualEnd = Math.Min(startLine + lineCount, info.TotalLineCount);
        int actualCount = actualEnd - startLine;
        
        if (actualCount <= 0)
        {
            return new TextChunk
            {
                Content = "",
                StartLine = startLine,
                LineCount = 0,
                TotalLineCount = info.TotalLineCount
            };
        }
        
        // 检查缓存
        string cacheKey = $"{nodeId}:{startLine}";
        string[] lines;
        
        // A cached array is used only if its length equals the clamped count, so a line-0 chunk
        // cached at registration is rebuilt when a caller asks for a different length.
        if (!_chunkCache.TryGetValue(cacheKey, out string[]? cached) || cached.Length != actualCount)
        {
            // 从文件或缓存内容中读取
            if (info.CachedLines != null)
            {
                // 内存缓存模式 (如日志环形缓冲)
                lines = info.CachedLines.Skip(startLine).Take(actualCount).ToArray();
            }
            else if (!string.IsNullOrEmpty(info.FilePath))
            {
                // 磁盘文件模式 - 只读取需要的行
                lines = await ReadLinesRangeAsync(info.FilePath, startLine, actualCount);
                
                // 添加到缓存，限制最大条目数防止 OOM
                if (_chunkCache.Count >= MAX_CACHE_ENTRIES)
                {
                    // ConcurrentDictionary keys have no insertion order, so this evicts an
                    // arbitrary entry, possibly another node's line-0 chunk, which is then reread
                    // on demand.
                    var firstKey = _chunkCache.Keys.FirstOrDefault();
                    if (firstKey != null)
                        _chunkCache.TryRemove(firstKey, out _);
                }
                // Only file-backed chunks are cached here; in-memory reads slice CachedLines on
                // each call.
                _chunkCache[cacheKey] = lines;
            }
            else
            {
                // Reached when a node has neither lines in memory nor a file path.
                lines = Array.Empty<string>();
            }
        }
        else
        {
            lines = cached;
        }
        
        return new TextChunk
        {
            Content = string.Join("\n", lines),
            StartLine = startLine,
            LineCount = lines.Length,
            TotalLineCount = info.TotalLineCount
        };
    }
    
    /// <summary>
    /// Uses CHUNK_LINE_COUNT, so the result matches the chunk cached at registration.
    /// </summary>
    public async Task<string> GetFirstChunkAsync(string nodeId) => 
        (await GetChunkAsync(nodeId, 0, CHUNK_LINE_COUNT)).Content;
    
    public TextFileInfo? GetFileInfo(string nodeId) => 
        _fileInfos.TryGetValue(nodeId, out TextFileInfo? info) ? info : null;
    
    /// <summary>
    /// True for any registered node, whether file-backed or in-memory.
    /// </summary>
    public bool IsChunkedNode(string nodeId) => _fileInfos.ContainsKey(nodeId);
    
    public void UnregisterNode(string nodeId)
    {
        _fileInfos.TryRemove(nodeId, out _);
        // Matching on the id plus ':' keeps node "ab"'s chunks when node "a" is removed.
        var keysToRemove = _chunkCache.Keys.Where(k => k.StartsWith(nodeId + ":")).ToList();
        foreach (var key in keysToRemove)
            _chunkCache.TryRemove(key, out _);
    }
    
    /// <summary>
    /// Registrations stay, so later reads refill the cache from files and in-memory nodes keep
    /// working from CachedLines.
    /// </summary>
    public void ClearCache() => _chunkCache.Clear();

    /// <summary>
    /// 一次性顺序扫描文件：统计总行数的同时缓存文件头部指定行数。
    /// 避免同一文件被读取两次（LineCount + ReadFirstChunk）。
    /// </summary>
    private static async Task<(int totalLineCount, string[] firstChunk)>
        ScanFileAsync(string filePath, int firstChunkLineCount)
    {
        List<string> firstChunk = new List<string>(firstChunkLineCount);
        int totalLineCount = 0;

        using FileStream stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite);
        using StreamReader reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        string? line;
        // ReadLineAsync treats \r\n, \r and \n as line ends and yields no empty line after a final
        // terminator, so "a\nb\n" counts 2 lines.
        while ((line = await reader.ReadLineAsync()) != null)
        {
            // Every line is counted but only the first firstChunkLineCount are kept, so memory
            // stays bounded for large files.
            if (firstChunk.Count < firstChunkLineCount)
                firstChunk.Add(line);
            totalLineCount++;
        }

        return (totalLineCount, firstChunk.ToArray());
    }
    
    /// <summary>
    /// 高效读取文件中指定范围的行 (O(n) 扫描但只读取目标范围)
    /// </summary>
    private static async Task<string[]> ReadLinesRangeAsync(string filePath, int startLine, int lineCount)
    {
        // Each call reopens the file and reads from its start, so the cost grows with startLine.
        if (lineCount <= 0)
            return Array.Empty<string>();
        
        List<string> result = new List<string>(lineCount);
        int currentLine = 0;
        
        using FileStream stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite);
        using StreamReader reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        
        // 跳过起始行
        while (currentLine < startLine)
        {
            string? line = await reader.ReadLineAsync();
            // If the file now has fewer lines than startLine, an empty array is returned rather
            // than an error.
            if (line == null)
                return Array.Empty<string>(); // 文件提前结束
            currentLine++;
        }
        
        // 读取目标范围
        while (result.Count < lineCount)
        {
            string? line = await reader.ReadLineAsync();
            // A file shorter than expected yields fewer lines, and GetChunkAsync reports that
            // shorter LineCount.
            if (line == null)
                break;
            
            result.Add(line);
        }
        
        return result.ToArray();
    }
}

/// <summary>
/// Registration record per node: for in-memory content FilePath is null and CachedLines is set, and
/// GetChunkAsync checks CachedLines first.
/// </summary>
public class TextFileInfo
{
    public string NodeId { get; set; } = "";
    public string? FilePath { get; set; }
    public int TotalLineCount { get; set; }
    /// <summary>
    /// File length in bytes, or the UTF-8 byte count of registered content.
    /// </summary>
    public long TotalByteSize { get; set; }
    public string[]? CachedLines { get; set; }
}

/// <summary>
/// Result of GetChunkAsync, where Content joins the lines with '\n' and LineCount can be below the
/// request near the end of the text.
/// </summary>
public class TextChunk
{
    public string Content { get; set; } = "";
    /// <summary>
    /// Echoes the requested start after negative values are raised to 0, even when no lines are
    /// returned.
    /// </summary>
    public int StartLine { get; set; }
    public int LineCount { get; set; }
    public int TotalLineCount { get; set; }
}
