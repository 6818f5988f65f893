namespace Brirator.Engine.Editor;

/// <summary>The radius of a circular trigger area.</summary>
internal sealed record AreaRadiusTarget(short Area) : MoveTarget;
