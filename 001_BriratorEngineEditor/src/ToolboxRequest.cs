using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>
/// What the toolbox has been asked to place: the kind and type of thing, its side,
/// whether it goes at the pointer, and the group it belongs to, if any.
/// </summary>
internal sealed record ToolboxRequest(
    ToolboxKind Kind,
    int TypeIndex,
    MissionSide Side,
    bool AtPointer,
    short? Group);

/// <summary>A drag from the toolbox in flight: what is being carried.</summary>
internal readonly record struct ToolboxDrag(ToolboxKind Kind, int TypeIndex, MissionSide Side);
