/*
 * Opens a mission script for editing and builds the live tools that work on it. Open writes the
 * script and its text to disk, loads the world, places the layout, creates and indexes the scene
 * objects, and settles them on the terrain before the private constructor runs. The constructor
 * then wires the tools together. They share one SelectionState, one EditHistory, one SceneSync,
 * one MissionIndex and one DrapedLines. Each tool is built after the tools it takes as arguments,
 * so reordering the constructor can pass a null dependency.
 */
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io;
using Brirator.Engine.Content;
using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.Shell;
using Brirator.Engine.Terrain;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>One mission open in the editor: its parsed script, dependent structures and the
/// renderable scene.</summary>
internal sealed class EditorMission
{
    /// <summary>
    /// Created by the field initializer before the constructor body runs, so the outliner, sync,
    /// gizmo, placers and editors below all receive this same instance.
    /// </summary>
    public SelectionState Selection { get; } = new();

    /// <summary>
    /// Private: callers go through Open, which has already indexed the scene objects and settled
    /// them on the ground before the tools see them.
    /// </summary>
    private EditorMission(GameContent content, string name, MissionDocument source, MissionScene scene,
        PlacementTables tables, MissionIndex sceneIndex, TerrainMaterialTable materials, MissionSquad squad,
        System.Func<GameContent> shellContent, CybridWeapons cybrid, ZoneCatalog zones,
        LoadoutPresets presets, int detailLevel, TerrainPictures? pictures)
    {
        Name = name;
        Source = source;
        Scene = scene;
        Index = sceneIndex;
        PlayerSquad = squad;
        // Pairs the scene index with roster type names loaded from content. The outliner,
        // condition editor, random tables and properties panel all share this single instance.
        Names = new MissionNames(sceneIndex, RosterTypeNames.Load(content));
        // One set of draped lines is shared by the overlay, group overlay, route placing, area
        // placing and the sculptor.
        var lines = new DrapedLines(scene.World);
        Overlay = new MissionOverlay(sceneIndex, lines);
        Picker = new ScenePicker(scene, sceneIndex, Overlay);
        GroupOverlay = new GroupOverlay(sceneIndex, lines, Picker);
        Outliner = new MissionOutliner(source, sceneIndex, Names, Selection);
        // Sync receives the overlay, picker, outliner and selection it refreshes. Nearly every
        // tool below takes Sync, so it must exist before them.
        Sync = new SceneSync(source, scene, tables, sceneIndex, Overlay, Picker, Outliner, Selection);
        // Leveller places objects through Sync.Place. History is then built around
        // Leveller.Relevel, so Leveller must come first and History before every editor that
        // records edits.
        Leveller = new TerrainLeveller(scene, sceneIndex, materials, Overlay, Sync.Place);
        History = new EditHistory(Leveller.Relevel);
        Mover = new PointMover(source, scene, sceneIndex, Sync, Leveller, History);
        Gizmo = new MoveGizmo(Selection, Mover);
        Placer = new StructurePlacer(source, scene, sceneIndex, History, Sync, Selection, tables.Bases);
        Sides = new SideChanger(source, sceneIndex, History, Sync);
        Deleter = new ObjectDeleter(source, sceneIndex, History, Sync);
        GroupDeleter = new GroupDeleter(source, sceneIndex, History, Sync, Deleter);
        Members = new MemberMover(source, sceneIndex, History, Sync);
        Fitter = new MachineFitter(source, History, Sync, shellContent, cybrid);
        Presets = new LoadoutPresetView(Fitter, presets);
        Squad = new SquadEditor(source, History, Sync, Fitter, Deleter);
        Theater = new TheaterChanger(source, scene, sceneIndex, History, Sync);
        Terrain = new TerrainChanger(content, source, scene, sceneIndex, History, Leveller, Sync, Overlay,
            materials, detailLevel, zones.FreeZone);
        // Routes must exist before RoutePlacing, which drives it. Areas likewise comes before
        // AreaPlacing.
        Routes = new RouteEditor(source, sceneIndex, History, Sync, Selection, Deleter);
        Placing = new RoutePlacing(Routes, sceneIndex, lines);
        Areas = new AreaEditor(source, sceneIndex, Mover, History, Sync, Selection, Deleter);
        AreaPlacing = new AreaPlacing(Areas, lines);
        // The two placing tools block each other through lambdas that read Active at call time.
        // This is why Placing can refer to AreaPlacing, which is only assigned on the next line.
        Placing.Blocked = () => AreaPlacing.Active;
        AreaPlacing.Blocked = () => Placing.Active;
        // The sculptor's Blocked reads PlacingAny on each check, so a route or area placement in
        // progress keeps sculpt strokes from starting.
        Sculptor = new TerrainSculptor(source, scene.World, sceneIndex, History, Leveller, Sync, Terrain, lines)
        {
            Blocked = () => PlacingAny,
        };
        Hercs = new HercPlacer(source, scene, sceneIndex, History, Sync, Selection, Fitter,
            UnitTypeNames.LoadMechs(content));
        Flyers = new FlyerPlacer(source, scene, sceneIndex, History, Sync, Selection,
            UnitTypeNames.LoadFlyers(content));
        Vehicles = new VehiclePlacer(source, sceneIndex, History, Sync, Selection, Placer);
        Orders = new OrderEditor(source, History, Sync);
        Objectives = new ObjectiveEditor(source, History, Sync, Selection);
        Texts = new MissionTextEditor(source, History, Sync);
        // The lambda reads the squad's PlayerMachine on every call rather than once. A later
        // switch to a custom machine is therefore seen by the debrief editor, and likewise by the
        // presence editor.
        Debrief = new DebriefEditor(source, History, Sync,
            () => squad.PlayerMachine == PlayerMachineSource.Custom);
        Actions = new ActionEditor(source, History, Sync, Selection);
        Timers = new TimerEditor(source, History, Sync, Selection);
        Conditions = new ConditionEditor(source, sceneIndex, Names, History, Sync, Selection, Deleter);
        Presence = new PresenceEditor(source, sceneIndex, History, Sync, Deleter,
            () => squad.PlayerMachine == PlayerMachineSource.Custom);
        TableEditor = new RandomTableEditor(source, sceneIndex, History, Sync, Selection);
        Types = new RosterTypeEditor(source, History, Sync);
        StartingConditions = new StartingConditionEditor(source, History, Sync);
        RadarSettings = new RadarSettingEditor(source, History, Sync);
        Headings = new HeadingEditor(source, History, Sync);
        Pads = new BasePadEditor(source, sceneIndex, tables.Bases, History, Sync);
        Formations = new FormationEditor(source, sceneIndex, tables, History, Sync);
        UnusedPoints = new UnusedPointRemover(source, History, Sync);
        // The outliner was built before these tools existed, so they are attached to it afterwards
        // as properties.
        Outliner.Placing = Placing;
        Outliner.AreaPlacing = AreaPlacing;
        Outliner.Objectives = Objectives;
        Outliner.Actions = Actions;
        Outliner.Timers = Timers;
        Outliner.Conditions = Conditions;
        // Random tables are not exposed as a property. The same instance goes to the outliner here
        // and to the properties panel below.
        var randomTables = new RandomTables(source, sceneIndex, Names, squad);
        Outliner.Tables = randomTables;
        SquadTargetHandling = new SquadTargetHandlingEditor(source, History, Sync);
        // One target-handling field backs both the settings window and the properties panel, so
        // both show the same editor state.
        var targetHandling = new SquadTargetHandlingField(SquadTargetHandling);
        PlayableIn = new PlayableInEditor(source, History, Sync);
        About = new MissionAboutEditor(History);
        // Name is passed as a lambda, so a later rename through the Name setter shows up in the
        // settings window without rebuilding it.
        Settings = new MissionSettingsWindow(() => Name, Theater, TheaterNames.Labels(content), targetHandling,
            PlayableIn, About, new MissionTextView(Texts), new DebriefView(Debrief));
        // The zone text is recomputed on each call. While the terrain carries its own zone files,
        // it is described from those with the mission's Zone. Otherwise the zone catalog describes
        // Zone.
        TerrainWindow = new MissionTerrainWindow(
            () => Terrain.OwnZone is { } own ? ZoneCatalog.DescribeOwn(Zone, own) : zones.Describe(Zone),
            new TerrainView(Terrain, new TerrainImageForm("Replace terrain from", pictures), () => Name));
        // The unit type catalog is built once and given to both the roster fit view and the
        // properties panel.
        var unitTypes = new UnitTypeCatalog(content);
        Properties = new PropertiesPanel(sceneIndex, Selection, source, Mover, Sides, Deleter, Members,
            new SquadMachinePanel(Fitter, Squad, squad, Presets),
            new RosterFitView(Fitter, Types, TableEditor, unitTypes, Presets),
            Routes, Placing, Areas, AreaPlacing, Orders, Objectives, Actions, Timers, Conditions, Presence,
            TableEditor, StartingConditions, RadarSettings, Headings, randomTables, new TriggerMessages(content),
            Names, unitTypes, tables.Bases, Types, Fitter, Placer, Hercs, Flyers, Pads, Formations,
            GroupDeleter, targetHandling);
    }

