using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

// Switches on or off the base pad that a group of structures lays under its formation.
internal sealed class BasePadEditor
{
    private readonly MissionDocument _source;
    private readonly MissionIndex _index;
    private readonly BaseFormationTable _formations;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;

    /// <summary>
    /// Only the last request made in a frame is kept, and it runs at RunRequest rather than while
    /// the UI is drawn.
    /// </summary>
    private Func<string?>? _requested;

    public BasePadEditor(MissionDocument source, MissionIndex index, BaseFormationTable formations, EditHistory history, SceneSync sync)
    {
        _source = source;
        _index = index;
        _formations = formations;
        _history = history;
        _sync = sync;
    }

    public string? Failure { get; private set; }

    // Why a group's pad cannot be switched, or null when it can.
    public string? WhyFixed(short group)
    {
        var planned = _index.Group(group);

        if (planned == null)
        {
            return "Not found.";
        }

        if (planned.IsSquad || planned.Kind != MissionUnitKind.Building)
        {
            return "Only a group of structures lays a base pad.";
        }

        return _formations.LayoutFor(planned.Setup.FormationId) == null ? "Its formation has no pad to lay." : null;
    }

    // Asked for during the frame; filed by RunRequest.
    public void Request(short group, bool lays) => _requested = () =>
    {
        // Checked again when it runs, since the group may have changed after the request was made.
        if (WhyFixed(group) is { } reason)
        {
            return reason;
        }

        // Nothing to do when the pad already is as asked.
        if (_index.Group(group) is { } planned && planned.Setup.PaintsGround == lays)
        {
            return null;
        }

        MsnEdit edit;

        try
        {
            // The field holds 1 for a pad and 0 for none. If the document refuses the edit, its
            // message becomes Failure and nothing enters the history.
            edit = _sync.Run(() => _source.SetField(MsnField.GroupPaintsGround, group, lays ? (short)1 : (short)0));
        }
        catch (InvalidOperationException error)
        {
            return error.Message;
        }

        // Recorded only after the edit has succeeded, so undo never meets an edit that never
        // happened.
        _history.Record(new RecordsEdit(_sync, edit));
        return null;
    };

    public void RunRequest()
    {
        if (_requested is not { } requested)
        {
            return;
        }

        // Cleared before it runs, so each request is filed at most once.
        _requested = null;
        Failure = requested();
    }
}
