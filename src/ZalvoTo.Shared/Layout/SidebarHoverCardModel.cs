namespace ZalvoTo.Shared.Layout;

/// <summary>The card shown beside a hovered sidebar button until it fades; Top is its offset in pixels.</summary>
public sealed record SidebarHoverCardModel(string Title, string Description, double Top);
