namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// A mission writer's own start: the smallest mission the game loads. It has one player
/// HERC in the player's squad, a route from the start point to the nav point, one order on
/// that route and one required objective. The failure text is written alongside.
/// </summary>
public static class NewMission
{
    // The first of Train1's points the map offset is taken from.
    private const int FirstCorner = 2;

    // The two points a mission opens with, which its route walks.
    public const short StartPoint = 0;
    public const short NavPoint = 1;

    private const short SquadTargetHandling = 2;

    // The failure text lines and the objective line of a new mission.
    private const string FailureLine1 = "Your mission is not complete.";
    private const string FailureLine2 = "You have not reached the nav point.";
    private const string FailureLine3 = " ";
    private const string ObjectiveLine = "Reach the nav point. \n";

    // The text string a new mission's failure text and its objective line are drawn from.
    private const short FailureText = 1;
    /// <summary>
    /// These must match the ids Build gives its strings. The failure text starts at id 1 and covers
    /// ids 1 to 3, and the objective line is id 4.
    /// </summary>
    private const short ObjectiveText = 4;

    // Train1's points as map coordinates.
    private static readonly (int X, int Y)[] Train1Points =
        [(1177720, 996723), (1177853, 1214057), (1684120, 1451524),
         (950296, 802876), (979780, 1441696), (1720156, 793048)];

    /// <summary>
    /// Returns the mission and its string file together because the objective and the text refer to
    /// string ids that only the second one holds.
    /// </summary>
    public static (MissionFile Mission, MissionStringFile Text) Build(
        short theater, short zone, bool night, int zoneWidth, int zoneHeight)
    {
        // Every reference in this mission is GUID 0 of its row: heading 0, route 0, order 0, HERC
        // 0 and group 0. Changing one GUID means changing everything that refers to it.
        var mission = new MissionFile
        {
            Revision = 5,
            Conditions = [],
            SettingsPatches = [Settings(theater, zone, night)],
            MovieChoices = [],
            Texts = [Text()],
            DebriefBytes = [],
            Points = Points(zoneWidth, zoneHeight),
            Headings =
            [
                new Heading10
                {
                    GUID = 0,
                    ConditionRef = MissionLayout.Unset,
                    RandomTableKey = MissionLayout.Unset,
                    Unk06 = MissionLayout.Unset,
                    Degrees = 0,
                },
            ],
            WaypointGroups =
            [
                new WaypointGroup
                {
                    GUID = 0,
                    ConditionRef = MissionLayout.Unset,
                    RandomTableKey = MissionLayout.Unset,
                    Unk06 = MissionLayout.Unset,
                    // Start first, the nav point second: a route is read as its vertices
                    // are recorded.
                    Waypoints = [StartPoint, NavPoint],
                },
            ],
            TriggerAreas = [],
            Actions = [],
            ActionTimers = [],
            Mechs = [PlayerMachine(0)],
            Flyers = [],
            Bases = [],
            Orders =
            [
                new MissionOrder22
                {
                    GUID = 0,
                    ConditionRef = MissionLayout.Unset,
                    RandomTableKey = MissionLayout.Unset,
                    CompoundConditionPartner = MissionLayout.Unset,
                    Verb = 3,
                    FormationId = 0,
                    PointRef = MissionLayout.Unset,
                    RouteRef = 0,
                    SubjectKind = MissionLayout.Unset,
                    SubjectRef = MissionLayout.Unset,
                    ActionRef = MissionLayout.Unset,
                },
            ],
            Groups =
            [
                PlayerSquad(guid: 0, mech: 0, heading: 0, route: 0, order: 0),
            ],
            // Required, condition code 0, subject the player's HERC, on route 0.
            Objectives =
            [
                new MissionObjective58
                {
                    // SubjectKind 1 and ConditionCode 0 are ObjectiveEditing's HercSubject and
                    // OrderComplete. The ten pairs are the count ObjectiveEditing.Pairs expects.
                    ConditionRef = MissionLayout.Unset,
                    Required = 1,
                    ConditionCode = 0,
                    SubjectKind = 1,
                    SubjectRef = 0,
                    PointRef = MissionLayout.Unset,
                    RouteRef = 0,
                    TextRef = FailureText,
                    PairCount = 0,
                    Pairs = Enumerable.Range(0, 10)
                        .Select(_ => new CounterPair()).ToArray(),
                },
            ],
        };

        // Each line's id becomes its Guid, and the TextRef and ObjectiveLines values above rely on
        // these exact ids.
        return (mission, new MissionStringFile
        {
            Strings =
            [
                Line(id: 1, FailureLine1),
                Line(id: 2, FailureLine2),
                Line(id: 3, FailureLine3),
                Line(id: 4, ObjectiveLine),
            ],
        });
    }

