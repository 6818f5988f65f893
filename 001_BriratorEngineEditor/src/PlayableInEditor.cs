using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// The editor's one owner of the mission's Brirator-only flag.
///
/// <see cref="Request"/> defers the change to <see cref="RunRequest"/>, and the change is
/// recorded as its own edit.
/// </summary>
internal sealed class PlayableInEditor
{
    private readonly MissionDocument _source;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    /// <summary>
    /// Null means no request is pending.
    /// </summary>
    private bool? _requested;

    public PlayableInEditor(MissionDocument source, EditHistory history, SceneSync sync)
    {
        _source = source;
        _history = history;
        _sync = sync;
    }

    /// <summary>the mission's Brirator-only flag.</summary>
    public bool BriratorOnly => _source.Layout.BriratorOnly;

    /// <summary>what pins the flag where it is, or null when it can change.</summary>
    public string? WhyFixed => _source.WhyNoBriratorOnly;

    /// <summary>why the flag could not be changed; null after a change that went through.</summary>
    public string? Failure { get; private set; }

    /// <summary>Asks for the flag to be set; <see cref="RunRequest"/> applies it.</summary>
    public void Request(bool briratorOnly) => _requested = briratorOnly;

    /// <summary>Applies the pending request, if any.</summary>
    public void RunRequest()
    {
        if (_requested is not { } briratorOnly)
        {
            return;
        }

        // The request is cleared before it is applied, so a refused change is not tried again on
        // every frame.
        _requested = null;
        Failure = null;
        // Asking for the value the flag already has records no edit.
        if (briratorOnly == BriratorOnly)
        {
            return;
        }

        MsnEdit edit;
        try
        {
            // Only InvalidOperationException is treated as a refusal. Nothing is recorded in the
            // history unless the change went through.
            edit = _sync.Run(() => _source.SetBriratorOnly(briratorOnly));
        }
        catch (InvalidOperationException exception)
        {
            Failure = exception.Message;
            return;
        }

        _history.Record(new RecordsEdit(_sync, edit));
    }
}