    /// <summary>
    /// Settable, unlike the other members. Title, the settings window and the terrain view read it
    /// at call time.
    /// </summary>
    public string Name { get; set; }
    public MissionDocument Source { get; }
    public MissionScene Scene { get; }
    public MissionSquad PlayerSquad { get; }
    /// <summary>The mission's zone, from its launch header.</summary>
    public short Zone => Source.LaunchHeader[1];
    /// <summary>The terrain's own zone files, when it has them.</summary>
    public ZoneFiles OwnZone => Terrain.OwnZone;
    public MissionIndex Index { get; }
    public MissionNames Names { get; }
    public MissionOverlay Overlay { get; }
    public ScenePicker Picker { get; }
    public GroupOverlay GroupOverlay { get; }
    public MissionOutliner Outliner { get; }
    public PropertiesPanel Properties { get; }
    public MissionSettingsWindow Settings { get; }
    public MissionTerrainWindow TerrainWindow { get; }
    /// <summary>
    /// Undo and redo run through this history, which was built with Leveller.Relevel.
    /// </summary>
    public EditHistory History { get; }
    public TerrainLeveller Leveller { get; }
    public PointMover Mover { get; }
    public MoveGizmo Gizmo { get; }
    /// <summary>
    /// The refresh point that edits go through; it rebuilds the overlay, picker and outliner it was
    /// given.
    /// </summary>
    public SceneSync Sync { get; }
    public StructurePlacer Placer { get; }
    public HercPlacer Hercs { get; }
    public FlyerPlacer Flyers { get; }
    public VehiclePlacer Vehicles { get; }
    public OrderEditor Orders { get; }
    public UnusedPointRemover UnusedPoints { get; }
    public ObjectiveEditor Objectives { get; }
    public MissionTextEditor Texts { get; }
    public DebriefEditor Debrief { get; }
    public ActionEditor Actions { get; }
    public TimerEditor Timers { get; }
    public ConditionEditor Conditions { get; }
    public PresenceEditor Presence { get; }
    public RandomTableEditor TableEditor { get; }
    public SideChanger Sides { get; }
    public ObjectDeleter Deleter { get; }
    public GroupDeleter GroupDeleter { get; }
    public MemberMover Members { get; }
    public MachineFitter Fitter { get; }
    public LoadoutPresetView Presets { get; }
    public RosterTypeEditor Types { get; }
    public StartingConditionEditor StartingConditions { get; }
    public RadarSettingEditor RadarSettings { get; }
    public SquadTargetHandlingEditor SquadTargetHandling { get; }
    public PlayableInEditor PlayableIn { get; }
    public MissionAboutEditor About { get; }
    public HeadingEditor Headings { get; }
    public BasePadEditor Pads { get; }
    public FormationEditor Formations { get; }
    public SquadEditor Squad { get; }
    public TheaterChanger Theater { get; }
    public TerrainChanger Terrain { get; }
    public RouteEditor Routes { get; }
    public RoutePlacing Placing { get; }
    public AreaEditor Areas { get; }
    public AreaPlacing AreaPlacing { get; }
    /// <summary>True while either ground tool owns clicks — the sculptor yields to it.</summary>
    public bool PlacingAny => Placing.Active || AreaPlacing.Active;
    /// <summary>
    /// Its stroke state feeds Dragging, and its Blocked check follows PlacingAny.
    /// </summary>
    public TerrainSculptor Sculptor { get; }
    /// <summary>True while a gizmo drag or a sculpt stroke should own the mouse.</summary>
    public bool Dragging => Gizmo.Dragging || Sculptor.Stroking;

