using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Editing a mission's text: the lines are typed, removed and reordered here.
///
/// The records are changed on the loaded document through the scene sync, and the edit
/// is recorded with it so ctrl+z takes both back together.
/// </summary>
internal sealed class MissionTextEditor
{
    private readonly MissionDocument _source;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    /// <summary>
    /// Only one edit waits at a time: a second request before RunRequest replaces the first.
    /// </summary>
    private Func<string?>? _requested;

    public MissionTextEditor(MissionDocument source, EditHistory history, SceneSync sync)
    {
        _source = source;
        _history = history;
        _sync = sync;
    }

    public string? Failure { get; private set; }

    /// <summary>How many of the mission's text lines are in use.</summary>
    public int LineCount => MissionTextEditing.Lines(_source);

    /// <summary>Each line with its slot and archive, for drawing.</summary>
    public IReadOnlyList<(int Slot, short Archive, string? Text)> Lines(MissionTextList list) =>
        MissionTextEditing.Filled(_source, list)
            .Select(entry => (entry.Item1, entry.Item2, MissionTextEditing.LineText(_source, entry.Item2)))
            .ToList();

    public string? WhyNoAdd(MissionTextList list) => MissionTextEditing.WhyNoAdd(_source, list);

    public void RequestAdd(MissionTextList list) => Ask(() =>
    {
        // Checked again when the edit runs, since the document can have changed after the button
        // was drawn.
        string? why = WhyNoAdd(list);
        if (why != null) return why;
        return Commit(() => MissionTextEditing.AddLine(_source, list, out _));
    });

    public void RequestRemove(MissionTextList list, int slot) =>
        Ask(() => Commit(() => MissionTextEditing.RemoveLine(_source, list, slot)));

    public void RequestMove(MissionTextList list, int slot, int to) =>
        Ask(() => Commit(() => MissionTextEditing.MoveLine(_source, list, slot, to)));

    public void RequestText(MissionTextList list, int slot, string text) => Ask(() =>
    {
        int? record = MissionTextEditing.PackageRecord(_source);
        if (record == null) return "The mission has no text package.";
        // The text is written to track 0.
        return Commit(() => MissionTextEditing.SetLine(
            _source, TextOwner.Package(record.Value, list, slot), 0, text));
    });

    /// <summary>
    /// Runs the waiting edit, if any. Failure is replaced every time, and set to null when the edit
    /// succeeds.
    /// </summary>
    public void RunRequest()
    {
        if (_requested == null) return;
        Func<string?> run = _requested;
        // Cleared before the run, so an edit never runs twice, and a request made during the run
        // is kept.
        _requested = null;
        Failure = run();
    }

    private void Ask(Func<string?> edit) => _requested = edit;

    private string? Commit(Func<MsnEdit> edit)
    {
        MsnEdit result;
        // A refused edit's message becomes the failure. Nothing is recorded, and other exceptions
        // are not caught.
        try { result = _sync.Run(edit); }
        catch (InvalidOperationException ex) { return ex.Message; }
        // Recorded only after the sync has made the change, so undo always has a change to take
        // back.
        _history.Record(new RecordsEdit(_sync, result));
        return null;
    }
}