    // The mission's settings: theater, zone, night, and the rest unset.
    private static MissionSettingsPatch Settings(short theater, short zone, bool night) =>
        new()
        {
            Data = [
                MissionLayout.Unset,
                theater,
                zone,
                0,
                2, 0, 0, 0,
                0, 0,
                (short)(night ? 1 : 0),
                .. Enumerable.Repeat(MissionLayout.Unset, 30),
            ],
        };

    /// <summary>
    /// Only the first of the ten objective lines is set, and the 30 briefing lines and 30
    /// intelligence lines stay unset.
    /// </summary>
    private static MissionText144 Text() => new()
    {
        ConditionRef = MissionLayout.Unset,
        // The objective line's string.
        ObjectiveLines = [ObjectiveText, .. Unset(9)],
        BriefingLines = Unset(30),
        IntelligenceLines = Unset(30),
        MovieRef = MissionLayout.Unset,
    };

    // Train1's points moved so that the box around its points from FirstCorner on is
    // centred on the zone this mission is played on.
    private static MapPoint22[] Points(int zoneWidth, int zoneHeight)
    {
        // Example: points 2 to 5 span X 950296..1720156, with a middle of 1335226. For a zone
        // 2000000 wide, dx is 1000000 - 1335226 = -335226. The Y middle is (793048 + 1451524) / 2
        // = 1122286. Integer division drops the half on odd sums.
        var position = Train1Points.Skip(FirstCorner).ToArray();
        int dx = zoneWidth / 2
            - (position.Min(p => p.X) + position.Max(p => p.X)) / 2;
        int dy = zoneHeight / 2
            - (position.Min(p => p.Y) + position.Max(p => p.Y)) / 2;
        // All six points move by the same offset, including the start and nav points that the box
        // leaves out, so they keep their place relative to the others. GUID is the index, which
        // makes the start point 0 and the nav point 1.
        return Train1Points.Select((p, i) => new MapPoint22
        {
            GUID = (short)i,
            ConditionRef = MissionLayout.Unset,
            RandomTableKey = MissionLayout.Unset,
            Unk06 = MissionLayout.Unset,
            SumFlag = 0,
            X = p.X + dx,
            Y = p.Y + dy,
            Z = 0,
        }).ToArray();
    }

    // The player's HERC.
    private static MechRosterEntry144 PlayerMachine(short guid)
    {
        // The GUID is set after Machine builds the record. It must stay 0 to match the squad's
        // member ref and the objective's subject.
        MechRosterEntry144 machine = SquadRoster.Machine(0,
            [8, 8, 8, .. Unset(7)],
            Enumerable.Repeat((short)5, 10).ToArray());
        machine.GUID = guid;
        return machine;
    }

    /// <summary>
    /// Unlike a group from NewGroups, the squad has a position (point 0, the start point) and a
    /// heading.
    /// </summary>
    private static MissionGroup164 PlayerSquad(short guid, short mech, short heading,
        short route, short order) => new()
    {
        GUID = guid,
        ConditionRef = MissionLayout.Unset,
        CompoundConditionPartner = MissionLayout.Unset,
        PaintsGround = 1,
        NearConstant = 0,
        DeadZone = new short[18],
        MemberKind = 0,
        FormationId = 0,
        PositionRef = 0,
        HeadingRef = heading,
        RouteRef = route,
        MemberRefs = [mech, .. Unset(19)],
        OrderRefs = [order, .. Unset(9)],
        Side = 0,
        DeploymentActionRef = MissionLayout.Unset,
        PairCount = 0,
        OutOfActionReport = Unset(20),
        MapShown = MissionLayout.Unset,
    };

    /// <summary>
    /// Len counts the NUL that is appended to Val. "Reach the nav point. \n" is 22 characters, so
    /// its Len is 23, and the single space line gets 2.
    /// </summary>
    private static MissionStringFile.StringEntry Line(int id, string text) => new()
    {
        Guid = (short)id,
        ConditionRef = MissionLayout.Unset,
        ParentRef = MissionLayout.Unset,
        Len = (short)(text.Length + 1),
        Val = text + "\0",
    };

    private static short[] Unset(int count) =>
        Enumerable.Repeat(MissionLayout.Unset, count).ToArray();
}
