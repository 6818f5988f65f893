/*
 * Draws the Mission Settings and Terrain windows with ImGui, and holds the wording the editor uses
 * for mission codes. The settings window keeps no mission data of its own. Each frame it reads the
 * current theater, day or night, the playable-in choice and the About block from the helpers
 * passed to its constructor. It sends any change back through their Request calls, and shows their
 * reasons and failures as notes. The static MissionText class turns numeric trigger, arrival,
 * order and objective codes into sentences. It also formats world units as metres, seconds as
 * durations, positions as ordinals and binary angles as degrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImGuiNET;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using Vector2 = System.Numerics.Vector2;
using Vec3i = Brirator.Engine.Numerics.Vec3i;

namespace Brirator.Engine.Editor;

/// <summary>
/// The Mission menu's Settings window: theater, day or night, squad target handling,
/// where the mission is playable, its About block, its text and its debrief.
/// </summary>
internal sealed class MissionSettingsWindow
{
    /// <summary>
    /// Called on every frame that draws the contents, so the heading always shows the mission's
    /// current name.
    /// </summary>
    private readonly Func<string> _name;
    /// <summary>
    /// Supplies the theater number, the night flag, the reasons either is fixed and the last
    /// failure, and takes the change requests.
    /// </summary>
    private readonly TheaterChanger _theaters;
    /// <summary>
    /// Indexed by theater number; Label falls back to the bare number when a theater has no entry
    /// here.
    /// </summary>
    private readonly IReadOnlyList<string> _labels;
    private readonly SquadTargetHandlingField _squadTargetHandling;
    private readonly PlayableInEditor _playableIn;
    private readonly MissionAboutEditor _about;
    private readonly MissionTextView _text;
    private readonly DebriefView _debrief;
    /// <summary>
    /// Set by Open and cleared by ImGui through the ref passed to Begin when the window's close
    /// button is clicked.
    /// </summary>
    private bool _open;
    /// <summary>
    /// One instance for the window's lifetime. Its Draw returns a new MissionAbout only on a frame
    /// where a field was edited, and null otherwise.
    /// </summary>
    private readonly MissionAboutFields _aboutFields = new();

    /// <summary>
    /// Unscaled sizes, passed through ScaledImGui.Scaled before use.
    /// </summary>
    private const float StartWidth = 460, StartHeight = 640;

    public MissionSettingsWindow(Func<string> name, TheaterChanger theaters,
        IReadOnlyList<string> labels, SquadTargetHandlingField squadTargetHandling,
        PlayableInEditor playableIn, MissionAboutEditor about,
        MissionTextView text, DebriefView debrief)
    {
        _name = name;
        _theaters = theaters;
        _labels = labels;
        _squadTargetHandling = squadTargetHandling;
        _playableIn = playableIn;
        _about = about;
        _text = text;
        _debrief = debrief;
    }

    /// <summary>
    /// Only raises the flag; the window first appears on the next call to Draw.
    /// </summary>
    public void Open() => _open = true;

    public void Draw()
    {
        // While closed, nothing is submitted, so no Begin is left without its End.
        if (!_open) return;
        // FirstUseEver applies the size only when ImGui has none stored for this window, so a size
        // the user drags to is kept.
        ImGui.SetNextWindowSize(
            new Vector2(ScaledImGui.Scaled(StartWidth), ScaledImGui.Scaled(StartHeight)), ImGuiCond.FirstUseEver);
        // The 0.5, 0.5 pivot puts the window's middle on the viewport's centre. Appearing
        // re-centres it each time it is reopened, not on every frame.
        ImGui.SetNextWindowPos(
            ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        // ImGui needs End after every Begin, whether or not Begin returned true, which is why End
        // sits outside the if.
        if (ImGui.Begin("Mission Settings", ref _open, ImGuiWindowFlags.NoCollapse))
            DrawContents();
        ImGui.End();
    }

    private void DrawContents()
    {
        ImGui.TextWrapped($"Mission {_name()}");
        ImGui.Separator();

        // Read once, so the combo preview, the selected mark and the change test below all compare
        // against the same value within a frame.
        int theater = _theaters.Theater;
        string? whyTheater = _theaters.WhyTheaterFixed;
        // Lowers the label to the frame's text baseline so it lines up with the combo drawn on the
        // same line.
        ImGui.AlignTextToFramePadding();
        ImGui.Text("Theater:");
        ImGui.SameLine();

        // Any non-null reason disables the combo; the reason itself is passed to EditorText.Reason
        // just after EndDisabled.
        ImGui.BeginDisabled(whyTheater != null);
        // A width of -1 stretches the combo to the window's right edge.
        ImGui.SetNextItemWidth(-1);
        // The preview goes through Label, so a theater number outside the list still shows as a
        // figure, for example "7" with five labels.
        if (EditorText.BeginCombo("##theater", Label(theater)))
        {
            // A request is sent only when the clicked entry differs from the current theater. With
            // theater 2, clicking the third label makes Selectable true but i equals theater, so
            // nothing is requested.
            for (int i = 0; i < _labels.Count; i++)
                if (ImGui.Selectable(_labels[i], i == theater) && i != theater)
                    _theaters.RequestTheater(i);
            ImGui.EndCombo();
        }
        ImGui.EndDisabled();
        EditorText.Reason(whyTheater);

        bool night = _theaters.Night;
        string? whyTime = _theaters.WhyTimeFixed;
        ImGui.BeginDisabled(whyTime != null);
        // Each radio button sends a request only when it would change the flag, so clicking the
        // already chosen one is a no-op.
        if (ImGui.RadioButton("Day", !night) && night) _theaters.RequestNight(false);
        ImGui.SameLine();
        if (ImGui.RadioButton("Night", night) && !night) _theaters.RequestNight(true);
        ImGui.EndDisabled();
        // The time reason is skipped when it equals the theater reason. When one cause fixes both
        // controls, the same text would otherwise appear twice in a row.
        if (whyTime != null && whyTime != whyTheater) EditorText.Reason(whyTime);

        // The failure from the last theater or time request is shown as a note under both
        // controls.
        string? failure = _theaters.Failure;
        if (failure != null) EditorText.Note(failure);

        // The squad target handling field, the playable-in combo, the About block and the text
        // panel draw themselves in this order beneath the theater controls.
        _squadTargetHandling.Draw();

        DrawPlayableIn();

        DrawAbout();
        _text.Draw();

        // What only a campaign mission has.
        ImGui.SeparatorText("Campaign Only");
        // Drawn after the Campaign Only separator, so the briefing and intelligence report lists
        // sit under that heading.
        _text.DrawCampaignOnly();

        // The debrief view comes last, still under the Campaign Only separator.
        _debrief.Draw();
    }

    // Whether the mission is for retail and BRIRATOR, or for BRIRATOR only.
    private const string RetailLabel = "Retail and BRIRATOR";
    /// <summary>
    /// These two labels are both the combo's entries and its preview; BriratorOnly picks which one
    /// is previewed.
    /// </summary>
    private const string BriratorOnlyLabel = "BRIRATOR only";

    private void DrawPlayableIn()
    {
        // True means the mission is for BRIRATOR only.
        bool limitedOnly = _playableIn.BriratorOnly;
        // A non-null reason disables the combo below, as with the theater.
        string? why = _playableIn.WhyFixed;

        ImGui.AlignTextToFramePadding();
        ImGui.Text("Playable in:");
        // Attached to the "Playable in:" text just drawn, so hovering that label shows it.
        EditorText.Tooltip(
            "BRIRATOR only frees the mission of the limits retail alone has: the HERC, flyer " +
            "and building and vehicle slots, the positions, the map markers and the objects the " +
            "counts in the viewport's corner show. Retail still loads the mission, and can crash " +
            "once it passes one.");
        ImGui.SameLine();

        ImGui.BeginDisabled(why != null);
        ImGui.SetNextItemWidth(-1);
        // The preview follows the current flag, not the last click, so it changes only once the
        // request has been applied.
        if (EditorText.BeginCombo("##playableIn", limitedOnly ? BriratorOnlyLabel : RetailLabel))
        {
            // Click-once selection, like the theater list just above.
            if (ImGui.Selectable(RetailLabel, !limitedOnly) && limitedOnly) _playableIn.Request(false);
            // Sends a request only when the choice differs from the current flag, so reselecting
            // the current entry does nothing.
            if (ImGui.Selectable(BriratorOnlyLabel, limitedOnly) && !limitedOnly) _playableIn.Request(true);
            ImGui.EndCombo();
        }
        ImGui.EndDisabled();
        EditorText.Reason(why);

        // A failed change is shown with the "Not changed: " prefix, apart from the reason the
        // combo is fixed.
        EditorText.Reason(_playableIn.Failure, "Not changed: ");
    }

    // The mission's About block: what the game's Custom Missions window shows for it.
    private void DrawAbout()
    {
        // Separates the About block from the playable-in combo above.
        ImGui.Separator();
        ImGui.Text("About");
        EditorText.Note(
            "What the game's Custom Missions window shows for this mission. Saved with the " +
            "mission, and exported in its mission bundle.");
        // The current About is passed in on every frame. Only a non-null result, meaning a field
        // was edited, goes to the editor's Request; this window never applies it.
        MissionAbout? edited = _aboutFields.Draw(_about.About);
        if (edited != null) _about.Request(edited);
    }

    // A theater's label, or its number where the list has no label for it.
    private string Label(int theater) =>
        theater >= 0 && theater < _labels.Count ? _labels[theater] : $"{theater}";
}

/// <summary>The window the mission's terrain opens in.</summary>
internal sealed class MissionTerrainWindow
{
    /// <summary>
    /// Starting size in unscaled pixels, applied only on first use as in the settings window.
    /// </summary>
    private const float StartWidth = 460, StartHeight = 560;
    /// <summary>
    /// Read on every frame, so the window names the mission's current zone.
    /// </summary>
    private readonly Func<string> _zone;
    private readonly TerrainView _view;
    /// <summary>
    /// Set by Open and cleared through the close button's ref in Begin.
    /// </summary>
    private bool _open;

    /// <summary>
    /// Holds the two references only; nothing is drawn until Open and then Draw are called.
    /// </summary>
    public MissionTerrainWindow(Func<string> zone, TerrainView view) { _zone = zone; _view = view; }

    public void Open() => _open = true;

    /// <param name="owner">the game window, over which the picker's overlay sits.</param>
    public void Draw(nint owner)
    {
        // While closed, no Begin or End is submitted.
        if (!_open) return;
        ImGui.SetNextWindowSize(
            new Vector2(ScaledImGui.Scaled(StartWidth), ScaledImGui.Scaled(StartHeight)), ImGuiCond.FirstUseEver);
        // Centred on the main viewport each time the window appears, with its middle as the pivot.
        ImGui.SetNextWindowPos(
            ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        // ImGui keys the window on the text after "###", so its stored size and position stay tied
        // to "mission-terrain" whatever title precedes it.
        if (ImGui.Begin("Terrain###mission-terrain", ref _open, ImGuiWindowFlags.NoCollapse))
        {
            // The zone text is re-read and wrapped on every frame, above a separator.
            EditorText.Wrapped(_zone());
            ImGui.Separator();
            // The owner handle is only passed through to the terrain view.
            _view.Draw(owner);
        }
        // Called whether or not Begin returned true, as ImGui requires.
        ImGui.End();
    }
}

/// <summary>
/// The words the editor shows for a mission's triggers, arrivals, orders, objectives
/// and routes.
/// </summary>
internal static class MissionText
{
    // The convoy branch's own note, said once rather than after every field.
    public const string ConvoyOrderNote =
        "Ground vehicles always drive a route; the selected order only affects when the order " +
        "counts as done.";

    /// <summary>Who a trigger's check watches, as it reads in a sentence.</summary>
    public static string TriggerSubject(short type) => type switch
    {
        0 => "the player's HERC",
        1 => "any HERC of the player's squad",
        2 => "any member of a human group that has arrived",
        3 => "any member of a Cybrid group that has arrived",
        4 => "any member of a HERC group that has arrived",
        5 => "any member of a flyer group that has arrived",
        6 => "any member of a structure group that has arrived",
        7 => "a particular HERC",
        8 => "a particular flyer",
        9 => "a particular structure or ground vehicle",
        10 => "any member of a particular group",
        _ => $"an unknown kind ({type})"
    };

    /// <summary>
    /// Capitalises the sentence form of TriggerSubject for the start of a line; type 7 gives "A
    /// particular HERC". Every arm of TriggerSubject returns non-empty text, so subject[0] always
    /// exists.
    /// </summary>
    public static string TriggerWho(short type)
    {
        string subject = TriggerSubject(type);
        // subject[1..] is the rest of the string after the first character.
        return char.ToUpperInvariant(subject[0]) + subject[1..];
    }

    /// <summary>How the group sent in appears.</summary>
    public static string Arrival(short verb) => verb switch
    {
        2 => "by drop pod, within 90° of the player's heading",
        3 => "by drop pod, within 22.5° of the player's heading",
        4 => "on foot, from behind the player",
        5 => "on foot, ahead of the player",
        _ => "in place"
    };

    /// <summary>
    /// Coarse grouping of the same codes: 2 and 3 are drop pods, 4 and 5 are on foot, and any other
    /// value, 1 included, reads as in place.
    /// </summary>
    public static string ArrivalKind(short verb) => verb switch
    {
        2 or 3 => "by drop pod",
        4 or 5 => "on foot",
        _ => "in place"
    };

    /// <summary>
    /// The capitalised wording for the arrival list. Codes outside 2 to 5 share the "In place"
    /// entry.
    /// </summary>
    public static string ArrivalChoice(short verb) => verb switch
    {
        2 => "By drop pod, in front of the player",
        3 => "By drop pod, straight ahead of the player",
        4 => "On foot, from behind the player",
        5 => "On foot, from ahead of the player",
        _ => "In place"
    };

    /// <summary>
    /// Only codes 2 to 5 get a distance. Code 4 reads "It arrives on foot, from behind the player,
    /// 540 m from the player, wherever they are when the trigger activates."
    /// </summary>
    public static string ArrivalNote(short verb) => verb is 2 or 3 or 4 or 5
        ? $"It arrives {Arrival(verb)}, {ArrivalDistance(verb)} from the player, wherever they are " +
          "when the trigger activates."
        : "It goes live where it stands when the trigger activates.";

    /// <summary>Why a group sent in is not drawn in the scene: where it appears depends on
    /// where the player is when it arrives.</summary>
    public static string OffScene(short verb, bool member) => member
        ? $"Not shown in the scene: its group arrives {ArrivalDistance(verb)} from the player, " +
          $"wherever they are, when the trigger it waits on fires ({Arrival(verb)})."
        : $"Not shown in the scene: it arrives {ArrivalDistance(verb)} from the player, " +
          $"wherever they are, when that trigger activates ({Arrival(verb)}).";

    /// <summary>How far from the player a group sent in appears.</summary>
    public static string ArrivalDistance(short verb) => verb switch
    {
        4 => Metres(90000),
        5 => Metres(150000),
        _ => Metres(150000)
    };

    /// <summary>
    /// Divides by 166.66667 world units per metre and rounds to a whole number with F0. For
    /// example, 25000 gives "150 m" and 980000 gives "5880 m".
    /// </summary>
    public static string Metres(int worldUnits) =>
        $"{worldUnits / 166.66667f:F0} m";

    /// <summary>An order's display name.</summary>
    public static string OrderVerb(short verb) => verb switch
    {
        0 => "Search and destroy",
        1 => "Ram",
        2 => "Guard",
        3 => "Patrol",
        4 => "Sleep",
        5 => "Travel",
        6 => "Follow",
        _ => $"An unknown order ({verb})"
    };

    /// <summary>
    /// The note for groups other than convoys; a convoy's note comes from ConvoyOrderVerbNote,
    /// where every order drives a route.
    /// </summary>
    public static string OrderVerbNote(short verb) => verb switch
    {
        0 => "Walks the group's route and fights only its target. Done when the target is " +
             "destroyed (a group: every member destroyed or immobilized).",
        1 => "Charges at enemies to crash into them, never firing. Never done by itself: only " +
             "the trigger in \"Ends when\" moves the group on.",
        2 => "Holds a ring around its target. Done when the target is destroyed, or when no " +
             "enemy group's order points at the target.",
        3 => "Walks the group's route, its leader fighting what it finds. Done at the route's " +
             "end; a loop never ends.",
        4 => "Stands still and does not fight back. Never done by itself: only the trigger in " +
             "\"Ends when\" moves the group on.",
        5 => "Every member walks the group's route, firing at what it passes. Done at the " +
             "route's end; a loop never ends.",
        6 => "Keeps close to its target, firing at what it passes. Done only if the group's " +
             "route has already run out.",
        _ => "An order the AI has no case for."
    };

    /// <summary>
    /// What a group of ground vehicles does: every order drives a route, and the order
    /// only decides when it counts as done.
    /// </summary>
    public static string ConvoyOrderVerbNote(short verb) => verb switch
    {
        0 => "Done when the target is destroyed (a group: every member destroyed or immobilized).",
        2 => "Done when the target is destroyed, or when no enemy group's order is against it " +
             "any more.",
        3 or 5 or 6 => "Done when the convoy reaches its route's last waypoint, at once on a " +
             "route of one waypoint; a loop never ends.",
        1 or 4 => "Never done by itself; only the trigger in \"Ends when\" moves the group on.",
        _ => "Never done, as no completion test has a case for it."
    };

    /// <summary>
    /// What an order's target does for this verb: for a convoy only Search and destroy
    /// and Guard read it, for a flyer group only Search and destroy.
    /// </summary>
    public static string OrderTargetNote(short verb, bool flyer, bool convoy, bool squad)
    {
        // Convoy is tested before flyer, so a group passed as both gets the convoy wording. For
        // example, a convoy with verb 2 gets "Only decides when the order counts as done."
        string works = convoy
            ? (verb is 0 or 2
                ? "Only decides when the order counts as done."
                : "Has no effect on a convoy.")
            : flyer
                ? (verb == 0
                    ? "What it hunts: the flight attacks only the target."
                    : "Has no effect on a flyer group.")
            : verb switch
            {
                0 => "What it hunts: it fights only the target and walks past everything else, " +
                     "unless shot at. In a fight it goes for the target first. A Cybrid keeps at " +
                     "it until it is destroyed, a human until it is destroyed or immobilized.",
                1 => "Has no effect on whom it rams: the group charges whatever enemy it picks, " +
                     "with no preference for the target.",
                2 => $"Sets where it stands and how far it reaches. With no target, it guards its " +
                     $"route's first waypoint and attacks any hostile HERC it knows of within " +
                     $"{Metres(980000)}, holding until \"Ends when\" fires. With a target, it guards " +
                     $"the target's position (a group's first member) and attacks within " +
                     $"{Metres(90000)}; the order also ends once the target is destroyed, or once no " +
                     $"enemy group's order names the target.",
                3 or 5 => "Doesn't change where it goes or whom it fights. A member already " +
                          "fighting the target keeps at it longer. A Cybrid keeps at it until it " +
                          "is destroyed, a human until it is destroyed or immobilized.",
                4 => "Has no effect: a sleeping group stands still and doesn't fight back.",
                6 => "What it follows (a group's first member). It walks to it and stops " +
                     $"{Metres(25000)} short, keeping up as the target moves. Reaching the " +
                     "target doesn't end the order.",
                _ => "An order the AI has no case for."
            };

        // Appended after every case's text, whatever the verb or group kind.
        const string guarding = "An enemy group guarding this same target keeps guarding " +
                                "while this order names it.";

        // Each paragraph is separated by two newlines, giving a blank line. Squad adds a third
        // paragraph about the mission target after the guarding sentence.
        return squad
            ? $"{works}{Environment.NewLine}{Environment.NewLine}{guarding} This is the mission " +
              "target: in most missions the computer announces it when the player first selects " +
              "it. In a data-link mission it's what the player links with, and squadmates " +
              "usually won't shoot it."
            : $"{works}{Environment.NewLine}{Environment.NewLine}{guarding}";
    }

    /// <summary>What a mission objective tests, in the player's words.</summary>
    public static string ObjectiveChoice(short code, bool group) => code switch
    {
        0 => group ? "Finish their order on a route" : "Its group finishes its order on a route",
        1 => group ? "Are written off" : "Is destroyed or immobilized",
        2 => group ? "Are clear of threats" : "Is clear of threats",
        3 or 4 => "The player completes a data link",
        6 => group ? "Have a member engaged" : "Is engaged",
        7 => group ? "Are all disarmed" : "Is disarmed",
        8 => group ? "Have no member engaged" : "Is not engaged",
        // The opposite of the data-link test.
        9 or 10 => "The player has not completed a data link",
        _ => $"An unknown test ({code})"
    };

    /// <summary>The sentence that explains an objective's test.</summary>
    public static string ObjectiveNote(short code, bool group, string clear, string clearTarget) => code switch
    {
        0 => "True once the group finishes by itself its first order on the route below; a " +
             "trigger moving it on does not count.",
        1 => group
            ? "Written off: a Cybrid group once every member is destroyed or immobilized; a " +
              "human group once about two thirds of its members are, or they are three " +
              "quarters damaged on average."
            : "True once it is destroyed or immobilized.",
        2 => (group ? "True while it is not written off and no living member has " : "True while it has ") +
             $"an enemy aware of it within {clear} ({clearTarget} if it is that enemy's target), " +
             "or an enemy sent after it still on its way.",
        // Tests the player alone, not any named unit.
        3 or 4 => "Tests the player alone: true once the player has completed a data link, " +
             "holding position facing the target of their order. Make sure \"Squad target " +
             "handling\" is set to one of the \"data link\" options, or the mission can't be " +
             "completed.",
        6 => (group ? "True once any member has been engaged: " : "True once it has been engaged: ") +
                   $"an enemy within {Metres(50000)} " +
                   "has spotted it, or it has hit the target it is aiming at.",
        7 => group
            ? "True once every member has no working weapon left; a group with no members counts as disarmed."
            : "True once it has no working weapon left.",
        8 => group
            ? "True while no member has been engaged, the opposite of Have a member engaged."
            : "True while it has not been engaged, the opposite of Is engaged.",
        9 or 10 =>
            "Tests the player alone: true while the player has not completed a data link.",
        _ => "The mission has no test for this code: it answers as the objective before it does."
    };

    /// <summary>An entry's 1-based number.</summary>
    public static int Number(int position) => position + 1;

    /// <summary>The 1-based number an identifier has in a group's layout, or null where it
    /// has none.</summary>
    public static int? NumberIn(MissionLayout layout, int row, short guid)
    {
        // -1 returns null before any scan of the layout.
        if (guid == -1) return null;
        IReadOnlyList<LayoutEntry> units = layout.Entries(row);
        // A linear scan that returns the first matching entry's 1-based position. A guid found at
        // index 2 gives 3, and a guid that is absent gives null.
        for (int i = 0; i < units.Count; i++)
            if (units[i].Guid == guid) return Number(i);
        return null;
    }

    /// <summary>"Waypoint 1", or "Start" for the group's own position.</summary>
    public static string Waypoint(int index) => index == 0 ? "Start" : $"Waypoint {index}";

    /// <summary>"waypoint 1" mid-sentence, and "the start" for the group's own position.</summary>
    public static string WaypointInSentence(int index) =>
        index == 0 ? "the start" : $"waypoint {index}";

    /// <summary>A waypoint's figure: "Start" on the group's own position (index 0), its
    /// number elsewhere.</summary>
    public static string WaypointMark(int index) =>
        index == 0 ? "Start" : index.ToString();

    /// <summary>A route leg's length and the waypoint it leaves, or null where it has none
    /// (the first point).</summary>
    public static string? LegFromPrevious(IReadOnlyList<Vec3i> points, int index)
    {
        // The first point has no previous leg, and any index outside the list also gives null
        // rather than throwing.
        if (index <= 0 || index >= points.Count) return null;
        var a = points[index - 1];
        var b = points[index];
        // Only X and Y are used, so the length is the horizontal distance and height differences
        // are ignored.
        double dx = b.X - a.X, dy = b.Y - a.Y;
        // From (0,0) to (3000,4000) the length is 5000 units, which Metres shows as "30 m"; at
        // index 1 the result is "30 m from the start".
        int length = (int)Math.Round(Math.Sqrt(dx * dx + dy * dy));
        return $"{Metres(length)} from {WaypointInSentence(index - 1)}";
    }

    /// <summary>A number as an English ordinal: "1st", "2nd", "11th".</summary>
    public static string Ordinal(int position)
    {
        // The teens are tested first, so 11, 12, 13 and 112 take "th" while 21, 22 and 23 take
        // "st", "nd" and "rd".
        int mod100 = position % 100, mod10 = position % 10;
        return mod100 is 11 or 12 or 13 ? $"{position}th" : mod10 switch
        {
            1 => $"{position}st",
            2 => $"{position}nd",
            3 => $"{position}rd",
            _ => $"{position}th"
        };
    }

    /// <summary>A heading's binary angle in degrees.</summary>
    public static string Heading(int binaryAngle) =>
        $"{BinaryAngle.ToRadians(binaryAngle) * (180f / MathF.PI):F1} deg";

    /// <summary>Seconds as hours, minutes and seconds.</summary>
    public static string Duration(int seconds)
    {
        // Below a minute, only seconds are shown. Otherwise any zero part is dropped, so 3725
        // gives "1 h 2 min 5 s", 3600 gives "1 h" and 120 gives "2 min".
        if (seconds < 60) return $"{seconds} s";
        var parts = new List<string>();
        // Hours are not capped, so 90000 seconds reads "25 h".
        if (seconds >= 3600) parts.Add($"{seconds / 3600} h");
        if (seconds / 60 % 60 != 0) parts.Add($"{seconds / 60 % 60} min");
        if (seconds % 60 != 0) parts.Add($"{seconds % 60} s");
        return string.Join(" ", parts);
    }

    /// <summary>A distance in the game's units, with its figure in metres.</summary>
    public static string Distance(int worldUnits) =>
        $"{worldUnits} ({worldUnits / 166.66667f:F0} m)";

    // The arrival choices, in the order the list shows them.
    public static IReadOnlyList<short> Arrivals { get; } = [2, 3, 4, 5, 1];
}
