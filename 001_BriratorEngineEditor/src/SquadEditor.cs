using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Growing and shrinking a mission's squad: a squadmate added takes the player's chassis with
/// the install's stock fit, and one is removed only when nothing in the mission needs it. Each
/// change is an edit in the history.
/// </summary>
internal sealed class SquadEditor
{
    private const int MechRow = 12;

    private readonly MissionDocument _source;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private readonly MachineFitter _fitter;
    private readonly ObjectDeleter _deleter;

    private Func<string?>? _requested;

    public SquadEditor(MissionDocument source, EditHistory history, SceneSync sync,
        MachineFitter fitter, ObjectDeleter deleter)
    {
        _source = source;
        _history = history;
        _sync = sync;
        _fitter = fitter;
        _deleter = deleter;
    }

    /// <summary>
    /// Why the last add or remove did not go ahead, or null.
    /// </summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// The player's record in the squad, or none.
    /// </summary>
    public short? Player => DorbeVia.Core.Data.File.Msn.SquadRoster.Member(_source.Layout, 0) is var player
        and not -1
        ? player
        : null;

    /// <summary>
    /// The record of each squadmate beyond the player: -1 in a position holds nothing.
    /// </summary>
    public IReadOnlyList<short> Squadmates
    {
        get
        {
            var layout = _source.Layout;
            // Slot 0 is the player, so the squadmates are slots 1 through Positions - 1. For
            // example, 4 positions give slots 1, 2 and 3.
            return Enumerable.Range(1, DorbeVia.Core.Data.File.Msn.SquadRoster.Positions(layout) - 1)
                .Select(slot => DorbeVia.Core.Data.File.Msn.SquadRoster.Member(layout, slot)).ToList();
        }
    }

    /// <summary>
    /// Why a squadmate cannot be added now, or null: the roster's rules or the mission's record
    /// limits say no, or the install has no stock fit for the player's chassis.
    /// </summary>
    public string? WhyNoAdd
    {
        get
        {
            var failure = DorbeVia.Core.Data.File.Msn.SquadRoster.WhyNoAdd(_source);
            if (failure is not null)
            {
                return failure;
            }

            if (RosterLimits.WhyNoRoom(_source.Layout, MechRow, 2) is { } limit)
            {
                return limit;
            }

            // With no player or no player record this check passes; Add reports that case itself.
            if (Player is { } player
                && _fitter.Record(player) is { } record
                && _fitter.StockFit(record.TypeIndex) is null)
            {
                return $"The install has no stock fit for chassis {record.TypeIndex}.";
            }

            return null;
        }
    }

    /// <summary>
    /// Why a squadmate cannot be removed, or null; what in the mission names it; and whether
    /// actions that have fired need it.
    /// </summary>
    public (string? Failure, DeleteNamers Namers, bool FiredActions) WhyNoRemove(int number)
    {
        if (DorbeVia.Core.Data.File.Msn.SquadRoster.Check(_source, number) is not (_, var check))
        {
            return (
                "Its record is also another squad member's, or it is the only HERC the squad has.",
                DeleteNamers.None,
                false);
        }

        var namers = _deleter.Resolve(_source, check.Namers);
        return (null, namers, check.FiredActions.Count > 0);
    }

    /// <summary>
    /// Asks for a squadmate to be added at the next <see cref="RunRequest"/>.
    /// </summary>
    public void RequestAdd() => _requested = Add;

    /// <summary>
    /// Asks for a squadmate to be removed at the next <see cref="RunRequest"/>.
    /// </summary>
    public void RequestRemove(int number) => _requested = () => Remove(number);

    /// <summary>
    /// Carries out the pending request once, keeping its complaint in <see cref="Failure"/>.
    /// </summary>
    public void RunRequest()
    {
        if (_requested is not { } run)
        {
            return;
        }

        // Cleared before running, so a request runs at most once, even if it throws.
        _requested = null;
        // Overwritten on every run: null after a success, the complaint after a refusal.
        Failure = run();
    }

    private string? Add()
    {
        if (WhyNoAdd is { } failure)
        {
            return failure;
        }

        // A new squadmate takes the player's chassis with its stock fit.
        if (Player is not { } player
            || _fitter.Record(player) is not { } herc
            || _fitter.StockFit(herc.TypeIndex) is not { } fit)
        {
            return "The player's squad has no HERC for the player, whose chassis a new squadmate takes.";
        }

        var (weapons, guidance) = fit;
        var document = _source;
        return Commit(() => DorbeVia.Core.Data.File.Msn.SquadRoster.Add(
            document, DorbeVia.Core.Data.File.Msn.SquadRoster.Machine(herc.TypeIndex, weapons, guidance), out _));
    }

    private string? Remove(int number)
    {
        var (failure, namers, fired) = WhyNoRemove(number);
        if (failure is not null)
        {
            return failure;
        }

        // Refused when anything in the mission names the squadmate or a fired action needs it,
        // even though the roster rules allow the removal.
        if (namers.Any || fired)
        {
            return "The mission references or needs it; its view says what.";
        }

        var document = _source;
        return Commit(() => DorbeVia.Core.Data.File.Msn.SquadRoster.Remove(document, number));
    }

    /// <summary>
    /// Applies an edit through the sync and records it, or gives back its complaint.
    /// </summary>
    private string? Commit(Func<MsnEdit> edit)
    {
        MsnEdit change;
        try
        {
            change = _sync.Run(edit);
        }
        catch (InvalidOperationException exception)
        {
            // A refused edit gives back its message and records nothing in the history.
            return exception.Message;
        }

        _history.Record(new RecordsEdit(_sync, change));
        return null;
    }
}
