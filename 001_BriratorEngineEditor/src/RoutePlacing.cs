using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using Brirator.Engine.Render;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Collects clicked ground points for a new route, or for appending to an existing one. On finish
/// it hands them to RouteEditor.Create or Extend.
/// </summary>
internal sealed class RoutePlacing
{
    public const string Hint = "Click the ground to place each waypoint, or the route's start to close the loop. Enter finishes; Esc cancels.";

    private readonly RouteEditor _editor;
    private readonly MissionIndex _index;
    private readonly DrapedLines _drape;

    private static readonly Vector3 BandColor = new(1f, 1f, 0.6f);
    private const float CloseRadius = 8f;

    /// <summary>
    /// Set by the owner; while it returns true, no route can be begun.
    /// </summary>
    public Func<bool>? Blocked { get; set; }

    /// <summary>
    /// Why a route cannot be begun now.
    /// </summary>
    public string? WhyNoStart => Blocked?.Invoke() == true ? "A trigger area is being placed." : null;

    public RoutePlacing(RouteEditor editor, MissionIndex index, DrapedLines drape)
    {
        _editor = editor;
        _index = index;
        _drape = drape;
    }

    /// <summary>
    /// true while points are being taken.
    /// </summary>
    public bool Active { get; private set; }

    /// <summary>
    /// -1 while a new route is being begun.
    /// </summary>
    private short _route = -1;

    private readonly List<Vec3i> _placed = new();
    private bool _finishing;
    private bool _close;
    public string? Failure { get; private set; }

    public bool Appending => _route != -1;
    public int Placed => _placed.Count;
    public bool IsAppendingTo(short route) => Active && _route != -1 && _route == route;

    // ---- begin / finish ----------------------------------------------

    public void BeginNew()
    {
        Begin(-1);
    }

    public void BeginAppend(short route)
    {
        // A route that cannot be edited pointwise cannot be appended to; the call does nothing.
        if (_editor.WhyFixed(route) != null)
        {
            return;
        }

        Begin(route);
    }

    /// <summary>
    /// One placed point lands; a click on the route's own first point closes
    /// it instead of placing a zero-length edge.
    /// </summary>
    public void Click(Camera camera, Vector2 screen, Vec3i? ground)
    {
        if (!Active || _finishing)
        {
            return;
        }

        PlannedRoute? existing = Existing;
        // The start is the existing route's first waypoint or, for a new route, the first placed
        // point.
        if (First(existing) is { } first
            && OnScreen(camera, first) is { } start
            && Vector2.Distance(start, screen) <= ScaledImGui.Scaled(CloseRadius))
        {
            // Example: an open route of one waypoint plus one placed point gives 2, so the click
            // closes it. With a new route of one point, a click on that point does nothing.
            int points = (existing == null ? 0 : Count(existing)) + _placed.Count;

            /* A closed route, or an open one of at least two waypoints, is
             * finished and closed by a click on its start; below that the
             * click places nothing. Enter finishes always; this is only the
             * shortcut. */
            if (existing is { Closed: true } || points >= 2)
            {
                RequestFinish(close: true);
            }

            return;
        }

        if (ground is { } point)
        {
            // Only X and Y reach the editor. Height is left at 0, and the drape puts the point on
            // the ground when drawn.
            _placed.Add(new Vec3i(point.X, point.Y, 0));
        }
    }

    /// <summary>
    /// Takes effect at the next RunRequest, so the edit is witnessed once and
    /// the history never records a half-drawn route.
    /// </summary>
    public void RequestFinish(bool close = false)
    {
        if (!Active)
        {
            return;
        }

        // Once finishing, further clicks are ignored until RunRequest resets.
        _finishing = true;
        _close = close;
    }

    public void Cancel()
    {
        if (Active)
        {
            Reset();
            Failure = null;
        }
    }

    public void RunRequest()
    {
        if (!_finishing)
        {
            return;
        }

        // The points, route and close flag are copied before Reset clears them. The tool is
        // therefore inactive whether the editor then succeeds or refuses.
        var points = _placed.ToList();
        short route = _route;
        bool close = _close;
        Reset();
        Failure = route == -1 ? _editor.Create(points, close) : _editor.Extend(route, points, close);
    }

    // ---- the picture -------------------------------------------------

