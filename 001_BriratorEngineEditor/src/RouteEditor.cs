/*
 * Edits the mission's routes: it inserts and removes waypoints, opens or closes a route, deletes
 * it, and creates or extends one. Each Request method stores a single deferred closure. RunRequest
 * runs that closure once, evaluates its refusal check again at that moment, and puts any message
 * in Failure. Create and Extend commit at once instead. Each change passes through Commit, which
 * runs the edit inside SceneSync, turns an InvalidOperationException into a message, records the
 * edit in EditHistory and then reselects the route.
 */
using Brirator.Engine.Numerics;
using Brirator.Engine.Render;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;

namespace Brirator.Engine.Editor;

internal sealed class RouteEditor
{
    /// <summary>
    /// This is the layout row that holds route entries, and InMission looks routes up in it.
    /// </summary>
    private const int RouteRow = 8;
    public const string Gone = "Not found.";

    private readonly MissionDocument _source;
    private readonly MissionIndex _index;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private readonly SelectionState _selection;
    private readonly ObjectDeleter _deleter;
    private Func<string>? _requested;

    public RouteEditor(
        MissionDocument source,
        MissionIndex index,
        EditHistory history,
        SceneSync sync,
        SelectionState selection,
        ObjectDeleter deleter)
    {
        _source = source;
        _index = index;
        _history = history;
        _sync = sync;
        _selection = selection;
        _deleter = deleter;
    }

    public string? Failure { get; private set; }

    // ---- what may be refused, known before clicking ------------------

    public string? WhyFixed(short route)
    {
        if (!InMission(route))
        {
            return Gone;
        }

        // A route can be in the layout but have no indexed planned route. It is then refused with
        // this longer reason.
        return _index.Route(route) != null
            ? null
            : "None of its waypoints references a position the mission has, so they cannot be edited one by one.";
    }

    public bool Shared(short route)
    {
        // A route that cannot be edited always counts as not shared, and the document is not
        // asked.
        return WhyFixed(route) == null && _source.WaypointsShared(route);
    }

    public string? WhyNoInsert(short route, int waypoint)
    {
        // The waypoint reaches RouteEditing as its document entry, which is -1 when it is out of
        // range.
        return WhyFixed(route) ?? RouteEditing.WhyNoInsert(_source, route, Entry(route, waypoint));
    }

    public string? WhyNoRemove(short route, int waypoint)
    {
        return WhyFixed(route) ?? RouteEditing.WhyNoRemove(_source, route, Entry(route, waypoint));
    }

    public string? WhyNoClose(short route, bool closed)
    {
        return WhyFixed(route) ?? RouteEditing.WhyNoClose(_source, route, closed);
    }

    /// <summary>
    /// Every record the mission refers to this route with.
    /// </summary>
    public RouteDeleteBlockers BlockersOf(short route)
    {
        MissionDocument source = _source;
        if (!InMission(route))
        {
            return RouteDeleteBlockers.Because(Gone);
        }

        RouteNamers names = RouteEditing.Namers(source, route);

        /* A route has no links out, so only its objectives and its orders
         * are handed to the deleter. */
        var resolved = _deleter.Resolve(
            source,
            new MsnNamers(names.Objectives, Array.Empty<MsnRecordId>(), names.Orders));
        // Group record ids become GUIDs. Ids with no record are dropped, and repeats are merged,
        // so two records with GUID 5 give just [5].
        var groups = names.Groups
            .Select(id => source.RecordAt(id)?.GUID ?? -1)
            .Where(group => group != -1)
            .Distinct()
            .ToList();

        // Fixed is null here, so None depends only on the resolved names and the groups.
        return new RouteDeleteBlockers(null, resolved, groups);
    }

    // ---- the requests ------------------------------------------------

    public void RequestInsert(short route, int waypoint)
    {
        // The entry is taken when the request is made, but the refusal check runs again at
        // RunRequest.
        int entry = Entry(route, waypoint);
        _requested = () => WhyNoInsert(route, waypoint)
            ?? Commit(() => RouteEditing.InsertAfter(_source, route, entry), route, waypoint + 1);
    }

