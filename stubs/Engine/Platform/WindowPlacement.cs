// Stands in for the engine's window placement (plain data): where a window stands, how big, whether maximised.
using Silk.NET.Maths;

namespace Brirator.Engine.Platform;

public sealed record WindowPlacement(Vector2D<int>? Position, Vector2D<int> Size, bool Maximized);

/// <summary>The game's window that the editor replaces while it is open: the editor opens where it stood.</summary>
public sealed record HostWindow(WindowPlacement Placement);
