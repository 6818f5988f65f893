namespace Brirator.Engine.Editor;

/// <summary>One of the kinds of object a Toolbox places.</summary>
enum ToolboxKind { Herc, Flyer, Vehicle, Structure, Base }

/// <summary>A Toolbox tab, in tab order.</summary>
enum ToolboxTab
{
    /// <summary>
    /// Member order is the tab order, so reordering moves the tabs.
    /// </summary>
    Routes,
    TriggerAreas,
    Hercs,
    Flyers,
    GroundVehicles,
    Structures,
    Bases,
    SculptTerrain,
}
