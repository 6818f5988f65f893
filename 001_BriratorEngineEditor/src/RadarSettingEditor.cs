using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>Edits whether a HERC's radar is on outside a fight, one queued change at a time, through the edit
/// history.</summary>
internal sealed class RadarSettingEditor
{
  private readonly MissionDocument _source;
  private readonly EditHistory _history;
  private readonly SceneSync _sync;
  /// <summary>
  /// Holds only the latest request. A second Request before RunRequest replaces the first.
  /// </summary>
  private Func<string?>? _requested;

  public RadarSettingEditor(MissionDocument source, EditHistory history, SceneSync sync)
  {
    _source = source;
    _history = history;
    _sync = sync;
  }

  public MissionDocument Source => _source;
  public string? Failure { get; private set; }

  /// <summary>Why the mech cannot be edited, or <see langword="null"/> when it can.</summary>
  public string? WhyFixed(short guid) => _source.Layout.Entry(12, guid) is null
    ? EditorToolbox.ObjectGone(12)
    : RadarSettings.WhyFixed(_source, guid);

  /// <summary>Queues a change to the value the file holds.</summary>
  public void Request(short guid, bool on)
  {
    // The checks run when the request runs, not when it is queued, since the HERC can be gone or
    // fixed by then. Asking for the value already set records no history entry.
    _requested = () =>
    {
      if (WhyFixed(guid) is { } why) return why;
      if (RadarSettings.Current(_source, guid) == on) return null;
      MsnEdit edit;
      // Only InvalidOperationException becomes Failure. Other exceptions propagate.
      try { edit = _sync.Run(() => RadarSettings.Set(_source, guid, on)); }
      catch (InvalidOperationException thrown) { return thrown.Message; }
      _history.Record(new RecordsEdit(_sync, edit));
      return null;
    };
  }

  public void RunRequest()
  {
    // Cleared before running, so a request runs at most once even if it throws.
    if (_requested is not { } request) return;
    _requested = null;
    // A successful run clears any earlier failure.
    Failure = request();
  }
}
