using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Presents the mission's debrief and commits changes a panel made to it through
/// <see cref="MissionTextEditing"/>.
/// </summary>
internal sealed class DebriefEditor
{
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private Func<string?>? _requested;

    public DebriefEditor(MissionDocument source, EditHistory history, SceneSync sync, Func<bool> campaign)
    {
        Source = source;
        _history = history;
        _sync = sync;
        Campaign = campaign;
    }

    public MissionDocument Source { get; }

    /// <summary>Whether the level belongs to the campaign the debrief is shown after.</summary>
    public Func<bool> Campaign { get; }

    /// <summary>Why the last request failed, cleared when the next one succeeds.</summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// Only stored by Ask. The debrief record is looked up when RunRequest runs it, and a later
    /// request replaces one that has not run yet.
    /// </summary>
    public void RequestText(DebriefLine line, short condition, string text)
        => Ask(() => DebriefText.Record(Source) is not int record
            ? "The mission has no debrief."
            : Commit(() => MissionTextEditing.SetLineUnder(Source, new TextOwner(5, record, null, line.Slot), 0, condition, text)));

    /// <summary>Applies the request made since the last call, if any.</summary>
    public void RunRequest()
    {
        var request = _requested;
        if (request is not null)
        {
            // Cleared before running, so a request runs exactly once. Its result replaces Failure,
            // which is null on success.
            _requested = null;
            Failure = request();
        }
    }

    private void Ask(Func<string?> edit) => _requested = edit;

    private string? Commit(Func<MsnEdit> edit)
    {
        MsnEdit outcome;
        try
        {
            outcome = _sync.Run(edit);
        }
        catch (InvalidOperationException error)
        {
            return error.Message;
        }

        // Recorded only after the sync ran without failing.
        _history.Record(new RecordsEdit(_sync, outcome));
        return null;
    }
}
