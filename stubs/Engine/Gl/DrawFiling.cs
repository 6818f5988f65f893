// Stands in for the engine's draw filing (plain stand-in): each object's draw entry filed by the map cell it stands in.
using Brirator.Engine.Numerics;
using Brirator.Engine.Sim;

namespace Brirator.Engine.Gl;

public sealed class DrawEntry(SimObject @object)
{
    public SimObject Object { get; } = @object;
    /// <summary>The map cell the entry is filed under.</summary>
    public (int X, int Y) Tag { get; set; }
    public Vec3i Position { get; set; }
}

public static class DrawFiling
{
    private const int CellShift = 13;

    public static (int X, int Y) TagOf(SimObject @object) => (@object.Position.X >> CellShift, @object.Position.Y >> CellShift);

    public static void Place(DrawEntry entry, SimObject @object)
    {
        entry.Tag = TagOf(@object);
        entry.Position = @object.Position;
    }
}