    public void Draw(WireframeRenderer wireframe, Camera camera, float aspect, Vec3i? pointer)
    {
        if (!Active)
        {
            return;
        }

        PlannedRoute? existing = Existing;
        var path = new List<Vec3i>();
        if (existing != null)
        {
            /* Anchored on the last merged waypoint, so the new edge is drawn
             * from where the appended route actually ends. */
            path.Add(existing.Points[Count(existing) - 1]);
        }

        path.AddRange(_placed);

        var wire = new List<Vector3>();
        _drape.AddPolyline(wire, path, false);
        MissionOverlay.DrawLines(wireframe, camera, aspect, wire, MissionOverlay.SelectedColor);

        /* The rubber band: from the last point to where the pointer is,
         * and on a closed route back to its start. */
        if (pointer is not { } point || path.Count == 0)
        {
            return;
        }

        var band = new List<Vector3>();
        _drape.AddEdge(band, path[^1], point);
        if (existing is { Closed: true })
        {
            _drape.AddEdge(band, point, existing.Points[0]);
        }

        MissionOverlay.DrawLines(wireframe, camera, aspect, band, BandColor);
    }

    public void DrawLabels(Camera camera, Vector2 display, float top)
    {
        if (!Active)
        {
            return;
        }

        ImDrawListPtr drawList = ImGui.GetBackgroundDrawList();
        PlannedRoute? existing = Existing;
        // New labels continue the existing numbering. Example: for an open route of 3 waypoints,
        // the first new point gets mark 3.
        int start = existing == null ? 0 : Count(existing);

        for (int index = 0; index < _placed.Count; index++)
        {
            // Points that do not project to the screen get no marker or label.
            if (OnScreen(camera, _placed[index]) is not { } position)
            {
                continue;
            }

            drawList.AddCircleFilled(position, ScaledImGui.Scaled(4f), MissionOverlay.Pack(MissionOverlay.SelectedColor));
            MissionOverlay.Label(
                drawList,
                position + new Vector2(ScaledImGui.Scaled(6f), 0f),
                MissionText.WaypointMark(start + index),
                MissionOverlay.SelectedColor);
        }

        /* The close target, ringed where a click would rejoin instead of
         * grow the route. */
        if (First(existing) is { } first && OnScreen(camera, first) is { } target)
        {
            drawList.AddCircle(target, ScaledImGui.Scaled(CloseRadius), MissionOverlay.Pack(BandColor));
        }

        Vector2 hint = ImGui.CalcTextSize(Hint);
        MissionOverlay.Label(
            drawList,
            new Vector2((display.X - hint.X) / 2f, top + ScaledImGui.Scaled(16f)),
            Hint,
            BandColor);
    }

    // ---- the toolbox -------------------------------------------------

    public void DrawToolboxEntry()
    {
        if (Active)
        {
            ImGui.Text(Appending
                ? $"Adding waypoints: {_placed.Count} placed"
                : $"New route: {_placed.Count} waypoint(s) placed");
            if (ImGui.Button("Finish"))
            {
                RequestFinish();
            }

            ImGui.SameLine();
            if (ImGui.Button("Cancel"))
            {
                Cancel();
            }

            EditorText.Note(Hint);
        }
        else
        {
            ImGui.BeginDisabled(WhyNoStart != null);
            if (ImGui.Button("New route"))
            {
                BeginNew();
            }

            ImGui.EndDisabled();
        }

        EditorText.Reason(Failure);
    }

    private void Begin(short route)
    {
        // Only one placement runs at a time, and none can start while Blocked returns true.
        if (Active || WhyNoStart != null)
        {
            return;
        }

        Reset();
        _route = route;
        // A fresh start drops the reason left by the previous finish.
        Failure = null;
        Active = true;
    }

    private void Reset()
    {
        _placed.Clear();
        _route = -1;
        _finishing = false;
        _close = false;
        Active = false;
    }

    /// <summary>
    /// Looked up on every use, so it reflects the index after edits. It is null for a new route or
    /// a route no longer indexed.
    /// </summary>
    private PlannedRoute? Existing => _route == -1 ? null : _index.Route(_route);

    /// <summary>
    /// The route's first waypoint, for the close ring and the click test.
    /// </summary>
    private Vec3i? First(PlannedRoute? existing) =>
        existing != null ? existing.Points[0] : _placed.Count > 0 ? _placed[0] : null;

    /// <summary>
    /// Waypoints before any new ones — a closed route's wire already comes
    /// home, so its doubled point is not counted twice.
    /// </summary>
    private static int Count(PlannedRoute route) => route.Closed ? route.Points.Count - 1 : route.Points.Count;

    private Vector2? OnScreen(Camera camera, Vec3i point)
    {
        var draw = new ScreenProjection(camera);
        return draw.ToScreen(_drape.OnGround(point.X, point.Y));
    }
}
