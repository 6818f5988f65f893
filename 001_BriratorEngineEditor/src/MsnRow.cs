namespace Brirator.Engine.Editor;

/// <summary>The mission file's record rows the overlays look subjects up by.</summary>
internal static class MsnRow
{
    public const int Unit = 12, Plane = 13, Object = 14, Group = 16;
}
