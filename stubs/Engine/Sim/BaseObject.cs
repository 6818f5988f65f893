// Stands in for the engine's structure and vehicle object: real work, from the install's base type table.
using Brirator.Engine.World;

namespace Brirator.Engine.Sim;

/// <summary>A structure or ground vehicle; it shows its hulk when it starts destroyed.</summary>
public sealed class BaseObject(BaseType type, MissionSide side, bool showingHulk) : SimObject(side, type.ShapeRadius)
{
    public enum StructureClass { Structure, Vehicle }

    public BaseType Type { get; } = type;
    public StructureClass Class => Type.IsVehicle ? StructureClass.Vehicle : StructureClass.Structure;
    public bool ShowingHulk { get; } = showingHulk;

    /// <summary>Whether the engine drives vehicles of a type, as the base type table it loaded says.</summary>
    public static bool IsGroundVehicle(int typeIndex) => BaseTypeTable.Loaded?[typeIndex] is { IsVehicle: true, Driven: true };
}
