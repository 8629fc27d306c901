namespace WeltaVio.Core.Rendering;

/// <summary>Horizontal alignment inside a vertical band; used by header and footer placement zones.</summary>
public enum HAlign { Start, Center, End, Left = Start, Right = End }