    /// <summary>
    /// Example: a mission named "Alpha" in zone 3 with unsaved edits gives "BRIRATOR Mission Editor
    /// — Alpha*, zone 3".
    /// </summary>
    public string Title(bool unsaved) =>
        $"BRIRATOR Mission Editor — {Name}{(unsaved ? "*" : "")}, zone {Zone}";

    /// <param name="scriptPath">Where the script sits, so the world resolves next to it.</param>
    /// <param name="name">The mission's display name.</param>
    /// <param name="dataDirectory">The loose-file directory the world and the terrain detail level load from.</param>
    public static EditorMission Open(GameContent content, string scriptPath, string name,
        string dataDirectory, MissionDocument source, MissionSquad squad,
        System.Func<GameContent> shellContent, CybridWeapons cybrid, ZoneCatalog zones,
        LoadoutPresets? presets = null, TerrainPictures? pictures = null)
    {
        // The script and its text go to disk so the world resolves next to them.
        System.IO.File.WriteAllBytes(scriptPath, source.ScriptBytes);
        // The mission text is written as mission.str in the script's directory. A script path
        // without a directory part falls back to ".", the current directory.
        System.IO.File.WriteAllBytes(
            CaseInsensitivePath.Combine(System.IO.Path.GetDirectoryName(scriptPath) ?? ".", "mission.str"),
            source.MissionText);
        // Loading must follow the writes above, since the world is resolved next to scriptPath.
        var mission = MissionLoader.Load(content, source.Script, scriptPath);
        var scene = MissionScene.LoadWorld(content, mission, dataDirectory);
        var tables = PlacementTables.Load(content);
        // Places the layout with the shared placement tables and no overrides. The resulting plan
        // feeds both object creation and the index.
        var plan = LayoutPlacement.Place(source.Layout, tables, overrides: null);
        // Creates the scene objects for the plan; the index pairs the plan with these objects.
        var objects = SceneSync.Create(scene, source, plan);
        MissionIndex index = new(plan, objects);
        // Settles the indexed objects and base pads into the scene before the per-object ground
        // pass below.
        scene.Settle(index.Objects, index.BasePads);
        // Moves each object to a resting position on the terrain. The index's Asleep flag for that
        // object is passed along, so asleep objects can be settled differently.
        foreach (var o in index.Objects)
            o.Object.Position = GroundStanding.Settled(
                scene.World.Terrain, o.Object, o.Object.Position, index.Asleep(o));

        // Missing presets default to an empty LoadoutPresets. The terrain detail level is read
        // from the same data directory the world loaded from.
        return new EditorMission(content, name, source, scene, tables, index,
            TerrainMaterialTable.Load(content), squad, shellContent, cybrid, zones,
            presets ?? new(), TerrainDetail.LevelFrom(dataDirectory), pictures);
    }
}
