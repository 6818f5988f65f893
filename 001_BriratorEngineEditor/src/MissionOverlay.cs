using System.Numerics;
using System.Runtime.InteropServices;
using Brirator.Engine.Numerics;
using Brirator.Engine.Render;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.World;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The mission's features drawn over the scene as lines laid on the ground: trigger areas, routes with a post
/// at each waypoint, the play area and the base pads, each shown as the settings ask, and what is selected in
/// <see cref="SelectedColor"/>; with their numbers as labels. The lines are laid again whenever the plan or
/// the ground changes.
/// </summary>
internal sealed class MissionOverlay
{
    public static Vector3 SelectedColor { get; } = new(1f, 0.85f, 0.2f);
    private static readonly Vector3 AreaColor = new(0.95f, 0.35f, 0.3f);
    private static readonly Vector3 RouteColor = new(0.35f, 0.8f, 1f);
    private static readonly Vector3 BoxColor = new(0.9f, 0.9f, 0.9f);
    private static readonly Vector3 PadColor = new(0.55f, 0.9f, 0.45f);

    /// <summary>A waypoint's post, in world units.</summary>
    private const int PostHeight = 3000;

    private readonly MissionIndex _index;
    private readonly DrapedLines _drape;
    private readonly Dictionary<short, List<Vector3>> _routes = [];
    private readonly Dictionary<short, List<Vector3>> _areas = [];
    private readonly List<Vector3> _box = [];
    private readonly List<Vector3> _pads = [];

    public MissionOverlay(MissionIndex sceneIndex, DrapedLines lines)
    {
        _index = sceneIndex;
        _drape = lines;
        Rebuild();
    }

    public DrapedLines Drape => _drape;

    /// <summary>After a sync: the records may have changed.</summary>
    public void Rebuild()
    {
        _routes.Clear();
        foreach (var route in _index.Routes)
        {
            var lines = _routes[route.Guid] = [];
            _drape.AddPolyline(lines, [.. route.Points], false);
            foreach (var point in route.Points)
                _drape.AddPost(lines, point.X, point.Y, PostHeight);
        }

        _areas.Clear();
        foreach (var planned in _index.Areas)
        {
            var lines = _areas[planned.Guid] = [];
            var area = planned.Area;
            if (area.Shape == MissionTriggerShape.Rectangle) _drape.AddRectangle(lines, area.A, area.B);
            else _drape.AddCircle(lines, area.A, area.Radius);
        }

        _box.Clear();
        var box = _index.Box;
        if (!box.IsEmpty)
            _drape.AddRectangle(_box, new Vec3i(box.MinX, box.MinY, 0), new Vec3i(box.MaxX, box.MaxY, 0));

        _pads.Clear();
        foreach (var pad in _index.BasePads)
        {
            int size = pad.Layout.TileSize;
            var corner = new Vec3i(pad.Anchor.X / size * size, pad.Anchor.Y / size * size, 0);
            _drape.AddRectangle(_pads, corner, new Vec3i(corner.X + size, corner.Y + size, 0));
        }
    }

    /// <summary>During a gesture: the plan moved things without the records changing.</summary>
    public void Replan() => Rebuild();

    /// <summary>After the ground's heights changed.</summary>
    public void Redrape() => Rebuild();

    /// <summary>The objects the selection stands for, to be drawn lit: the selected object, a selected group's members, or
    /// a selected objective's subjects.</summary>
    public void Highlight(HashSet<SimObject> highlight, SelectionState selection)
    {
        highlight.Clear();
        IReadOnlyList<SceneObject> objects = selection.Current switch
        {
            ObjectSelection object_ => _index.ObjectOf(object_) is { } placed ? [placed] : [],
            GroupSelection group => _index.MembersOf(group.Guid),
            ObjectiveSelection objective when _index.Layout.Objectives.FirstOrDefault(found => found.Index == objective.Record) is { } record
                => _index.SubjectObjects(record.Fields),
            _ => [],
        };
        foreach (var placed in objects)
            highlight.Add(placed.Object);
    }

    public void Draw(WireframeRenderer wireframe, Camera camera, float aspect, EditorSettings settings, SelectionState highlight)
    {
        if (settings.ShowMissionBox) DrawLines(wireframe, camera, aspect, _box, BoxColor);
        if (settings.ShowBasePads) DrawLines(wireframe, camera, aspect, _pads, PadColor);
        if (settings.ShowRoutes)
            foreach (var (guid, lines) in _routes)
                DrawLines(wireframe, camera, aspect, lines, highlight.Is(new RouteSelection(guid)) ? SelectedColor : RouteColor);
        if (settings.ShowTriggerAreas)
            foreach (var (guid, lines) in _areas)
                DrawLines(wireframe, camera, aspect, lines, AreaSelected(guid, highlight) ? SelectedColor : AreaColor);
    }

    /// <summary>An area is drawn as selected when it is, or when the selected trigger tests it.</summary>
    private bool AreaSelected(short guid, SelectionState selection) => selection.Current switch
    {
        AreaSelection area => area.Guid == guid,
        ActionSelection action => _index.Action(action.Guid)?.Areas.Contains(guid) == true,
        _ => false,
    };

    /// <summary>Each shown route's number at its start and each shown area's at its middle.</summary>
    public void DrawLabels(Camera camera, EditorSettings settings, SelectionState selection)
    {
        var draw = ImGui.GetBackgroundDrawList();
        var project = new ScreenProjection(camera);
        void At(Vec3i point, string text, Vector3 color)
        {
            if (project.ToScreen(_drape.OnGround(point.X, point.Y)) is { } at)
                Label(draw, at + new Vector2(6f, -ImGui.GetTextLineHeight()), text, color);
        }

        if (settings.ShowRoutes)
            foreach (var route in _index.Routes.Where(route => route.Points.Count > 0))
                At(route.Points[0], $"Route {route.Number}", selection.Is(new RouteSelection(route.Guid)) ? SelectedColor : RouteColor);
        if (settings.ShowTriggerAreas)
            foreach (var planned in _index.Areas)
            {
                var area = planned.Area;
                var middle = area.Shape == MissionTriggerShape.Rectangle
                    ? new Vec3i((area.A.X + area.B.X) / 2, (area.A.Y + area.B.Y) / 2, 0) : area.A;
                At(middle, $"Area {planned.Number}", AreaSelected(planned.Guid, selection) ? SelectedColor : AreaColor);
            }
    }

    public static void DrawLines(WireframeRenderer wireframe, Camera camera, float aspect, List<Vector3> lines, Vector3 color)
    {
        if (lines.Count > 1) wireframe.DrawLines(camera, CollectionsMarshal.AsSpan(lines), color, aspect);
    }

    /// <summary>Text over the scene in a colour, on a dark shadow so it reads over any ground.</summary>
    public static void Label(ImDrawListPtr draw, Vector2 at, string text, Vector3 color)
    {
        draw.AddText(at + Vector2.One, 0xFF000000, text);
        draw.AddText(at, Pack(color), text);
    }

    public static uint Pack(Vector3 color) => ImGui.ColorConvertFloat4ToU32(new Vector4(color, 1f));
}
