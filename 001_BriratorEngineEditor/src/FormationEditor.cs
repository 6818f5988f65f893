using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>One place of a formation, relative to its leader, and the turn a structure standing there takes.</summary>
internal readonly record struct FormationPlace(int X, int Y, short Turn);

/// <summary>
/// Reads the formation tables and changes the formation a group flies in. Every change is recorded as
/// one edit, so it can be undone.
/// </summary>
/// <remarks>Not thread safe.</remarks>
internal sealed class FormationEditor
{
    private readonly MissionDocument _source;
    private readonly MissionIndex _index;
    private readonly PlacementTables _tables;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;

    /// <summary>The edit asked for this frame, run by <see cref="RunRequest"/>.</summary>
    private Func<string?>? _requested;

    public FormationEditor(MissionDocument source, MissionIndex index, PlacementTables tables,
        EditHistory history, SceneSync sync)
    {
        _source = source;
        _index = index;
        _tables = tables;
        _history = history;
        _sync = sync;
    }

    /// <summary>Why the last request could not be carried out, or null.</summary>
    public string? Failure { get; private set; }

    /// <summary>Why the formation of <paramref name="group"/> cannot be changed here, or null.</summary>
    public string? WhyFixed(short group)
    {
        PlannedGroup? planned = _index.Group(group);
        if (planned is null)
            return "Not found.";
        // The player's squad is refused whatever formation is asked for.
        return planned.IsSquad
            ? "Not set here for the player's squad: the briefing map stands it in its first order's formation."
            : null;
    }

    /// <summary>The number of formations there are for <paramref name="kind"/>.</summary>
    public int Count(MissionUnitKind kind) => kind switch
    {
        MissionUnitKind.Mech => _tables.Mechs.Count,
        MissionUnitKind.Flyer => _tables.Flyers.Count,
        _ => _tables.Bases.Count,
    };

    /// <summary>The places of <paramref name="formation"/> past the leader's, in member order.</summary>
    public IReadOnlyList<FormationPlace> Places(MissionUnitKind kind, int formation)
    {
        var places = new List<FormationPlace>();
        // Member 0 is the leader, which stands on the group's position and is never listed. The
        // loop stops at the first member the table has no offset for, so a formation with none
        // past the leader gives an empty list.
        for (int member = 1; ; member++)
        {
            FormationPlace? place = kind switch
            {
                MissionUnitKind.Mech => _tables.Mechs.OffsetFor(formation, member) is { } mech
                    ? new FormationPlace(mech.X, mech.Y, 0) : null,
                MissionUnitKind.Flyer => _tables.Flyers.OffsetFor(formation, member) is { } flyer
                    ? new FormationPlace(flyer.X, flyer.Y, 0) : null,
                _ => _tables.Bases.OffsetFor(formation, member) is { } structure
                    ? new FormationPlace(structure.X, structure.Y, structure.HeadingNudge) : null,
            };
            if (place is not { } found)
                return places;
            places.Add(found);
        }
    }

    /// <summary>Whether a structure standing in <paramref name="formation"/> gets a base pad laid under it.</summary>
    public bool HasPad(MissionUnitKind kind, int formation)
        => kind == MissionUnitKind.Base && _tables.Bases.LayoutFor(formation) is not null;

    /// <summary>Asks for <paramref name="group"/> to be put in <paramref name="formation"/>; the edit is
    /// run by <see cref="RunRequest"/> between two frames.</summary>
    public void Request(short group, short formation)
        => _requested = () =>
        {
            // Checked when the request runs, so a group removed since it was asked for gives "Not
            // found." rather than an edit.
            if (WhyFixed(group) is { } why)
                return why;
            // WhyFixed has just returned null, which it never does for a missing group.
            PlannedGroup planned = _index.Group(group)!;
            // Asking for the current formation records nothing and clears Failure.
            if (planned.Setup.FormationId == formation)
                return null;

            // A structure group whose new formation has no pad stops painting the ground.
            bool dropPad = planned.Setup.PaintsGround && planned.Kind == MissionUnitKind.Base
                && !HasPad(planned.Kind, formation);
            MsnEdit edit;
            try
            {
                // Both fields are set inside one Change, so undoing the formation also brings the
                // ground painting back.
                edit = _sync.Run(() => _source.Change(() =>
                {
                    _source.SetField(MsnField.GroupFormation, group, formation);
                    if (dropPad)
                        _source.SetField(MsnField.GroupPaintsGround, group, 0);
                }));
            }
            catch (InvalidOperationException ex) { return ex.Message; }

            _history.Record(new RecordsEdit(_sync, edit));
            return null;
        };

    /// <summary>Carries out the edit that has been asked for since the last call, or nothing.</summary>
    public void RunRequest()
    {
        if (_requested is { } request)
        {
            // Cleared before running, so a failed request is not tried again next frame.
            _requested = null;
            Failure = request();
        }
    }
}
