using System;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;

namespace Brirator.Engine.Editor;

// What deleting a trigger area found referencing it — the actions the detach
// walk undoes, by their targets, named by their views, and the leftovers it
// names by guid.
internal sealed record AreaDeleteBlockers(string? Fixed, DeleteNamers Names)
{
    /// <summary>
    /// Deletable only when there is no fixed reason and no namer is left.
    /// </summary>
    public bool None => Fixed is null && !Names.Any;

    public static AreaDeleteBlockers Because(string reason) => new(reason, DeleteNamers.None);
}

internal sealed class AreaEditor
{
    /// <summary>
    /// Layout row that trigger areas are looked up in.
    /// </summary>
    const int AreaRow = 9;

    private readonly DorbeVia.Core.Data.File.Msn.MissionDocument _source;
    private readonly MissionIndex _index;
    private readonly PointMover _mover;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private readonly SelectionState _selection;
    private readonly ObjectDeleter _deleter;

    private Func<string?>? _requested;

    public AreaEditor(DorbeVia.Core.Data.File.Msn.MissionDocument source, MissionIndex index, PointMover mover, EditHistory history, SceneSync sync, SelectionState selection, ObjectDeleter deleter)
    {
        _source = source;
        _index = index;
        _mover = mover;
        _history = history;
        _sync = sync;
        _selection = selection;
        _deleter = deleter;
    }

    public string? Failure { get; private set; }

    public string? WhyFixed(short area)
        => _mover.WhyFixedArea(area);

    // What deleting the area found referencing it: actions aimed at it, by their
    // targets, named by their views — the same blockers as deleting one. A missing
    // row has nothing to check and nothing to remove, so `Fixed` says that.
    public AreaDeleteBlockers BlockersOf(short area)
    {
        // Looked up in the index's layout, not in _source.
        if (_index.Layout.Entry(AreaRow, area) is null)
        {
            return AreaDeleteBlockers.Because("Not found.");
        }

        DorbeVia.Core.Data.File.Msn.MissionDocument source = _source;

        return new AreaDeleteBlockers(
            null,
            _deleter.Resolve(
                source,
                new MsnNamers([], DorbeVia.Core.Data.File.Msn.TriggerAreaEditing.Namers(source, area), [])));
    }

    public void RequestShape(short area, bool circle)
    {
        _requested = () =>
        {
            string? wrong = WhyFixed(area);
            if (wrong is not null)
            {
                return wrong;
            }

            // Shape 1 is a circle, 0 is a box.
            return Commit(() => DorbeVia.Core.Data.File.Msn.TriggerAreaEditing.SetShape(_source, area, (short)(circle ? 1 : 0)), area);
        };
    }

    public void RequestDelete(short area)
    {
        _requested = () =>
        {
            AreaDeleteBlockers blockers = BlockersOf(area);
            if (!blockers.None)
            {
                return blockers.Fixed ?? "A trigger references it; its view says which.";
            }

            // Nothing selects — the area is gone.
            return Commit(() => DorbeVia.Core.Data.File.Msn.TriggerAreaEditing.Delete(
                _source,
                area),
                area: -1);
        };
    }

    // Run the request asked for this frame, under a gate that is closed, so
    // every flow through here is exactly what committing an edit must do.
    public void RunRequest()
    {
        if (_requested is null)
        {
            return;
        }

        // Cleared before the call, so the request runs only once even if it throws.
        Func<string?> request = _requested;
        _requested = null;

        Failure = request();
    }

    // A box with no width or no depth is no area at all.
    public string? CreateBox(Brirator.Engine.Numerics.Vec3i corner, Brirator.Engine.Numerics.Vec3i opposite)
    {
        // Only X and Y are compared, and Z is ignored. For example, (3,4) and (3,9) share X, so
        // the call returns null: nothing is recorded and no failure is shown.
        if (corner.X == opposite.X || corner.Y == opposite.Y)
        {
            return null;
        }

        // The area this creates, for the request to select once the gate closes.
        short created = -1;

        // Commits at once rather than through _requested and RunRequest.
        return Commit(
            () => DorbeVia.Core.Data.File.Msn.TriggerAreaEditing.CreateBox(
                _source,
                (corner.X, corner.Y),
                (opposite.X, opposite.Y),
                out created),
            () => created);
    }

    public string? CreateCircle(Brirator.Engine.Numerics.Vec3i centre, int radius)
    {
        // Radius 0 is a single point — no area at all.
        if (radius <= 0)
        {
            return null;
        }

        // The area this creates, for the request to select once the gate closes.
        short created = -1;

        return Commit(
            () => DorbeVia.Core.Data.File.Msn.TriggerAreaEditing.CreateCircle(
                _source,
                (centre.X, centre.Y),
                radius,
                out created),
            () => created);
    }

    // Commit, and select `area` afterward unless it is -1.
    private string? Commit(Func<DorbeVia.Core.Data.File.Msn.MsnEdit> edit, short area)
    {
        return Commit(edit, () => area);
    }

    // Commit, and select what was made — the new area, or for none, the old
    // selection left it behind with.
    private string? Commit(Func<DorbeVia.Core.Data.File.Msn.MsnEdit> edit, Func<short?> area)
    {
        MsnEdit result;
        try
        {
            result = _sync.Run(edit);
        }
        catch (InvalidOperationException exception)
        {
            return exception.Message;
        }

        _history.Record(new RecordsEdit(_sync, result));

        // Read after the edit has run, so a ref value from a create is in place. Null or -1 leaves
        // the selection unchanged.
        short? made = area();
        if (made is not null and not -1)
        {
            _selection.Current = new AreaSelection((short)made);
        }

        return null;
    }
}
