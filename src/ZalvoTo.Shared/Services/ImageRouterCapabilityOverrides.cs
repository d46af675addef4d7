using System;
using System.Collections.Generic;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// 특정 모델에 대해 여러 입력 이미지와 두 이미지 전환 지원을 허용하는 예외 화이트리스트.
/// </summary>
public sealed class ImageRouterCapabilityOverrides
{
    /// <summary>
    /// This is a shared, mutable instance, so additions made through it are seen by every user of
    /// Default.
    /// </summary>
    public static ImageRouterCapabilityOverrides Default { get; } = new();

    /// <summary>
    /// Model ids are matched case-insensitively.
    /// </summary>
    public HashSet<string> SupportsMultipleInputImages { get; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> SupportsTwoImageTransition { get; } = new(StringComparer.OrdinalIgnoreCase);
}
