using System;

namespace ZalvoTo.Shared.Services;

/// <summary>활성 작업곡선과 검증 대기 변화의 화면 상태다. 내부 주입 텍스트는 전송할 때만 만든다.</summary>
public sealed record CanvasTaskActivityItem(
    string Id, string Title, string Kind, string Status, string Text, string[] After,
    bool Draft = false, double X = 0, double Y = 0, int Width = 440, int Height = 230)
{
    /// <summary>승인된 작업에서 이전 산출물·지식 출처의 화면 id. 범용 화제에는 넣지 않는다.</summary>
    public string[] References { get; init; } = Array.Empty<string>();
    /// <summary>업무 묶음 화제의 정해진 묶음 식별자. 영역은 지식·실행·결과·기록 순서로 고정한다.</summary>
    public string Lane { get; init; } = "";
    /// <summary>사용자가 직접 놓은 화제다. 업무 묶음을 다시 그려도 사용자 판단을 지킨다.</summary>
    public bool Pinned { get; init; }
}

/// <summary>Codex 앱처럼 본문 흐름과 분리된 화면 오른쪽 작업 패널 최신 상태다.</summary>
public sealed record CanvasTaskActivityGroup(
    Guid RootId, string Title, string Status, bool Busy, bool Draft,
    double AnchorX, double AnchorY, double X, double Y, int Width, int Height,
    CanvasTaskActivityItem[] Items, int Total, int Omitted, string Notice)
{
    /// <summary>
    /// Defaults to false and sits outside the positional parameters, so only an object initializer
    /// or a with-expression sets it, and a with-expression keeps its value. Item lanes and pins
    /// apply to business-bundle topics; this flag marks that layer for the group.
    /// </summary>
    public bool BusinessLayer { get; init; }
}