    public void RequestRemove(short route, int waypoint)
    {
        int entry = Entry(route, waypoint);
        _requested = () => WhyNoRemove(route, waypoint)
            ?? Commit(() => RouteEditing.RemoveAt(_source, route, entry), route, -1);
    }

    public void RequestClosed(short route, bool closed)
    {
        _requested = () => WhyNoClose(route, closed)
            ?? Commit(() => RouteEditing.SetClosed(_source, route, closed), route, -1);
    }

    public void RequestDelete(short route)
    {
        _requested = () =>
        {
            RouteDeleteBlockers blockers = BlockersOf(route);
            if (!blockers.None)
            {
                // Fixed carries Gone for a missing route; otherwise a general message points to
                // the route's view.
                return blockers.Fixed ?? "The mission references it; its view says what.";
            }

            // Passing -1 as the route leaves the selection unchanged after the delete.
            return Commit(() => RouteEditing.Delete(_source, route), -1, -1);
        };
    }

    public void RunRequest()
    {
        if (_requested is not { } action)
        {
            return;
        }

        _requested = null;
        Failure = action();
    }

    // ---- new routes --------------------------------------------------

    public string? Create(IReadOnlyList<Vec3i> waypoints, bool closed)
    {
        // An empty list creates nothing and reports no failure.
        if (waypoints.Count < 1)
        {
            return null;
        }

        MissionDocument source = _source;
        // Only X and Y are kept; the height of each point is dropped.
        var at = waypoints.Select(point => (point.X, point.Y)).ToList();
        short placed = -1;
        // placed is set by the out parameter while the edit runs, and Commit reads it only after a
        // successful edit, so the new route gets selected.
        return Commit(() => RouteEditing.Create(source, at, closed, out placed), () => placed, -1);
    }

    public string? Extend(short route, IReadOnlyList<Vec3i> waypoints, bool close)
    {
        MissionDocument source = _source;
        if (!InMission(route))
        {
            return Gone;
        }

        // Nothing is committed when there are no new points and either no close was asked for or
        // the route is already closed.
        if (waypoints.Count == 0 && (!close || RouteEditing.IsClosed(source.Waypoints(route))))
        {
            return null;
        }

        var at = waypoints.Select(point => (point.X, point.Y)).ToList();
        return Commit(() => RouteEditing.Extend(source, route, at, close), route, -1);
    }

    // ---- helpers -----------------------------------------------------

    private bool InMission(short route)
    {
        return _index.Layout.Entry(RouteRow, route) != null;
    }

    private int Entry(short route, int waypoint)
    {
        IReadOnlyList<int>? entries = _index.Route(route)?.Entries;
        // Returns -1 when the route is not indexed or the waypoint index falls outside its
        // entries.
        return entries != null && waypoint >= 0 && waypoint < entries.Count ? entries[waypoint] : -1;
    }

    private string? Commit(Func<MsnEdit> edit, short route, int waypoint)
    {
        return Commit(edit, () => route, waypoint);
    }

    private string? Commit(Func<MsnEdit> edit, Func<short> route, int waypoint)
    {
        MsnEdit committed;
        try
        {
            // Only InvalidOperationException becomes a message; any other exception propagates.
            committed = _sync.Run(edit);
        }
        catch (InvalidOperationException refused)
        {
            return refused.Message;
        }

        _history.Record(new RecordsEdit(_sync, committed));

        // The route is read after the edit, so the id that Create produced is already set.
        short keep = route();
        if (keep != -1)
        {
            // The waypoint is kept only if it falls below the route's point count after the edit.
            // For example, inserting after waypoint 2 of a four-point route selects 3 in the new
            // five-point route. An unindexed route counts as 0, which drops a waypoint of 0 or
            // more to -1.
            _selection.Current = new RouteSelection(
                keep,
                waypoint < (_index.Route(keep)?.Points.Count ?? 0) ? waypoint : -1);
        }

        return null;
    }
}
