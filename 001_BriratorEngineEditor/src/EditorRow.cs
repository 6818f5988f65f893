namespace Brirator.Engine.Editor;

/// <summary>The layout rows an <see cref="ObjectSelection"/> keys a placed object by.</summary>
internal static class EditorRow
{
    public const int Mech = 12, Flyer = 13, Base = 14;
}
