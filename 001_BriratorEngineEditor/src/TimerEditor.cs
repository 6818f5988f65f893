using System;
using DorbeVia.Core.Data.File.Msn;
namespace Brirator.Engine.Editor;
/// <summary>
/// Edits a mission's countdowns, the delayed actions of layout list 11, one request at a time.
/// </summary>
internal sealed class TimerEditor
	{
	const int TimerRow = 11;
	readonly MissionDocument _source;
	readonly EditHistory _history;
	readonly SceneSync _sync;
	readonly SelectionState _selection;
	/// <summary>
	/// Only one request waits; a later one replaces it before RunRequest.
	/// </summary>
	Func<string> _requested;
	/// <param name="source">The mission the countdowns belong to.</param>
	public TimerEditor(MissionDocument source, EditHistory history, SceneSync sync, SelectionState selection)
		{
		_source = source;
		_history = history;
		_sync = sync;
		_selection = selection;
		}

	public MissionDocument Source => _source;

	public string Failure { get; private set; }

	public string WhyFixed(short timer) =>
		_source.Layout.Entry(TimerRow, timer) != null ? null : "That countdown is not in the mission.";

	/// <summary>
	/// The timer must exist first, so TimerEditing is asked only about one in the mission.
	/// </summary>
	public string WhyNoAddFired(short timer) => WhyFixed(timer) ?? TimerEditing.WhyNoAddFired(_source, timer, -1);

	public void RequestCreate() => _requested = Create;

	public void RequestDelete(short timer) => Ask(timer, () => TimerEditing.Delete(_source, timer));

	public void RequestStart(short timer, short action) => Ask(timer, () => TimerEditing.SetStart(_source, timer, action));

	public void RequestDelay(short timer, int seconds) => Ask(timer, () => TimerEditing.SetDelay(_source, timer, seconds));

	public void RequestAddFired(short timer, short action) => Ask(timer, () => TimerEditing.AddFired(_source, timer, action));

	public void RequestNewFired(short timer) => Ask(timer, () => DelayedActions.AddNew(_source, timer, out _));

	public void RequestFired(short timer, int slot, short action) => Ask(timer, () => TimerEditing.SetFired(_source, timer, slot, action));

	public void RequestRemoveFired(short timer, int slot) => Ask(timer, () => TimerEditing.RemoveFired(_source, timer, slot));

	public void RunRequest()
		{
		if (_requested is not { } run)
			return;
		_requested = null;
		// Each run replaces the failure; null means the edit went through.
		Failure = run();
		}

	/// <summary>Commits an edit that refuses while this timer is missing, which is re-checked when the request runs.</summary>
	void Ask(short timer, Func<MsnEdit> edit) => _requested = () => WhyFixed(timer) ?? Commit(edit);

	/// <summary>Runs an edit through the scene sync and records it, or says why it refused.</summary>
	string Commit(Func<MsnEdit> edit, Func<short> selected = null)
		{
		MsnEdit change;
		try
			{
			change = _sync.Run(edit);
			}
		catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException)
			{
			return ex.Message;
			}
		// Recorded only once the sync ran the edit without throwing.
		_history.Record(new RecordsEdit(_sync, change));
		// A created countdown is selected; -1 means none was.
		if (selected?.Invoke() is { } timer && timer != -1)
			_selection.Current = new TimerSelection(timer);
		return null;
		}

	/// <summary>Adds a new countdown and selects it, or says why it cannot be added.</summary>
	string Create()
		{
		// Set by Create's out parameter while Commit runs the edit. The selected callback reads it
		// afterwards, so it sees the new id. If the edit throws, it is never read.
		short created = -1;
		return Commit(() => TimerEditing.Create(_source, out created), () => created);
		}
	}
