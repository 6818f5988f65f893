/*
 * Changes the roster type of one row entry in a mission document through a deferred request.
 * RequestType only stores a closure, and RunRequest later runs it once and puts any refusal
 * message in Failure. When it runs, the closure checks again that the entry still exists, skips a
 * write that would change nothing, runs the write through SceneSync and records the resulting edit
 * in EditHistory.
 */
using Brirator.Engine.Numerics;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;

namespace Brirator.Engine.Editor;

internal sealed class RosterTypeEditor
{
    private readonly MissionDocument _source;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private Func<string>? _requested;

    public RosterTypeEditor(MissionDocument source, EditHistory history, SceneSync sync)
    {
        _source = source;
        _history = history;
        _sync = sync;
    }

    // ---- the rows ----------------------------------------------------

    public string? Failure { get; private set; }

    /// <summary>
    /// Returns a reason when the layout no longer has an entry for this row and guid, and null
    /// while the entry can be edited.
    /// </summary>
    public string? WhyFixed(int row, short guid)
    {
        if (_source.Layout.Entry(row, guid) == null)
        {
            return EditorToolbox.ObjectGone(row);
        }

        return null;
    }

    public MsnRecordId? PickedTemplate(int row, short guid)
    {
        if (WhyFixed(row, guid) != null)
        {
            return null;
        }

        // Asks about the single roster type field of this row only, and gives null when the entry
        // is gone.
        return RosterFit.PickedTemplate(_source, guid, new[] { MsnField.RosterType(row) });
    }

    // ---- editing -----------------------------------------------------

    public int Type(int row, short guid, MsnRecordId? option)
    {
        return RosterFit.Current(_source, MsnField.RosterType(row), guid, option);
    }

    public void RequestType(int row, short guid, int type, MsnRecordId? option = null)
    {
        // The checks run at RunRequest time, not now, so they see the document as it is then. A
        // newer request replaces one that has not yet run.
        _requested = () =>
        {
            if (WhyFixed(row, guid) is { } gone)
            {
                return gone;
            }

            MissionDocument source = _source;
            var fields = new[] { (MsnField.RosterType(row), (short)type) };
            // When the value is already the requested one, nothing is written or recorded and
            // Failure becomes null.
            if (!RosterFit.Differs(source, guid, fields, option))
            {
                return null;
            }

            MsnEdit edit;
            try
            {
                edit = _sync.Run(() => RosterFit.Write(source, guid, fields, option, _ => false));
            }
            catch (InvalidOperationException refused)
            {
                // A refused write leaves the history untouched, and its message becomes Failure.
                return refused.Message;
            }

            _history.Record(new RecordsEdit(_sync, edit));
            return null;
        };
    }

    public void RunRequest()
    {
        if (_requested is not { } action)
        {
            return;
        }

        // The request is cleared before it runs, so it runs only once even if it throws.
        _requested = null;
        Failure = action();
    }
}
