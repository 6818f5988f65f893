using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// The mission's order-target handling for the player's squad, held by the Player's HERCs window.
/// </summary>
/// <remarks>
/// One word of the launch header, <see cref="HandlingWord"/>; mission header condition variations may set it too.
/// </remarks>
internal sealed class SquadTargetHandlingEditor
{
    /// <summary>The header word the setting is put in.</summary>
    public const int HandlingWord = 0x03;

    /// <summary>No setting: "None", as a mission that never sets one is (any word that is not 0, 3 or 7).</summary>
    public const short NoArm = 2;

    /// <summary>The order's target is announced when the player first selects it.</summary>
    public const short AnnouncedWhenSelected = 0;

    /// <summary>The player can complete a data link on the order's target.</summary>
    public const short CompletesDataLink = 3;

    /// <summary>As <see cref="CompletesDataLink"/>, but squadmates may shoot the target.</summary>
    public const short EscortToDataLink = 7;

    private readonly MissionDocument _source;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;

    /// <summary>
    /// A choice is queued here from the combo box and made only by RunRequest. It is null when
    /// nothing is pending.
    /// </summary>
    private short? _requested;

    public SquadTargetHandlingEditor(MissionDocument source, EditHistory history, SceneSync sync)
    {
        _source = source;
        _history = history;
        _sync = sync;
    }

    /// <summary>The mission's setting, <see cref="NoArm"/> when it sets none.</summary>
    public short Current => Choice(_source.LaunchHeader[HandlingWord]);

    /// <summary>
    /// A data-link setting the mission could not carry out (<see cref="MissionCheck.SquadHasOrderTarget"/>), in the
    /// base record or in any variation.
    /// </summary>
    public bool DataLinkWithoutTarget
    {
        get
        {
            // The layout is only searched for an order target when the base record or some
            // variation asks for a data link.
            if (!IsDataLink(Current) && !Variations.Any(variation => IsDataLink(variation.Setting)))
                return false;

            return !MissionCheck.SquadHasOrderTarget(_source.Layout);
        }
    }

    private static bool IsDataLink(short choice) =>
        choice is CompletesDataLink or EscortToDataLink;

    /// <summary>Why the last attempted setting could not be made, <c>null</c> when it went in.</summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// Each mission header condition variation that sets the word: the condition, what it reads in the mission's
    /// own words (<see cref="ConditionEditing.Describe"/>, <c>null</c> where none is given), and the setting it
    /// gives then.
    /// </summary>
    public IReadOnlyList<(short Condition, string? Reads, short Setting)> Variations
    {
        get
        {
            var mission = _source.Mission;
            var patches = mission.SettingsPatches ?? Array.Empty<MissionSettingsPatch>();

            // Only variations whose words include HandlingWord count. Each setting is read from
            // word 4 of its patch and passed through Choice, so any value other than 0, 3 or 7
            // reads as NoArm (5 gives 2, for example).
            return (_source.Layout.Header?.Variations ?? Array.Empty<LayoutHeaderVariation>())
                .Where(variation => variation.Words.Contains(HandlingWord))
                .Select(variation => (variation.Condition,
                    ConditionEditing.Describe(mission, variation.Condition),
                    Choice(patches[variation.Record.Index].Data[4])))
                .ToList();
        }
    }

    /// <summary>Queues a setting, made by the next <see cref="RunRequest"/>.</summary>
    public void Request(short choice) => _requested = choice;

    /// <summary>Makes the queued setting, recorded for undo.</summary>
    public void RunRequest()
    {
        if (_requested is not { } choice)
            return;

        // The request is cleared before it is tried, so a refused setting is not tried again next
        // time.
        _requested = null;
        Failure = null;

        // Choosing the current setting makes no edit and records no undo entry, and Failure stays
        // null.
        if (choice == Current)
            return;

        MsnEdit edit;

        try
        {
            // When SetHeaderWord throws InvalidOperationException, its message becomes Failure and
            // nothing is recorded. Other exceptions are not caught.
            edit = _sync.Run(() => _source.SetHeaderWord(HandlingWord, choice));
        }
        catch (InvalidOperationException ex)
        {
            Failure = ex.Message;
            return;
        }

        // Only an edit that went in reaches the undo history.
        _history.Record(new RecordsEdit(_sync, edit));
    }

    /// <summary>One of the three settings, <see cref="NoArm"/> when the record does not carry one of them.</summary>
    public static short Choice(short type) => type
        is AnnouncedWhenSelected
        or CompletesDataLink
        or EscortToDataLink
            ? type
            : NoArm;

    /// <summary>
    /// NoArm and any other value all show as "None".
    /// </summary>
    public static string Label(short choice) => choice switch
    {
        AnnouncedWhenSelected => "Announced when selected",
        CompletesDataLink => "Data link",
        EscortToDataLink => "Data link, squad may shoot it",
        _ => "None",
    };

    /// <summary>What the setting does.</summary>
    public static string Note(short choice) => choice switch
    {
        AnnouncedWhenSelected =>
            "The first time the player selects the target of their squad's order, the computer announces that the"
            + " mission target is detected. This is not an actual objective and has no effect on gameplay.",
        CompletesDataLink =>
            "The player completes a data link by staying within " + MissionText.Metres(10000) + " of the target of"
            + " their squad's order, aimed at it, for about five seconds; turning away or moving off starts it over."
            + " Objectives can wait on it. Squadmates do not intentionally shoot the target.",
        EscortToDataLink =>
            "As \"Data link\", but squadmates may shoot the target.",
        _ => "The target of the player's squad's order is not announced, and no data link can be completed.",
    };

    /// <summary>
    /// This is the order of the combo box's entries, with "None" last.
    /// </summary>
    public static IReadOnlyList<short> Choices { get; } = new[]
    {
        AnnouncedWhenSelected,
        CompletesDataLink,
        EscortToDataLink,
        NoArm,
    };
}
