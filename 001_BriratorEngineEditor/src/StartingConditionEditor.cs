using System;
using DorbeVia.Core.Data.File;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>One object's starting condition and its <c>RecordsEdit</c> history entry (<see cref="StartingConditions"/>).</summary>
internal sealed class StartingConditionEditor
{
    private readonly MissionDocument _source;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    /// <summary>
    /// The setting is queued as a closure, so its checks (fixed, unchanged) are run against the
    /// document as it stands when RunRequest runs, not when it was asked for.
    /// </summary>
    private Func<string?>? _requested;

    public StartingConditionEditor(MissionDocument source, EditHistory history, SceneSync sync)
    {
        _source = source;
        _history = history;
        _sync = sync;
    }

    /// <summary>The mission in play, for a field to read <see cref="StartingConditions.Current"/> from.</summary>
    public MissionDocument Source => _source;

    /// <summary>Why the last attempted setting could not be made, <c>null</c> when it went in.</summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// Why this object's starting condition cannot be set, <c>null</c> when it can
    /// (<see cref="StartingConditions.WhyFixed"/>).
    /// </summary>
    public string? WhyFixed(ObjectKey key)
    {
        // An object that is no longer in the layout gets the "gone" message before
        // StartingConditions is asked about it.
        if (_source.Layout.Entry(key.Row, key.Guid) == null)
            return EditorToolbox.ObjectGone(key.Row);

        return StartingConditions.WhyFixed(_source, key.Row, key.Guid);
    }

    /// <summary>Queues setting the starting condition to <paramref name="value"/>, recorded for undo.</summary>
    /// <remarks>A value that leaves it as it is changes nothing, so records no entry.</remarks>
    public void Request(ObjectKey key, short value)
    {
        _requested = () =>
        {
            if (WhyFixed(key) is { } why)
                return why;

            // An unchanged value returns null, which clears Failure and records no undo entry.
            if (StartingConditions.Current(_source, key.Row, key.Guid) == value)
                return null;

            MsnEdit edit;

            try
            {
                edit = _sync.Run(() => StartingConditions.Set(_source, key.Row, key.Guid, value));
            }
            catch (InvalidOperationException ex)
            {
                // The refusal message becomes Failure, and nothing goes into the history.
                return ex.Message;
            }

            _history.Record(new RecordsEdit(_sync, edit));
            return null;
        };
    }

    /// <summary>Makes the queued setting.</summary>
    public void RunRequest()
    {
        if (_requested is { } run)
        {
            // The request is cleared before it runs, so it runs at most once even if it throws.
            _requested = null;
            Failure = run();
        }
    }
}
