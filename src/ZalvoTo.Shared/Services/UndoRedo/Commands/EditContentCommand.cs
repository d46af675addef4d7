/*
 * Undo entry for a node's text edit that keeps the before and after text either in memory or, when
 * the UTF-8 size is over the threshold, in a blob file referenced by path. A null side is recorded
 * separately, so replay restores null rather than an empty string. Consecutive edits to one node
 * merge by taking the newer command's after state, and Cleanup deletes any blob files this command
 * still owns.
 */
using System.Text;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// MindMapStateService 기반의 노드 텍스트 편집 커맨드다.
///
/// 큰 텍스트(단일 노드 200KB 초과)는 blob 파일로 분리해 메모리 스냅샷 도배를 막고,
/// MergeKey로 같은 노드의 연속 타이핑을 한 건으로 합친다.
/// </summary>
public sealed class EditContentCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private readonly Guid _nodeId;
    private readonly string _commandId;

    private string _beforeContent;
    private string _beforeBlobPath;

    private string _afterContent;
    private string _afterBlobPath;

    private readonly bool _beforeWasNull;
    private bool _afterWasNull;

    /// <summary>
    /// Compared with the UTF-8 byte count, not the character count: the limit is 204,800 bytes, so
    /// 68,267 three-byte characters come to 204,801 bytes and go to a blob.
    /// </summary>
    private const int BLOB_THRESHOLD = 200 * 1024;

    public string Description => "Edit text";
    public string MergeKey { get; }

    public int EstimatedBytes
    {
        get
        {
            var total = 128;
            // A side stored as a blob adds nothing here, because its text is not held in memory.
            if (_beforeContent != null) total += _beforeContent.Length * 2;
            if (_afterContent != null) total += _afterContent.Length * 2;
            return total;
        }
    }

    public long TimestampMs { get; set; } = Environment.TickCount64;

    public EditContentCommand(MindMapStateService service, Guid nodeId, string beforeContent, string afterContent)
    {
        _service = service;
        _nodeId = nodeId;
        // A fresh id per command keeps the _before and _after blob names of different commands
        // apart.
        _commandId = Guid.NewGuid().ToString("N");
        MergeKey = $"edit:content:{nodeId}";

        _beforeWasNull = beforeContent == null;
        _afterWasNull = afterContent == null;

        if (beforeContent != null && Encoding.UTF8.GetByteCount(beforeContent) > BLOB_THRESHOLD)
        {
            _beforeBlobPath = UndoBlobStore.Save(_commandId + "_before", beforeContent);
            _beforeContent = null;
        }
        else
        {
            _beforeContent = beforeContent;
        }

        if (afterContent != null && Encoding.UTF8.GetByteCount(afterContent) > BLOB_THRESHOLD)
        {
            _afterBlobPath = UndoBlobStore.Save(_commandId + "_after", afterContent);
            _afterContent = null;
        }
        else
        {
            _afterContent = afterContent;
        }
    }

    public void Execute()
    {
        if (_afterWasNull)
        {
            _service.SetNodeContentInternal(_nodeId, null);
            return;
        }

        // In-memory text is used first, then the blob; if neither is present, the node gets an
        // empty string.
        var text = _afterContent ?? (_afterBlobPath != null ? UndoBlobStore.Load(_afterBlobPath) : "");
        _service.SetNodeContentInternal(_nodeId, text);
    }

    public void Undo()
    {
        if (_beforeWasNull)
        {
            _service.SetNodeContentInternal(_nodeId, null);
            return;
        }

        var text = _beforeContent ?? (_beforeBlobPath != null ? UndoBlobStore.Load(_beforeBlobPath) : "");
        _service.SetNodeContentInternal(_nodeId, text);
    }

    public bool MergeWith(IUndoableCommand other)
    {
        if (other is EditContentCommand o && o._nodeId == _nodeId)
        {
            // 이전 after 블롭은 더 이상 필요 없으니 먼저 정리한 뒤 덮어쓴다.
            if (_afterBlobPath != null) UndoBlobStore.Delete(_afterBlobPath);

            // Only the after side is taken over; this command keeps its own before state, so the
            // merged entry undoes to the text as it was before the first edit.
            _afterContent = o._afterContent;
            _afterBlobPath = o._afterBlobPath;
            _afterWasNull = o._afterWasNull;
            // The blob now belongs to this command, so the absorbed command must not delete it in
            // its own Cleanup.
            o._afterBlobPath = null;
            return true;
        }
        return false;
    }

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) =>
        UndoRedoSyncScope.ForState(_nodeId);

    public void Cleanup()
    {
        if (_beforeBlobPath != null)
        {
            UndoBlobStore.Delete(_beforeBlobPath);
            _beforeBlobPath = null;
        }

        if (_afterBlobPath != null)
        {
            UndoBlobStore.Delete(_afterBlobPath);
            _afterBlobPath = null;
        }
    }
}
