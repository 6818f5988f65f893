/*
 * Draws the docked properties window for whatever the editor has selected. The constructor builds
 * the shared helpers once, starting with the links, point sharers, random table view, "Present
 * when" view and heading field, and hands the same instances to several views so that they draw
 * and link alike. Draw runs once per ImGui frame. It pins the window to the right edge below the
 * menu bar, then dispatches on the type of the current selection. Before drawing, it checks that
 * the selected thing still exists, so a stale selection shows "Not found." instead.
 */
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;
using System.Numerics;
using Brirator.Engine.World;
using Brirator.Engine.Platform;

namespace Brirator.Engine.Editor;

/// <summary>The properties panel, docked to the right window edge. It shows whatever is selected: an object,
/// a group, a trigger area, a trigger, a route, a win or lose condition, a countdown or a condition.</summary>
internal sealed class PropertiesPanel
{
  /// <summary>The width of the panel before it is scaled to the window.</summary>
  public const float PanelWidth = 408f;

  /// <summary>
  /// Layout rows for routes and trigger areas, the same numbers ProblemText uses.
  /// </summary>
  private const int RouteRow = 8, AreaRow = 9;

  private readonly MissionIndex _index;
  private readonly SelectionState _selection;
  private readonly ObjectView _object;
  private readonly GroupView _group;
  private readonly RouteView _route;
  private readonly TriggerAreaView _area;
  private readonly ObjectiveView _objective;
  private readonly ObjectiveEditor _objectives;
  private readonly TriggerView _trigger;
  private readonly CountdownView _countdown;
  private readonly ConditionView _condition;

  /// <summary>
  /// The order of construction matters: links comes first because nearly every view takes it. The
  /// trigger view is built before the trigger area view, which draws trigger summaries through it.
  /// The random table view is built before the condition, route and object views that call into it.
  /// </summary>
  public PropertiesPanel(
    MissionIndex index, SelectionState selection, MissionDocument source, PointMover mover, SideChanger sides,
    ObjectDeleter deleter, MemberMover members, SquadMachinePanel machine, RosterFitView fit,
    RouteEditor routes, RoutePlacing placing, AreaEditor areas, AreaPlacing areaPlacing, OrderEditor orders,
    ObjectiveEditor objectives, ActionEditor actions, TimerEditor timers, ConditionEditor conditions,
    PresenceEditor presence, RandomTableEditor tableEditor, StartingConditionEditor startingConditions,
    RadarSettingEditor radarSettings, HeadingEditor headings,
    RandomTables tables, TriggerMessages messages, MissionNames names, UnitTypeCatalog catalog,
    BaseFormationTable formations, RosterTypeEditor types, MachineFitter fitter, StructurePlacer placer, HercPlacer hercs, FlyerPlacer flyers,
    BasePadEditor pads, FormationEditor groupFormations, GroupDeleter groupDeleter, SquadTargetHandlingField targetHandling)
  {
    _index = index;
    _selection = selection;
    // One PanelLinks instance is shared by every view built here.
    var links = new PanelLinks(index, names, selection);
    var sharers = new PointSharers(source, index, links);
    _trigger = new TriggerView(index, actions, selection, links, messages);
    _countdown = new CountdownView(index, timers, links);
    var randomTable = new RandomTableView(tableEditor, tables, links);
    _condition = new ConditionView(conditions, links, randomTable);
    var presentWhen = new PresentWhenView(presence, links);
    // The route view draws its random table through the shared random table view's method, passed
    // as a delegate.
    _route = new RouteView(
      index, names, selection, mover, routes, placing, orders, links, sharers, randomTable.DrawRouteTable);
    // The trigger area view gets the trigger view's summary drawer and a reference lister bound to
    // the shared links.
    _area = new TriggerAreaView(
      index, names, mover, areas, areaPlacing, actions, _trigger.DrawSummary,
      namers => links.References(namers), sharers);
    var orderSlots = new OrderSlotsView(index, orders, links, presentWhen, presence, targetHandling);
    _objectives = objectives;
    _objective = new ObjectiveView(index, objectives, links, presentWhen, presence);
    var teams = new TeamField(index, sides);
    var related = new RelatedObjectives(objectives, links);
    var headingField = new HeadingField(headings);

    _object = new ObjectView(
      index, links, mover, teams, deleter, members, machine,
      new LoadoutView(tableEditor, tables, links, fit, randomTable), presentWhen, presence,
      randomTable, actions, related,
      new StartingConditionField(startingConditions),
      new RadarSettingField(radarSettings),
      headingField);
    _group = new GroupView(
      index, links, mover, teams, machine, presentWhen, presence, actions, related, orderSlots,
      sharers, headingField,
      new FormationField(groupFormations),
      new GroupSlotsView(source, index, links, catalog, formations, types, fitter, deleter,
        placer, hercs, flyers),
      pads, groupDeleter);
    // The machine panel comes from outside but lists references through this panel's links. It is
    // also handed to the object and group views above.
    machine.References = namers => links.References(namers);
  }

  /// <summary>
  /// The width is scaled first, and the window is then placed flush against the right edge and
  /// filled down from the menu bar. For example, with a 1920 by 1080 display, a 20-pixel menu bar
  /// and a scaled width of 408, the window sits at (1512, 20) with size 408 by 1060. End is called
  /// whatever Begin returns, as ImGui requires.
  /// </summary>
  public void Draw(Vector2 display, float menuBarHeight)
  {
    var width = ScaledImGui.Scaled(PanelWidth);
    ImGui.SetNextWindowPos(new(display.X - width, menuBarHeight));
    ImGui.SetNextWindowSize(new(width, display.Y - menuBarHeight));
    ImGui.Begin("Properties", ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse);

    // Most cases look the selected thing up again first. A win or lose condition counts as gone
    // whenever the objective editor gives any reason it cannot be edited. A missing object draws
    // nothing at all, and a condition is drawn without a check.
    switch (_selection.Current)
    {
      case ObjectSelection objectSelection:
        if (_index.ObjectOf(objectSelection) is { } sceneObject) _object.Draw(sceneObject);
        break;
      case GroupSelection { Guid: var guid }:
        if (_index.Group(guid) is null) Gone("Group"); else _group.Draw(guid);
        break;
      case AreaSelection { Guid: var guid }:
        if (_index.Layout.Entry(AreaRow, guid) is null) Gone("Trigger area"); else _area.Draw(guid);
        break;
      case ActionSelection { Guid: var guid }:
        if (_index.Action(guid) is null) Gone("Trigger"); else _trigger.Draw(guid);
        break;
      case RouteSelection route:
        if (_index.Layout.Entry(RouteRow, route.Guid) is null) Gone("Route"); else _route.Draw(route);
        break;
      case ObjectiveSelection { Record: var record }:
        if (_objectives.WhyFixed(record) is not null) Gone("Win or lose condition");
        else _objective.Draw(record);
        break;
      case TimerSelection { Guid: var guid }:
        // Countdowns are looked up by their record type rather than by a row number.
        if (_index.Layout.Entry<ActionTimer30>(guid) is null) Gone("Countdown"); else _countdown.Draw(guid);
        break;
      case ConditionSelection { Guid: var guid }:
        _condition.Draw(guid);
        break;
      // This case covers both an empty selection and any selection type not handled above.
      default:
        ImGui.TextWrapped("Nothing selected. Click a HERC, flyer, structure, trigger area or waypoint in the scene, " +
                          "or pick one in the Mission panel on the left.");
        break;
    }

    ImGui.End();
  }

  /// <summary>
  /// Shows the kind of thing as a heading, with a note under it.
  /// </summary>
  private static void Gone(string kind)
  {
    ImGui.Text(kind);
    EditorText.Note("Not found.");
  }
}
