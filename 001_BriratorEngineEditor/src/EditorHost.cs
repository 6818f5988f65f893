/*
 * Runs one mission-editing session in a window and, once the window closes, returns an exit
 * outcome, plus a play hand-off when the game should play the mission. Each update reads the
 * gamepad pointer, keyboard and mouse, moves the free camera, and continues gizmo drags and sculpt
 * strokes. Each render first runs any deferred load or creation, then draws the scene, overlays,
 * panels and dialogs, and then applies the requests those panels raised during the frame. Loads
 * and new missions wait until their notice has been drawn, and unsaved changes are settled through
 * the saving dialog before a load, a close or a play. Opening a mission disposes the old
 * drawables, hooks the new mission's events to fresh GPU drawables and resets the camera to the
 * mission's own view.
 */
using Brirator.Engine.Gl;
using Brirator.Engine.Input;
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using Brirator.Engine.Render;
using Brirator.Engine.Shell;
using Brirator.Engine.Terrain;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;
using ImGuiNET;
using Silk.NET.Core.Contexts;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Brirator.Engine.Editor;

/// <summary>
/// One running editor: a window, a mission on it, and the free flying camera. Built from an <see cref="EditorLaunch"/>
/// and run to the outcome it returns.
/// </summary>
public sealed class EditorHost {
  /// <summary>
  /// Launch parameters; FromGame picks the exit outcome and the wording of prompts, and decides
  /// whether the window placement is written back on exit.
  /// </summary>
  private readonly EditorLaunch _launch;
  private readonly EngineWindow _window;
  private readonly EditorSettingsPanel _settingsPanel;
  private readonly HelpWindow _help;
  private readonly MissionBrowser _volBrowser;
  private readonly MissionBrowser _customBrowser;
  /// <summary>
  /// Loaded once when the editor starts; the settings panel and the View menu change this copy,
  /// while Run and Remember read the file again before they write to it.
  /// </summary>
  private readonly EditorSettings _settings = EditorSettings.Load();
  /// <summary>
  /// Settles unsaved changes: Leave and SaveFirst run their callback only once the user has dealt
  /// with the dirty mission. Its Saved event refreshes both browsers and remembers the saved name.
  /// </summary>
  private MissionSaving _saving;
  private NewMissionDialog _newMission;
  private readonly PlayInGame _playInGame = new();
  private EditorToolbox _toolbox;
  /// <summary>
  /// Set when a standalone play starts while the mission is dirty, so that EndPlayInGame reopens
  /// the saved copy the game actually played.
  /// </summary>
  private bool _reloadAfterPlay;

  /// <summary>
  /// The top-down height that fits the terrain is raised by 5 %, so the edges of the terrain sit a
  /// little inside the view.
  /// </summary>
  private const float TopDownMargin = 1.05f;
  /// <summary>
  /// In top-down view the near plane is held at no less than one four-thousandth of the far plane.
  /// </summary>
  private const float TopDownDepthRatio = 4000.0f;

  /// <summary>
  /// The fly-mode clip planes, taken from a new Camera in the constructor and restored whenever
  /// top-down view ends.
  /// </summary>
  private readonly float _flyNearPlane;
  private readonly float _flyFarPlane;

  /// <summary>
  /// The camera that renders and picks. _editorCamera holds the pose the user controls and is
  /// copied into it on every update.
  /// </summary>
  private readonly Camera _camera = new();
  private readonly EditorCamera _editorCamera = new();
  private readonly string _installData;
  /// <summary>
  /// Hand-off directory for loading and creating missions; it is emptied before each open.
  /// </summary>
  private readonly string _missionCache = Path.Combine(Path.GetTempPath(), "brirator-editor");
  /// <summary>
  /// A separate hand-off directory that StartPlay fills when the game that opened the editor is to
  /// play the mission.
  /// </summary>
  private readonly string _playCache = Path.Combine(Path.GetTempPath(), "brirator-editor-play");
  /// <summary>
  /// Filled only by StartPlay on the from-game path; Run returns it only with EditorExit.Play.
  /// </summary>
  private EditorPlay _play;
  private readonly CybridWeapons _cybridWeapons;
  private readonly ZoneCatalog _zones;
  private readonly LoadoutPresets _presets = LoadoutPresets.Load();
  private ZoneHeightmaps _heightmaps;
  private readonly TerrainPictures _pictures;
  private EditorMission _mission;
  /// <summary>
  /// Stays Closed unless Close records another outcome.
  /// </summary>
  private EditorExit _exit = EditorExit.Closed;
  /// <summary>
  /// Set by Close. OnRender closes the window after it has rendered the current frame's UI.
  /// </summary>
  private bool _closePending;

  /// <summary>
  /// A queued load runs at the start of the third render. The first two renders each end by
  /// counting one frame, and this gives the browser's loading notice time to appear before the
  /// blocking load.
  /// </summary>
  private const int LoadNoticeFrames = 2;
  /// <summary>
  /// A load waiting for its notice frames. _approvedLoad holds a request that the saving dialog has
  /// cleared, and it is promoted to pending only when no other load is pending.
  /// </summary>
  private LoadRequest _pendingLoad;
  private int _loadNoticeFrames;
  private LoadRequest _approvedLoad;
  /// <summary>
  /// A new mission waits one render: _newNoticeDrawn is set at the end of the render that showed
  /// the Creating notice.
  /// </summary>
  private NewMissionRequest _pendingNew;
  private bool _newNoticeDrawn;

  // Escape acts only on the press, not every frame it stays down. An Undo or Redo picked from the Edit menu waits for
  // the frame's edit requests and runs after them.
  private bool _escapeHeld;
  /// <summary>
  /// true asks for an undo, false for a redo, and null for neither.
  /// </summary>
  private bool? _pendingStep;

  private GL _gl;
  private SceneRenderer _renderer;
  private WireframeRenderer _wireframe;
  private ScaledImGui _imgui;
  private MissionDrawables _drawables;
  private DropPreview _dropPreview;
  private IKeyboard _keyboard;
  private IMouse _mouse;
  private IInputContext _input;
  /// <summary>
  /// Moves the pointer and clicks from a gamepad. Its settings come from the Mouse section of the
  /// joystick map file in the install's data directory.
  /// </summary>
  private readonly GamepadPointer _padPointer;
  /// <summary>
  /// The pad click states seen on the last update; PadButton turns their changes into mouse-down
  /// and mouse-up calls.
  /// </summary>
  private bool _padLeftHeld;
  private bool _padRightHeld;
  /// <summary>
  /// Repeats a held key at the system typematic rate; Sculpt uses it for the bracket keys.
  /// </summary>
  private readonly KeyRepeat _keyRepeat = new(KeyRepeat.SystemTypematic());
  /// <summary>
  /// Kept up to date from FocusChanged and passed to the pad pointer on each update.
  /// </summary>
  private bool _focused = true;
  /// <summary>
  /// True while the right button, pressed over the viewport, is held. The cursor is then disabled
  /// and mouse motion turns the camera.
  /// </summary>
  private bool _looking;

  // Set on the frame look begins so the first motion is not measured against wherever the cursor was before.
  private Vector2 _lastMousePos;
  private bool _lookNeedsResync;

  // A click on the terrain that never became a drag is the one that moves the selection, and waits for the release
  // that tells the two apart. It must begin over the viewport, not over a panel drawn on top of it.
  private Vector2 _leftDownPos;
  private bool _leftDownOverViewport;

  // Two clicks close together frame what they select.
  private long? _lastClickMs;
  private Vector2 _lastClickPos;

  /// <summary>Edits a mission and returns the outcome. It never throws for a mission that will not load.</summary>
  public static EditorResult Run(EditorLaunch launch) {
    var host = new EditorHost(launch);
    using var window = host._window;
    window.Run();
    if(!launch.FromGame) {
      // Reads the settings file again instead of reusing the host's copy, so the placement is
      // written over what is on disk now.
      var settings = EditorSettings.Load();
      settings.Window = SavedWindow.From(window.Placement);
      settings.Save();
    }
    return new EditorResult(host._exit, host._exit == EditorExit.Play ? host._play : null);
  }

  /// <summary>
  /// Builds the content services and dialogs, and queues the first mission before the window
  /// exists. The load itself happens later, in OnRender, once GL exists. The window is created last
  /// and its events are wired to the host.
  /// </summary>
  private EditorHost(EditorLaunch launch) {
    _launch = launch;
    _installData = ShellWorkingFiles.DataDirectory(launch.InstallRoot);
    var archived = new ArchivedMissions(launch.ShellContent);
    _cybridWeapons = new CybridWeapons(launch.SimulatorContent, archived, _settings);
    _zones = new ZoneCatalog(launch.SimulatorContent, archived);

    // Taken before anything can switch to top-down view, so SetClipPlanes can restore them.
    _flyNearPlane = _camera.NearPlane;
    _flyFarPlane = _camera.FarPlane;

    _padPointer = new GamepadPointer { Settings = JoystickMapFile.LoadIn(_installData).Mouse };

    _settingsPanel = new EditorSettingsPanel(_settings);
    // The fonts are read through lambdas because _imgui is created only in OnLoad; before then
    // they yield null.
    _help = new HelpWindow(() => _imgui?.RadialFont, () => _imgui?.ItalicFont);
    // Each browser builds its list lazily from Browsable when it needs the list.
    _volBrowser = new MissionBrowser("Load from VOL",
      "The install's archives hold no missions.",
      () => MissionBrowser.Archived(EditorHost.Browsable(_launch)));
    _customBrowser = new MissionBrowser("Load custom mission",
      "No custom missions are saved in the install, and none come with BRIRATOR.",
      () => MissionBrowser.Custom(EditorHost.Browsable(_launch)));
    _saving = new MissionSaving(launch.InstallRoot, launch.ShellContent, _missionCache);
    // After every save both lists are refreshed and the saved name is remembered, so the next
    // launch opens it.
    _saving.Saved += _volBrowser.Refresh;
    _saving.Saved += _customBrowser.Refresh;
    _saving.Saved += () => Remember(_saving.Mission?.Name);
    // _heightmaps needs GL and is created in OnLoad, so these callbacks read it when they are
    // called and yield null before then.
    _pictures = new TerrainPictures(
      (heights, side) => _heightmaps?.Picture(heights, side),
      heights => _heightmaps?.Forget(heights));
    _newMission = new NewMissionDialog(_saving, () => _zones.Zones, () => TheaterNames.Labels(launch.SimulatorContent),
      zone => _heightmaps?.For(zone), new TerrainImageForm("New mission's terrain from", _pictures));
    _toolbox = new EditorToolbox(launch.SimulatorContent);
    System.Console.WriteLine($"BRIRATOR Mission Editor on {launch.InstallRoot}");
    // Only queues the mission; nothing is loaded until rendering begins.
    OpenFirst(launch.Mission);
    System.Console.WriteLine("RMB + mouse to look, WASD/arrows to move, Q/E down/up, Shift boosts, click to select, double-click to frame, V toggles top-down, " +
      "drag a selected object's, waypoint's, group's or trigger area's arrows to move it (Alt detaches a waypoint, group or area " +
      "corner from what shares its point), drag a HERC, a flyer, a ground vehicle or a structure from the Toolbox onto the " +
      "ground to add it, New route then clicks on the ground place a route (Enter finishes, Esc cancels), New box or New circle then a drag on the ground places a trigger " +
      "area (Esc cancels), " +
      "while the Toolbox's Sculpt Terrain tab is shown a drag on the ground raises, lowers, smooths or sets its height (Shift raises or lowers " +
      "the other way, or with Set height takes the elevation clicked, the mouse wheel or [ and ] set the brush's radius), " +
      "Delete deletes the selected object, route, trigger area, trigger, countdown, objective or condition or removes the " +
      "selected waypoint, Ctrl+Z/Ctrl+Y undo/redo, Ctrl+S saves, " +
      (launch.FromGame ? "Esc returns to the game." : "Esc quits."));

    // With a viewport from the launcher the editor draws into that; otherwise it opens its own
    // 1280 by 960 window at the saved placement, if one was saved.
    var viewport = launch.Window;
    _window = viewport != null ? new EngineWindow(viewport, WindowTitle) : new EngineWindow(
      WindowTitle, 1280, 960, _settings.Window?.ToPlacement(), true);
    _window.Load += OnLoad;
    _window.Update += OnUpdate;
    _window.Render += OnRender;
    _window.Closing += OnClosing;
    _window.FocusChanged += focused => _focused = focused;
    // The callback's result decides whether the close goes ahead; see OnCloseRequested.
    _window.CloseRequested = OnCloseRequested;
  }

  /// <summary>
  /// The mission's title reflects whether it is dirty. OnRender copies it to the window whenever it
  /// differs.
  /// </summary>
  private string WindowTitle => _mission?.Title(_saving.Dirty) ?? "BRIRATOR Mission Editor";

  /// <summary>
  /// Tries the named mission, else the last one opened. When no name was given and the last mission
  /// is no longer listed, it quietly does nothing, and StartShown then shows the start dialog. A
  /// name that matches nothing opens the VOL browser with a failure message.
  /// </summary>
  private void OpenFirst(string named) {
    var wanted = named ?? _settings.LastMission;
    if(wanted != null && QueueLoad(wanted)) return;
    if(named == null) return;
    _volBrowser.Open();
    _volBrowser.Failure = $"No mission is named {named}.";
    Console.Error.WriteLine(_volBrowser.Failure);
  }

  // Queues a mission the browsers list for loading on a later frame, whichever list it is in.
  private bool QueueLoad(string name) {
    var browser = _customBrowser.Find(name) != null ? _customBrowser : _volBrowser;
    if(browser.Find(name) is not { } found) return false;
    OpenBrowser(browser);
    _pendingLoad = new LoadRequest(found.File, browser);
    browser.Loading = found.File;
    return true;
  }

  /// <summary>
  /// The start dialog shows only with no mission open, no load or creation under way and no
  /// browser, new-mission or save dialog open.
  /// </summary>
  private bool StartShown => _mission == null && _pendingLoad == null && _approvedLoad == null
    && _pendingNew == null && !_volBrowser.IsOpen && !_customBrowser.IsOpen
    && !_newMission.IsOpen && !_saving.IsOpen;

  /// <summary>Asks before closing over what the user has not yet saved; only then does the close happen.</summary>
  private bool OnCloseRequested() {
    // A clean mission closes at once. A dirty one is passed to the saving dialog, and returning
    // false stops this close; if the user goes ahead, Close sets _closePending and the window
    // closes on a later render.
    if(!_saving.Dirty) return true;
    _saving.Leave(_launch.FromGame ? "closing the game" : "quitting", () => Close(EditorExit.Closed));
    return false;
  }

  /// <summary>
  /// Creates the GL-bound renderers and heightmaps, takes the first keyboard and the first mouse,
  /// and builds the ImGui layer.
  /// </summary>
  private void OnLoad(GL gl, IInputContext input) {
    _gl = gl;
    _renderer = new SceneRenderer(gl, true);
    _wireframe = new WireframeRenderer(gl);
    _heightmaps = new ZoneHeightmaps(gl, _launch.SimulatorContent);
    // Uploads any mission that is already open once GL is available.
    if(_mission != null) _drawables = Upload(gl, _renderer, _mission);
    _keyboard = input.Keyboards.Count > 0 ? input.Keyboards[0] : null;
    if(_keyboard != null) _keyboard.KeyDown += OnKeyDown;
    _mouse = input.Mice.Count > 0 ? input.Mice[0] : null;
    gl.Disable(EnableCap.CullFace);
    // ImGui treats the pad's held click buttons as mouse buttons and follows the pad pointer when
    // that overrides the mouse.
    _imgui = new ScaledImGui(gl, _window, input, _launch.FontPath, _launch.ItalicFontPath, _launch.BoldFontPath) {
      HeldAsMouseButtons = () => (_padPointer.ClickHeld, _padPointer.RightClickHeld),
      PointerOverride = () => _padPointer.Override,
    };
    _input = input;
    EditorText.BoldFont = () => _imgui?.BoldFont;
    // Without a mouse no button handlers are attached; pad clicks also need a mouse, because
    // PadButton is called only when there is one.
    if(_mouse == null) return;
    _mouse.MouseDown += OnMouseDown;
    _mouse.MouseUp += OnMouseUp;
  }

  /// <summary>
  /// The right button starts looking unless ImGui owns the mouse. The left button is offered, in
  /// this order, to trigger-area placing, to sculpting, and then to the gizmo, which is tried only
  /// while object placing is off.
  /// </summary>
  private void OnMouseDown(IMouse mouse, MouseButton button) {
    if(button == MouseButton.Right) {
      if(ImGui.GetIO().WantCaptureMouse) return;
      _looking = true;
      _lookNeedsResync = true;
      // A disabled cursor is hidden and can keep moving without stopping at the window edge, so
      // looking can turn as far as the mouse moves.
      mouse.Cursor.CursorMode = CursorMode.Disabled;
      return;
    }
    if(button != MouseButton.Left) return;
    // PositionOf reports the pad pointer's position when the pad is steering, so pad and mouse
    // clicks are measured alike.
    _leftDownPos = _padPointer.PositionOf(mouse);
    _leftDownOverViewport = !ImGui.GetIO().WantCaptureMouse;
    if(_leftDownOverViewport && _mission is { AreaPlacing.Active: true }) {
      _mission.AreaPlacing.Press(_mission.Picker.GroundAt(_camera, _leftDownPos, Viewport));
      return;
    }
    if(_leftDownOverViewport && _mission is { Sculptor.Active: true }) {
      // Shift makes this stroke work the other way.
      bool lowers = _keyboard is { } keyboard && (keyboard.IsKeyPressed(Key.ShiftLeft) || keyboard.IsKeyPressed(Key.ShiftRight));
      _mission.Sculptor.Press(_mission.Picker.GroundAt(_camera, _leftDownPos, Viewport), lowers);
      return;
    }
    if(!_leftDownOverViewport || _mission is not { Gizmo: var gizmo, Placing.Active: false }) return;
    // Alt detaches a waypoint, group or area corner from what shares its point.
    bool detaches = _keyboard is { } alt && (alt.IsKeyPressed(Key.AltLeft) || alt.IsKeyPressed(Key.AltRight));
    // Ctrl is passed to the gizmo as copying.
    bool copies = _keyboard != null && Control(_keyboard);
    gizmo.TryBegin(_camera, _leftDownPos, Viewport, detaches, copies);
  }

  /// <summary>
  /// A release counts as a click when the press began over the viewport and the pointer moved less
  /// than 4 pixels; for example, a press at (100,100) and a release at (102,103) are about 3.6
  /// apart and make a click. The first matching case takes the release: placing, area placing,
  /// sculpting, a gizmo drag, and then picking.
  /// </summary>
  private void OnMouseUp(IMouse mouse, MouseButton button) {
    if(button == MouseButton.Right) {
      if(!_looking) return;
      _looking = false;
      mouse.Cursor.CursorMode = CursorMode.Normal;
      return;
    }
    if(button != MouseButton.Left || _mission == null) return;
    var position = _padPointer.PositionOf(mouse);
    var click = _leftDownOverViewport && Vector2.Distance(position, _leftDownPos) < 4f;
    switch(_mission) {
      case { Placing.Active: true } mission:
        if(click) mission.Placing.Click(_camera, position, mission.Picker.GroundAt(_camera, position, Viewport));
        return;
      case { AreaPlacing.Active: true } mission:
        // Releasing over a panel passes null instead of a ground point.
        mission.AreaPlacing.Release(ImGui.GetIO().WantCaptureMouse ? null : mission.Picker.GroundAt(_camera, position, Viewport));
        return;
      // A stroke is ended even when the sculptor is no longer active but is still stroking.
      case { Sculptor: { Active: true } or { Stroking: true } }:
        _mission.Sculptor.Release();
        return;
      case { Gizmo.Dragging: true, Gizmo: var gizmo }:
        // When End reports true, or the release moved too far to be a click, nothing more happens;
        // otherwise a double-click frames the current selection.
        if(gizmo.End() || !click || !IsDoubleClick(position)) return;
        if(_mission.Selection.Current is { } framed) _mission.Selection.Focus(framed);
        return;
      case var mission when click:
        var hit = mission.Picker.Pick(_camera, position, Viewport, _settings);
        // A single click replaces the selection, and a click that hits nothing clears it. A
        // double-click on a hit frames it.
        if(IsDoubleClick(position) && hit != null) mission.Selection.Focus(hit);
        else mission.Selection.Current = hit;
        Console.WriteLine($"[pick] {hit?.ToString() ?? "nothing"} at {position}");
        return;
    }
  }

  // Two clicks make a double-click when close together in time and on screen, by ImGui's own limits; the second one
  // starts no new pair.
  private bool IsDoubleClick(Vector2 position) {
    // MouseDoubleClickTime is in seconds, so it is scaled to milliseconds; a value of 0.3 allows
    // 300 ms between the two clicks.
    var io = ImGui.GetIO();
    var now = Environment.TickCount64;
    var double_ = _lastClickMs is { } previous && now - previous <= io.MouseDoubleClickTime * 1000f
      && Vector2.Distance(position, _lastClickPos) <= io.MouseDoubleClickMaxDist;
    // Forgetting the time after a pair means a third quick click starts a new pair and does not
    // make another double-click.
    _lastClickMs = double_ ? null : now;
    _lastClickPos = position;
    return double_;
  }

  /// <summary>
  /// Nothing happens without a mission or when the selection has no bounds. The camera is told to
  /// frame the bounds' centre and radius, with a distance limit of 80 % of the far plane scaled by
  /// the factor that SetClipPlanes divides by.
  /// </summary>
  private void Frame(EditorSelection selection) {
    if(_mission == null || SelectionBounds.Of(_mission, selection) is not { } bounds) return;
    var (framed, radius) = bounds;
    _editorCamera.Frame(framed, radius, _camera.FieldOfView, _camera.FarPlane * 166.66667f * .8f);
  }

  /// <summary>
  /// Order matters here: the pad pointer updates before ImGui so that ImGui sees this frame's
  /// pointer and clicks, the camera moves before the clip planes are set from its height, and gizmo
  /// drags and sculpt strokes then use the camera that was just updated.
  /// </summary>
  private void OnUpdate(double deltaSeconds) {
    // The last argument tells the pad pointer whether look mode is off.
    if(_input != null) _padPointer.Update(_input, _mouse, _window.ClientSize, deltaSeconds, _focused, !_looking);
    _imgui?.Update((float)deltaSeconds);
    if(_mouse != null) PadButton(_padPointer.ClickHeld, ref _padLeftHeld, MouseButton.Left);
    if(_mouse != null) PadButton(_padPointer.RightClickHeld, ref _padRightHeld, MouseButton.Right);

    var control = _keyboard != null && Control(_keyboard);
    var escaped = _keyboard?.IsKeyPressed(Key.Escape) ?? false;

    // Escape is what the dialogs take to close themselves, so it only returns to the game when nothing is open, and
    // once per press rather than once per frame.
    var escape = escaped && !_escapeHeld && !control && !_saving.IsOpen && !_newMission.IsOpen
      && !_volBrowser.IsOpen && !_customBrowser.IsOpen && (_imgui == null || !ImGui.GetIO().WantCaptureKeyboard)
      && _mission?.Presets.IsOpen != true && _mission?.Sculptor.Asking != true && !_playInGame.Running;
    // Recorded whether or not the press was used, so a press that a dialog took to close itself
    // does not return to the game once the dialog is gone and the key is still down.
    _escapeHeld = escaped;
    // Escape cancels route placing first, then area placing, and only then offers to leave.
    if(escape && _mission?.Placing.Active == true) _mission.Placing.Cancel();
    else if(escape && _mission?.AreaPlacing.Active == true) _mission.AreaPlacing.Cancel();
    else if(escape) {
      var leaving = _launch.FromGame ? EditorExit.BackToGame : EditorExit.Closed;
      // When Leave reports true, the rest of this update is skipped.
      if(_saving.Leave(_launch.FromGame ? "returning to the game" : "quitting", () => Close(leaving))) return;
    }

    Vector2 lookDelta = Vector2.Zero;
    if(_looking && _mouse != null) {
      var current = _mouse.Position;
      if(_lookNeedsResync) _lookNeedsResync = false;
      else lookDelta = current - _lastMousePos;
      _lastMousePos = current;
    }

    // Keyboard movement is off while ImGui takes the keyboard or Ctrl is held, so that Ctrl+S
    // saves without also moving the camera back, since S is a movement key.
    _editorCamera.Update(deltaSeconds, _keyboard, lookDelta, _looking,
      (_imgui == null || !ImGui.GetIO().WantCaptureKeyboard) && !control);
    _editorCamera.ApplyTo(_camera);
    SetClipPlanes();

    // A drag follows the pointer on every update, not only when the mouse moves.
    if(_mission is { Gizmo: var gizmo } && gizmo.Dragging && _mouse != null) gizmo.Drag(_camera, _padPointer.PositionOf(_mouse), Viewport);
    // Sculpt needs ImGui's IO, so it waits until ImGui exists. Shift is read here for a stroke
    // that is held.
    if(_mission != null && _imgui != null)
      Sculpt(_mission, deltaSeconds, _keyboard is { } sculptKeys
        && (sculptKeys.IsKeyPressed(Key.ShiftLeft) || sculptKeys.IsKeyPressed(Key.ShiftRight)));
  }

  // While the sculpt tab is shown, the mouse wheel and held bracket keys set the brush's radius, and a stroke in
  // progress goes on working the ground under the pointer.
  private void Sculpt(EditorMission mission, double deltaSeconds, bool shift) {
    // The sculptor is told each frame whether the Sculpt Terrain tab is shown.
    var sculptor = mission.Sculptor;
    sculptor.Update(_toolbox.SculptShown);
    var io = ImGui.GetIO();
    // The wheel resizes the brush only while the pointer is not over a panel.
    if(sculptor.Active && !io.WantCaptureMouse && io.MouseWheel != 0) sculptor.Wheel(io.MouseWheel);
    if(_keyboard is { } keyboard) {
      // The repeater advances every frame, even when sculpting is off, so it always knows how long
      // each key has been held. The first press is handled by OnKeyDown, and Repeated gives only
      // the later repeats.
      _keyRepeat.Advance(keyboard.IsKeyPressed, deltaSeconds);
      var key = _keyRepeat.Repeated;
      if(sculptor.Active && key is Key.LeftBracket or Key.RightBracket && !io.WantCaptureKeyboard
        && !_saving.IsOpen && !_newMission.IsOpen && mission.Presets.IsOpen != true)
        sculptor.Grow(key == Key.RightBracket ? 1 : -1);
    }
    // The ground under the pointer may be null when the pointer is off the terrain; Hold is still
    // given it, with the frame time and Shift.
    if(sculptor.Stroking && _mouse != null)
      sculptor.Hold(mission.Picker.GroundAt(_camera, _padPointer.PositionOf(_mouse), Viewport), deltaSeconds, shift);
  }

  /// <summary>
  /// Framebuffer size in pixels, used as the screen extent for every pick and ground query.
  /// </summary>
  private Vector2 Viewport => new((float)_window.FramebufferSize.X, (float)_window.FramebufferSize.Y);

  /// <summary>
  /// Subscribes the new drawables to the mission's move, add, remove, rebuild and terrain-change
  /// events, and creates a drop preview tied to them. Unhook must remove exactly these handlers.
  /// </summary>
  private MissionDrawables Upload(GL gl, SceneRenderer renderer, EditorMission mission) {
    var drawables = new MissionDrawables(gl, renderer, mission, _settings);
    mission.Sync.Moved += drawables.Move;
    mission.Leveller.Changed += drawables.UploadTerrain;
    mission.Sync.Added += drawables.Add;
    mission.Sync.Removed += drawables.Remove;
    mission.Sync.Rebuilt += drawables.RefreshWaiting;
    _dropPreview = new DropPreview(mission, drawables);
    return drawables;
  }

  /// <summary>
  /// Removes the handlers that Upload attached, so the mission's events stop reaching drawables
  /// that are about to be disposed.
  /// </summary>
  private static void Unhook(EditorMission mission, MissionDrawables drawables) {
    mission.Sync.Moved -= drawables.Move;
    mission.Leveller.Changed -= drawables.UploadTerrain;
    mission.Sync.Added -= drawables.Add;
    mission.Sync.Removed -= drawables.Remove;
    mission.Sync.Rebuilt -= drawables.RefreshWaiting;
  }

  /// <summary>
  /// Attached once for each opened mission. The world and terrain handlers check that the mission
  /// is still the current one before acting.
  /// </summary>
  private void Follow(EditorMission mission) {
    mission.Selection.FocusRequested += Frame;
    mission.Theater.WorldChanged += () => ReloadWorld(mission);
    mission.Terrain.WorldChanged += () => ReloadWorld(mission);
    mission.Terrain.Replaced += (east, north, before) => FollowTerrain(mission, east, north, before);
  }

  // Shifted by what the place left under itself, so fly-around and top-down stay at the same height above the relief
  // they were looking over and go on framing the same ground on the same heading.
  private void FollowTerrain(EditorMission mission, int east, int north, HeightGrid before) {
    // Positions are truncated to whole units. For example, with the camera at (1000, 2000), east
    // 64 and north 0, an old height of 120 there and a new height of 150 at (1064, 2000), the
    // camera moves by (64, 0, 30).
    if(mission != _mission) return;
    var old = _editorCamera.WorldPosition;
    int x = (int)old.X, y = (int)old.Y;
    var delta = mission.Scene.World.Terrain.HeightAtWorld(x + east, y + north) - before.HeightAtWorld(x, y);
    _editorCamera.Shift(new System.Numerics.Vector3(east, north, delta));
  }

  /// <summary>
  /// A theater or terrain world change rebuilds every drawable. This does nothing before GL exists
  /// or for a mission that has since been replaced.
  /// </summary>
  private void ReloadWorld(EditorMission mission) {
    if(_gl == null || _renderer == null || _drawables == null || mission != _mission) return;
    Unhook(mission, _drawables);
    _drawables.Dispose();
    _drawables = Upload(_gl, _renderer, mission);
  }

  private static bool Control(IKeyboard keyboard) => keyboard.IsKeyPressed(Key.ControlLeft) || keyboard.IsKeyPressed(Key.ControlRight);

  /// <summary>
  /// Bracket keys are handled before every other check, so the brush still resizes while the
  /// viewport owns the keyboard. Every other key is dropped during a drag, while a dialog or the
  /// presets are open, or while ImGui takes the keyboard.
  /// </summary>
  private void OnKeyDown(IKeyboard keyboard, Key key, int scancode) {
    // A bracket key grows or shrinks the brush by one notch on the press; held, it repeats through Sculpt.
    if(_mission?.Sculptor.Active == true && key is Key.LeftBracket or Key.RightBracket
      && !_saving.IsOpen && !_newMission.IsOpen && _mission.Presets.IsOpen != true
      && (_imgui == null || !ImGui.GetIO().WantCaptureKeyboard)) {
      _mission.Sculptor.Grow(key == Key.RightBracket ? 1 : -1);
      return;
    }
    if(_mission?.Dragging == true || _saving.IsOpen || _newMission.IsOpen
      || _mission?.Presets.IsOpen == true || _imgui is { } && ImGui.GetIO().WantCaptureKeyboard) return;
    var control = Control(keyboard);
    if(key == Key.V && !control) {
      ToggleTopDown();
      return;
    }
    var placing = _mission?.PlacingAny == true;
    // Enter completes the route being placed.
    if(_mission?.Placing.Active == true && key is Key.Enter or Key.KeypadEnter && !control) {
      _mission.Placing.RequestFinish(false);
      return;
    }
    // Delete only when the viewport owns the keyboard, so deleting a loadout entry, a condition's term or a point in
    // the terrain picker does not remove an object behind it.
    if(key == Key.Delete && !control && !placing) {
      // The selection kind picks the deleter; an object must still resolve through the index
      // before it is requested for deletion.
      if(_mission?.Selection.Current is ObjectSelection selected
        && _mission.Index.ObjectOf(selected) is { } object_) _mission.Deleter.Request(object_);
      else if(_mission?.Selection.Current is RouteSelection { Guid: var route, Waypoint: var point }) {
        // A negative waypoint means the route as a whole is selected, so the whole route is
        // deleted rather than a single point.
        if(point < 0) _mission.Routes.RequestDelete(route);
        else _mission.Routes.RequestRemove(route, point);
      }
      else if(_mission?.Selection.Current is GroupSelection { Guid: var tacticalGroup }) _mission.GroupDeleter.Request(tacticalGroup);
      else if(_mission?.Selection.Current is ObjectiveSelection { Record: var objectiveRecord }) _mission.Objectives.RequestDelete(objectiveRecord);
      else if(_mission?.Selection.Current is AreaSelection { Guid: var area }) _mission.Areas.RequestDelete(area);
      else if(_mission?.Selection.Current is ActionSelection { Guid: var countdown }) _mission.Actions.RequestDelete(countdown);
      else if(_mission?.Selection.Current is TimerSelection { Guid: var timer }) _mission.Timers.RequestDelete(timer);
      else if(_mission?.Selection.Current is ConditionSelection { Guid: var condition }) {
        // Random tables are held as conditions but go to the table editor for deletion.
        if(RandomTableEditing.IsTable(_mission.Source, condition)) _mission.TableEditor.RequestDelete(condition);
        else _mission.Conditions.RequestDelete(condition);
      }
      return;
    }
    // Ctrl shortcuts act at once on key-down. Ctrl+Shift+Z also redoes, undo and redo are blocked
    // while placing, and Ctrl+S saves even then.
    if(_mission == null || !control) return;
    var shift = keyboard.IsKeyPressed(Key.ShiftLeft) || keyboard.IsKeyPressed(Key.ShiftRight);
    if(key == Key.S && !shift) _saving.Save();
    else if(key == Key.Z && !shift && !placing) _mission.History.Undo();
    else if((key == Key.Y || (key == Key.Z && shift)) && !placing) _mission.History.Redo();
  }

  /// <summary>
  /// The height is chosen so the whole terrain fits the view, treating the field of view as the
  /// vertical angle. With π/3, tan is about 0.577; for an 8192 by 8192 terrain at aspect 1.333 the
  /// vertical term is 4096/0.577 ≈ 7094 and the horizontal term is about 5321, so the camera rises
  /// to 7094 × 1.05 ≈ 7449.
  /// </summary>
  private void ToggleTopDown() {
    if(_editorCamera.TopDown) {
      _editorCamera.LeaveTopDown();
      return;
    }
    if(_mission == null) return;
    var terrain = _mission.Scene.World.Terrain;
    var window = _window.FramebufferSize;
    // The height is held at least 1, so a zero-height framebuffer does not divide by zero.
    float aspect = window.X / MathF.Max(window.Y, 1f);
    float fit = MathF.Tan(_camera.FieldOfView / 2f);
    float height = MathF.Max(terrain.WorldHeight / 2f / fit, terrain.WorldWidth / 2f / (fit * aspect));
    // Looks straight down on the middle of the terrain.
    _editorCamera.EnterTopDown(new Vector3(terrain.WorldWidth / 2f, terrain.WorldHeight / 2f, 0),
      height * TopDownMargin);
  }

  private void SetClipPlanes() {
    // Fly mode gets the planes captured in the constructor back unchanged.
    if(!_editorCamera.TopDown) {
      _camera.NearPlane = _flyNearPlane;
      _camera.FarPlane = _flyFarPlane;
      return;
    }
    // Stretched so the whole mission still lands inside the far plane, without letting back-to-front precision go to
    // pieces the way moving that plane straight to the ceiling does.
    _camera.FarPlane = MathF.Max(_flyFarPlane, _editorCamera.WorldPosition.Z / 166.66667f * 2f);
    _camera.NearPlane = MathF.Max(_flyNearPlane, _camera.FarPlane / TopDownDepthRatio);
  }

  /// <summary>Feeds a gamepad click button to the editor the way a mouse button arrives: pressed and released.</summary>
  private void PadButton(bool held, ref bool wasHeld, MouseButton button) {
    // Only changes are passed on, and the held flag is passed by reference, so the left and right
    // pad buttons are tracked apart.
    if(held == wasHeld) return;
    wasHeld = held;
    if(held) OnMouseDown(_mouse, button);
    else OnMouseUp(_mouse, button);
  }

  /// <summary>
  /// The frame runs deferred work first, then the 3D scene, the menu bar, overlays, panels and
  /// dialogs, then ImGui's draw, and last the requests the UI raised this frame, so these edits
  /// show on the next frame.
  /// </summary>
  private void OnRender(double deltaSeconds, GL gl) {
    var io = ImGui.GetIO();
    // A load or a new mission waits until its notice has been drawn.
    if(_pendingLoad != null && _loadNoticeFrames >= LoadNoticeFrames) {
      LoadMission(_pendingLoad);
      // Clears the browser's Loading notice whether or not the load succeeded.
      _pendingLoad.From.Loading = null;
      _pendingLoad = null;
      _loadNoticeFrames = 0;
    }
    if(_pendingNew != null && _newNoticeDrawn) {
      CreateMission(_pendingNew);
      _pendingNew = null;
      _newNoticeDrawn = false;
    }
    // Nothing is drawn until OnLoad has created the renderers.
    if(_renderer == null || _wireframe == null) return;
    // Fog is always off in top-down view, whatever the setting says.
    _renderer.FogEnabled = _settings.RenderFog && !_editorCamera.TopDown;
    _renderer.Clear();
    var framebuffer = io.DisplaySize;

    if(_mission != null && _drawables != null) {
      UpdateDropPreview(_mission);
      DrawMission(_mission, _drawables, _renderer, _wireframe);
    }
    var menuBarHeight = BuildMenuBar();
    if(_mission != null) {
      // The compass sits right of a column of unscaled width 360 and below the menu bar; all sizes
      // go through ScaledImGui.Scaled.
      var margin = ScaledImGui.Scaled(CompassMargin);
      CompassGizmo.Draw(_camera, new Vector2(ScaledImGui.Scaled(EditorHost.StackWidth) + margin, menuBarHeight + margin), ScaledImGui.Scaled(CompassSize));
      RosterCountsOverlay.Draw(_mission.Source.Layout, framebuffer, ScaledImGui.Scaled(EditorHost.StackWidth));
      _mission.Overlay.DrawLabels(_camera, _settings, _mission.Selection);
      _mission.GroupOverlay.DrawLabels(_camera, _settings, _mission.Selection);
      _mission.Placing.DrawLabels(_camera, framebuffer, menuBarHeight);
      _mission.AreaPlacing.DrawLabels(_camera, framebuffer, menuBarHeight);
      _mission.Outliner.Draw(framebuffer, menuBarHeight);
      _mission.Properties.Draw(framebuffer, menuBarHeight);
      // Passes the toolbox the group that new units could join, with its name and a callback that
      // gives the reason a given kind cannot join.
      var joins = JoinableGroup(_mission);
      string joinsName = joins is { } joinGroup ? _mission.Names.GroupBrief(joinGroup).Full : null;
      // The toolbox is enabled only while nothing is being dragged or placed.
      _toolbox.Draw(framebuffer, menuBarHeight, !_mission.Dragging && !_mission.PlacingAny,
        joins, joinsName, joins is { } joinTarget ? kind => WhyNotJoin(_mission, joinTarget, kind) : null,
        _mission.Hercs.WhyNoAdd, _mission.Flyers.WhyNoAdd, _mission.Vehicles.WhyNoAdd, _mission.Placer.WhyNoAdd,
        _mission.Placer.WhyNoBase, _mission.Placing, _mission.AreaPlacing, _mission.Sculptor);
      _mission.Settings.Draw();
      // Receives the native Win32 window handle when there is one, otherwise 0.
      _mission.TerrainWindow.Draw(_window.View.Native?.Win32?.Hwnd ?? 0);
      _mission.UnusedPoints.Draw();
      _mission.Sculptor.DrawPrompt();
    }
    _settingsPanel.Draw();
    _help.Draw();
    // The start dialog's choice opens one of the two browsers or the new-mission dialog.
    if(StartShown) switch(StartDialog.Draw()) {
      case StartChoice.Vanilla: OpenBrowser(_volBrowser); break;
      case StartChoice.Custom: OpenBrowser(_customBrowser); break;
      case StartChoice.New: _newMission.Open(); break;
    }
    _volBrowser.Draw();
    _customBrowser.Draw();
    _saving.Draw(_window.View.Native?.Win32?.Hwnd ?? 0);
    _newMission.Draw(_window.View.Native?.Win32?.Hwnd ?? 0);
    _playInGame.Draw();
    // Renders the ImGui windows built so far this frame.
    _imgui?.Render();
    if(_window.Title != WindowTitle) _window.Title = WindowTitle;
    // A close requested this frame ends it here, so none of the queued work below runs.
    if(_closePending) {
      _window.Close();
      return;
    }
    // Toolbox additions, edits, play exits and load requests raised by this frame's UI are applied
    // only now that the frame's UI has been drawn.
    if(_toolbox.TakeRequest() is { } added) AddFromToolbox(added);
    if(_mission != null) RunEditRequests(_mission);
    if(_playInGame.TakeExit() is { } finished) EndPlayInGame(finished);
    // While a load is pending, each frame adds to its count; otherwise a new request from a
    // browser goes to the saving dialog, which sets _approvedLoad once unsaved changes are
    // settled.
    if(_pendingLoad != null) {
      _loadNoticeFrames++;
    } else if(TakeLoadRequest() is { } requested) {
      // The load goes ahead only once unsaved changes are settled.
      _saving.Leave($"opening {requested.File}", () => _approvedLoad = requested);
    }
    // An approved load becomes pending only when none is already pending, and its browser shows
    // the Loading notice from this point.
    if(_approvedLoad != null && _pendingLoad == null) {
      _pendingLoad = _approvedLoad;
      _approvedLoad.From.Loading = _approvedLoad.File;
      _approvedLoad = null;
    }
    // The Creating notice has now been drawn, so the next render creates the mission; no further
    // new request is taken meanwhile.
    if(_pendingNew != null) {
      _newNoticeDrawn = true;
      return;
    }
    // Shows the new mission's name as being created while the request waits.
    if(_newMission.TakeRequest() is { } request) {
      _pendingNew = request;
      _newMission.Creating = request.Name;
    }
  }

  /// <summary>
  /// Draws the scene for the whole framebuffer, then overlays wireframes on top of it. Route
  /// placing, sculpting and the gizmo each draw their own aids, checked in that order, so at most
  /// one set appears.
  /// </summary>
  private void DrawMission(EditorMission mission, MissionDrawables drawables,
    SceneRenderer renderer, WireframeRenderer wireframe) {
    var window = _window.FramebufferSize;
    float aspect = window.X / MathF.Max(window.Y, 1);
    // The grid setting applies only to the first drawable item.
    drawables.Items[0].ShowGrid = _settings.ShowGrid;
    foreach(var item in drawables.WaitingItems)
      item.Visible = _settings.WaitingGroups == WaitingGroupDisplay.Drawn;
    mission.Overlay.Highlight(renderer.Highlight, mission.Selection);
    // With team circles off, an empty list is passed, leaving no circles in place.
    TeamDiscs.Fill(renderer.Discs, _settings.ShowTeamCircles ? drawables.Shown : []);
    // The ground under the pointer, only while placing or sculpting over the viewport.
    Vec3i? reticle = _mouse == null || ImGui.GetIO().WantCaptureMouse
      || (!mission.PlacingAny && !mission.Sculptor.Active)
      ? null : mission.Picker.GroundAt(_camera, _padPointer.PositionOf(_mouse), Viewport);
    // The sculptor draws its brush discs; the reticle is null unless the pointer is on the
    // viewport while placing or sculpting.
    mission.Sculptor.Paint(renderer.Discs, reticle);
    renderer.Render(_camera, drawables.Items, drawables.GroundLayer, 0, 0, window.X, window.Y);
    var highlight = mission.Selection;
    mission.Overlay.Draw(wireframe, _camera, aspect, _settings, highlight);
    mission.GroupOverlay.DrawObjects(wireframe, _camera, aspect, _settings, highlight);
    mission.GroupOverlay.DrawSelectedGroup(wireframe, _camera, aspect, highlight);
    if(mission.PlacingAny) {
      mission.Placing.Draw(wireframe, _camera, aspect, reticle);
      mission.AreaPlacing.Hover(reticle);
      mission.AreaPlacing.Draw(wireframe, _camera, aspect);
    } else if(mission.Sculptor.Active) mission.Sculptor.Draw(wireframe, _camera, aspect, reticle);
    else mission.Gizmo.Draw(wireframe, _camera, aspect, _mouse?.Position ?? new Vector2(-1, -1), Viewport);
  }

  private void OnClosing() {
    // Releases the GL-backed resources that OnLoad and the mission uploads created.
    _imgui?.Dispose();
    _drawables?.Dispose();
    _renderer?.Dispose();
    _wireframe?.Dispose();
    _heightmaps?.Dispose();
  }

  /// <summary>Ends the whole editor with an outcome. It is how the editor's Escape gives the result back to the game.</summary>
  private void Close(EditorExit exit) {
    // Only records the outcome; OnRender closes the window on its next pass, after that frame's UI
    // is drawn.
    _exit = exit;
    _closePending = true;
  }

  /// <summary>Why playing is not on offer just now, or null when it is.</summary>
  private string WhyNoPlay {
    // The reasons are checked in order and the first that applies is returned. The game-path check
    // applies only to a standalone editor, because from the game the mission is handed back.
    get {
      if(_mission == null) return "No mission is open.";
      if(_playInGame.Running) return $"{_playInGame.Mission} is being played.";
      if(!_launch.FromGame && PlayInGame.GamePath == null)
        return "The game is not beside the editor, so there is nothing to play the mission in.";
      bool busy = _mission.Dragging || _mission.PlacingAny || _pendingLoad != null || _pendingNew != null;
      return busy ? "Finish what is under way first." : null;
    }
  }

  /// <summary>Plays the saved mission: in the game beside the editor, or by handing it back to the game that opened the editor.</summary>
  private void StartPlay() {
    // Runs after SaveFirst. A standalone editor starts the game itself and minimizes while it
    // runs; an editor opened from the game writes launch files into a freshly emptied play cache
    // and ends with the Play outcome, so that Run hands the launch back.
    if(_mission == null) return;
    var name = _mission.Name;
    if(!_launch.FromGame) {
      if(_playInGame.Start(_launch.InstallRoot, name, out var refusal)) {
        // Records whether the open mission still differs from what the game will load, so that
        // EndPlayInGame knows to reopen the saved copy.
        _reloadAfterPlay = _saving.Dirty;
        _window.Minimize();
        return;
      }
      Console.Error.WriteLine($"Cannot play {name}: {refusal}");
      _saving.Tell($"Cannot play {name}: {refusal}");
      return;
    }
    string exe, failure;
    try {
      Directory.CreateDirectory(_playCache);
      ClearMissionCache(_playCache);
      exe = MissionFileLaunch.Write(_launch.ShellContent(), _launch.InstallRoot, name, _playCache, fromGame: true,
        out failure);
    } catch(Exception e) when(e is IOException or InvalidDataException or UnauthorizedAccessException) {
      exe = null;
      failure = e.Message;
    }
    if(exe == null) {
      Console.Error.WriteLine($"Cannot play {name}: {failure}");
      _saving.Tell($"Cannot play {name}: {failure}");
      return;
    }
    // Kept for Run, which returns it only alongside EditorExit.Play.
    _play = new EditorPlay(name, new ShellLaunch(exe, _installData));
    Close(EditorExit.Play);
  }

  /// <summary>Brings the editor back after its game, and reopens the saved copy when that is different from the open one.</summary>
  private void EndPlayInGame(int exitCode) {
    // Runs when the game started beside the editor exits; a non-zero exit code is reported to the
    // user through the saving dialog.
    _window.Raise();
    if(_reloadAfterPlay && _mission != null) QueueLoad(_mission.Name);
    _reloadAfterPlay = false;
    if(exitCode != 0)
      _saving.Tell($"The game ended with code {exitCode}, so it did not play the mission to its end. Its log, " +
        "brirator.log in %LOCALAPPDATA%\\Brirator, says why.");
  }

  /// <summary>The group the selection is or belongs to, when what the toolbox adds can join it.</summary>
  private static short? JoinableGroup(EditorMission mission) {
    // A selected group is used directly; a selected object leads to the group of its planned
    // entry. Flyer and ground groups always qualify, HERC groups only when they are not a squad,
    // and anything else yields null.
    var index = mission.Index;
    PlannedGroup group = mission.Selection.Current switch {
      GroupSelection { Guid: var tactical } => index.Group(tactical),
      ObjectSelection { Row: var row, Guid: var guid } => index.Plan.Object(new ObjectKey(row, guid)) is { } added ? index.Group(added.Group) : null,
      _ => null,
    };
    return group is { Kind: MissionUnitKind.FlyerGroup or MissionUnitKind.GroundGroup }
      or { Kind: MissionUnitKind.HercGroup, IsSquad: false } ? group.Guid : null;
  }

  /// <summary>
  /// Each unit kind asks its own adder; a base never joins, and any other kind goes to the
  /// structure placer.
  /// </summary>
  private static string WhyNotJoin(EditorMission mission, short group, ToolboxKind kind) => kind switch {
    ToolboxKind.Herc => mission.Hercs.WhyNotJoin(group),
    ToolboxKind.Flyer => mission.Flyers.WhyNotJoin(group),
    ToolboxKind.Vehicle => mission.Vehicles.WhyNotJoin(group),
    ToolboxKind.Base => "A base starts a group of its own.",
    _ => mission.Placer.WhyNotJoin(group),
  };

  private void RunEditRequests(EditorMission mission) {
    // Both requests are taken before the drag check, so an undo or redo chosen while dragging is
    // not carried over to a later frame.
    var delete = mission.Deleter.TakeRequest();
    var historyStep = _pendingStep;
    _pendingStep = null;
    // Held while anything is being dragged, because deleting or stepping back would reorder the very records the drag is read from.
    if(mission.Dragging) return;
    if(delete != null) {
      // The name is looked up before the delete, while the object's key still resolves.
      string name = mission.Index.KeyOf(delete) is { } key ? mission.Names.Object(key).Full : "the object";
      if(mission.Deleter.Delete(delete) is { } refusal) Console.Error.WriteLine($"Cannot delete {name}: {refusal}");
    }
    // The editors run in this fixed order, each applying the request it holds; undo and redo come
    // last, after them.
    mission.GroupDeleter.RunRequest();
    mission.Members.RunRequest();
    mission.Fitter.RunRequest();
    mission.Types.RunRequest();
    mission.StartingConditions.RunRequest();
    mission.RadarSettings.RunRequest();
    mission.Headings.RunRequest();
    mission.Pads.RunRequest();
    mission.Formations.RunRequest();
    mission.Placer.RunRequest();
    mission.Hercs.RunRequest();
    mission.Flyers.RunRequest();
    mission.Squad.RunRequest();
    mission.Theater.RunRequest();
    mission.Terrain.RunRequest();
    mission.Sculptor.RunRequest();
    mission.SquadTargetHandling.RunRequest();
    mission.PlayableIn.RunRequest();
    mission.About.RunRequest();
    mission.Routes.RunRequest();
    mission.Areas.RunRequest();
    mission.Orders.RunRequest();
    mission.Actions.RunRequest();
    mission.Timers.RunRequest();
    mission.Conditions.RunRequest();
    mission.TableEditor.RunRequest();
    mission.Presence.RunRequest();
    mission.Objectives.RunRequest();
    mission.Texts.RunRequest();
    mission.Debrief.RunRequest();
    mission.Placing.RunRequest();
    mission.AreaPlacing.RunRequest();
    mission.UnusedPoints.RunRequest();
    switch(historyStep) {
      case true: mission.History.Undo(); break;
      case false: mission.History.Redo(); break;
    }
  }

  // What the drag in progress would leave on the ground.
  private void UpdateDropPreview(EditorMission mission) {
    ToolboxDrag? drag = _toolbox.Drag;
    // There is no ground, and so nothing to preview, when there is no drag, the drag is over a
    // panel, or there is no mouse.
    var ground = drag == null || _toolbox.DragOverPanel || _mouse == null
      ? null : mission.Picker.GroundAt(_camera, _padPointer.PositionOf(_mouse), Viewport);
    _dropPreview?.Update(drag, ground);
  }

  // A drop lands where released; a double-click lands at the middle of the view, or under the camera when no ground is there.
  private void AddFromToolbox(ToolboxRequest request) {
    // Nothing is added during a drag. At the pointer, a missing mouse falls back to the middle of
    // the view; away from the pointer, a view with no ground in the middle falls back to the point
    // under the camera at height 0.
    if(_mission == null || _mission.Dragging) return;
    var picker = _mission.Picker;
    var ground = request.AtPointer
      ? picker.GroundAt(_camera, _mouse != null ? _padPointer.PositionOf(_mouse) : Viewport / 2f, Viewport)
      : picker.GroundAt(_camera, Viewport / 2f, Viewport) ?? new Vec3i((int)_editorCamera.WorldPosition.X, (int)_editorCamera.WorldPosition.Y, 0);
    // The adder's returned text becomes the toolbox status; an add at the pointer with no ground
    // below it reports that instead.
    _toolbox.Status = ground is { } at
      ? request.Kind switch {
        ToolboxKind.Herc => _mission.Hercs.Add(request.TypeIndex, request.Side, at.X, at.Y, request.Group),
        ToolboxKind.Flyer => _mission.Flyers.Add(request.TypeIndex, request.Side, at.X, at.Y, request.Group),
        ToolboxKind.Vehicle => _mission.Vehicles.Add(request.TypeIndex, request.Side, at.X, at.Y, request.Group),
        ToolboxKind.Base => _mission.Placer.AddBase(BaseTemplates.All[request.TypeIndex], request.Side, at.X, at.Y),
        _ => _mission.Placer.Add(request.TypeIndex, request.Side, at.X, at.Y, request.Group),
      }
      : "There is no ground under the pointer.";
  }

  /// <summary>The mission the dialogs are asking to open, when either of them has one waiting.</summary>
  private LoadRequest TakeLoadRequest() {
    // The VOL browser is asked first, and at most one request is taken per frame.
    if(_volBrowser.TakeRequest() is { } fromVol) return new LoadRequest(fromVol, _volBrowser);
    if(_customBrowser.TakeRequest() is { } fromCustom) return new LoadRequest(fromCustom, _customBrowser);
    return null;
  }

  /// <summary>Opens one browser and closes the other.</summary>
  private void OpenBrowser(MissionBrowser browser) {
    (ReferenceEquals(browser, _volBrowser) ? _customBrowser : _volBrowser).Close();
    browser.Open();
  }

  /// <summary>
  /// Any failure is reported on the requesting browser and leaves the mission already loaded in
  /// place. Only after the zone check, the open and the editor mission all succeed is the new
  /// mission swapped in, handed to saving, its browser closed and its name remembered.
  /// </summary>
  private void LoadMission(LoadRequest request) {
    if(_gl == null || _renderer == null) return;
    var file = request.File;
    EditorMission opened;
    try {
      // Read before anything else is cleared, so a file that cannot be opened never throws away the mission still loaded.
      var terrain = CustomMissions.Zone(_launch.InstallRoot, Path.GetFileNameWithoutExtension(file), out var strays);
      // A zone check that reports stray files refuses the load before the hand-off cache is
      // touched.
      if(strays != null) {
        request.From.Failure = strays;
        Console.Error.WriteLine($"Cannot load {file}: {strays}");
        return;
      }
      // The cache is emptied only after the zone check passes, just before the open.
      ClearMissionCache();
      if(MissionOpener.Open(_launch.ShellContent(), _launch.InstallRoot, file, _missionCache,
        out var source, out var squad, out var failure) is not { } mission) {
        request.From.Failure = failure;
        Console.Error.WriteLine($"Cannot load {file}: {failure}");
        return;
      }
      opened = EditorMission.Open(_launch.SimulatorContent, mission, Path.GetFileNameWithoutExtension(file), _installData, source, squad, _launch.ShellContent,
        _cybridWeapons, _zones, _presets, _pictures);
      // A mission with no stored description gets a blank one.
      opened.About.Load(CustomMissions.About(_launch.InstallRoot, opened.Name) ?? MissionAbout.Blank);
      opened.Terrain.Load(terrain);
    } catch(Exception e) when(e is MissingHandoffFileException or InvalidDataException or IOException or UnauthorizedAccessException) {
      request.From.Failure = e.Message;
      Console.Error.WriteLine($"Cannot load {file}: {e.Message}");
      return;
    }
    // Disposes the old drawables and shows the new mission only now that loading has fully
    // succeeded.
    SwapTo(_gl, _renderer, opened);
    _saving.Mission = opened;
    request.From.Close();
    Remember(file);
  }

  // Remembers the mission last opened, so the next launch opens it again.
  private void Remember(string name) {
    if(name == null) return;
    // A bare name gains the extension, so "Alpha" is stored as "Alpha.MSN", while "alpha.msn" is
    // stored unchanged.
    var stored = name.EndsWith(".MSN", StringComparison.OrdinalIgnoreCase) ? name : name + ".MSN";
    _settings.LastMission = stored;
    // Re-read at the moment of writing, so what the panel saved since this editor opened is not dropped.
    var current = EditorSettings.Load();
    current.LastMission = stored;
    current.Save();
  }

  /// <summary>
  /// A custom map's size is its side shifted by its cell-size shift, so a side of 256 with a shift
  /// of 5 gives 8192 by 8192 on a free zone. The mission and string files are built, written to
  /// bytes and opened through the hand-off cache; a failure reaches the dialog through Refused.
  /// </summary>
  private void CreateMission(NewMissionRequest request) {
    if(_gl == null || _renderer == null) return;
    // A custom install's own map is what decides the new mission's size.
    var zone = request.OwnZone is { } own ? new ZoneChoice(_zones.FreeZone(), own.Side << own.CellSizeShift, own.Side << own.CellSizeShift) : request.Zone;
    var (file, copy) = NewMission.Build(request.Theater, zone.Zone, request.Night, zone.Width, zone.Height);
    MissionDocument source;
    MissionSquad squad;
    string failure;
    EditorMission created;
    try {
      ClearMissionCache();
      // A mission file that writes to null throws here, so it is refused like any other data
      // error.
      string opened = MissionOpener.OpenNew(_launch.ShellContent(), _launch.InstallRoot, request.Name,
        ((ByteTransformer<MissionFile>)new MissionFileTransformer()).Write(file) ?? throw new InvalidDataException("The new mission does not write."),
        ((ByteTransformer<MissionStringFile>)new MissionStringFileTransformer()).Write(copy), request.OwnZone, _missionCache, out source, out squad,
        out failure);
      // OpenNew returns null with a failure message when it refuses.
      if(opened == null) { Refused(failure); return; }
      created = EditorMission.Open(_launch.SimulatorContent, opened, request.Name, _installData, source, squad, _launch.ShellContent, _cybridWeapons, _zones, _presets, _pictures);
      created.Terrain.Load(request.OwnZone);
    } catch(Exception e) when(e is MissingHandoffFileException or InvalidDataException or IOException or UnauthorizedAccessException) {
      Refused(e.Message);
      return;
    }
    // The new mission replaces the old only after it has been opened successfully; saving treats
    // it as new, and the dialog closes.
    SwapTo(_gl, _renderer, created);
    _saving.OpenNew(created);
    _newMission.Close();
    return;

    // Clears the dialog's Creating notice and shows the reason in its place.
    void Refused(string reason) {
      _newMission.Creating = null;
      _newMission.Failure = reason;
      Console.Error.WriteLine($"Cannot create {request.Name}: {reason}");
    }
  }

  /// <summary>
  /// Disposes the previous drawables, follows the new mission's events, uploads it, and puts the
  /// camera at the mission's own position and heading.
  /// </summary>
  private void SwapTo(GL gl, SceneRenderer renderer, EditorMission opened) {
    _drawables?.Dispose();
    _mission = opened;
    Follow(opened);
    _drawables = Upload(gl, renderer, opened);
    _editorCamera.ResetTo(opened.Scene.Camera.Position, opened.Scene.Camera.Heading);
    ReportLoaded(opened);
  }

  // Empties a hand-off directory, so a mission never reads files an earlier one left there.
  private void ClearMissionCache(string directory = null) => MissionFileLaunch.ClearHandoff(directory ?? _missionCache);

  // Logs the zone and theater a loaded mission uses, and how many of its objects have no model.
  private static void ReportLoaded(EditorMission opened) => Console.WriteLine($"Mission {opened.Name}: zone {opened.Zone}, theater {opened.Theater.Theater}. " +
    $"Placed {opened.Index.Objects.Count} objects, {opened.Index.Objects.Count(placed => placed.Model == null)} without a model.");

  /// <summary>
  /// Returns the menu bar's height so that the panels and overlays below can start under it; 0 when
  /// the bar is not drawn. Undo and Redo set _pendingStep, and RunEditRequests applies it after the
  /// frame's edits.
  /// </summary>
  private float BuildMenuBar() {
    if(!ImGui.BeginMainMenuBar()) return 0f;
    if(ImGui.BeginMenu("File")) {
      bool canStart = _pendingLoad == null && _pendingNew == null && _mission?.Dragging != true;
      // A new mission starts only after unsaved changes are settled.
      if(ImGui.MenuItem("New mission...", null, false, canStart)) _saving.Leave("starting a new mission", _newMission.Open);
      if(ImGui.MenuItem("Load from VOL", null, false, _pendingLoad == null)) OpenBrowser(_volBrowser);
      if(ImGui.MenuItem("Load custom mission", null, false, _pendingLoad == null)) OpenBrowser(_customBrowser);
      ImGui.Separator();
      bool canSave = _saving.WhyNoSave == null && _mission?.Dragging != true;
      if(ImGui.MenuItem("Save", "Ctrl+S", false, canSave)) _saving.Save();
      // Each save item is followed by its own tooltip check, because the hover test applies to the
      // item just drawn.
      WhyNoSave();
      if(ImGui.MenuItem("Save As...", null, false, canSave)) _saving.SaveAs();
      WhyNoSave();
      if(ImGui.MenuItem("Export script.dat...", null, false, canSave)) _saving.Export();
      WhyNoSave();
      if(ImGui.MenuItem("Export Mission Bundle...", null, false, canSave)) _saving.ExportBundle();
      WhyNoSave();
      ImGui.Separator();
      if(ImGui.MenuItem("Back to game", null, false, _launch.FromGame))
        _saving.Leave("returning to the game", () => Close(EditorExit.BackToGame));
      ImGui.EndMenu();
    }
    if(ImGui.BeginMenu("Edit", _mission != null)) {
      // The Edit menu opens only when a mission is open, so _mission is not null inside it.
      bool free = !_mission.Dragging && !_mission.PlacingAny;
      if(ImGui.MenuItem("Undo", "Ctrl+Z", false, _mission.History.CanUndo && free)) _pendingStep = true;
      if(ImGui.MenuItem("Redo", "Ctrl+Y", false, _mission.History.CanRedo && free)) _pendingStep = false;
      ImGui.Separator();
      int unused = _mission.UnusedPoints.Count;
      if(ImGui.MenuItem($"Remove unused positions ({unused})", null, false, unused > 0 && free)) _mission.UnusedPoints.Request();
      if(ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
        ImGui.SetTooltip("Removes every position no group, object, waypoint, trigger area, order or win/lose condition stands on. " +
          "Positions picked by a random table are not removed.");
      ImGui.EndMenu();
    }
    if(ImGui.BeginMenu("View")) {
      if(ImGui.MenuItem("Top-down", "V", _editorCamera.TopDown, _mission != null)) ToggleTopDown();
      ImGui.Separator();
      // Set by any toggle or display choice, so the settings file is written at most once per
      // frame.
      bool changed = false;
      Toggle("Render Fog", _settings.RenderFog, on => _settings.RenderFog = on);
      Toggle("Ground Grid", _settings.ShowGrid, on => _settings.ShowGrid = on);
      ImGui.Separator();
      Toggle("Trigger Areas", _settings.ShowTriggerAreas, on => _settings.ShowTriggerAreas = on);
      Toggle("Routes", _settings.ShowRoutes, on => _settings.ShowRoutes = on);
      Toggle("Play Area", _settings.ShowMissionBox, on => _settings.ShowMissionBox = on);
      Toggle("Base Pads", _settings.ShowBasePads, on => _settings.ShowBasePads = on);
      Toggle("Team Circles", _settings.ShowTeamCircles, on => _settings.ShowTeamCircles = on);
      if(ImGui.BeginMenu("Waiting Groups")) {
        foreach(var display in Enum.GetValues<WaitingGroupDisplay>()) {
          if(!ImGui.MenuItem(display.ToString(), null, _settings.WaitingGroups == display)) continue;
          _settings.WaitingGroups = display;
          changed = true;
        }
        ImGui.EndMenu();
      }
      if(changed) _settings.Save();
      ImGui.EndMenu();

      void Toggle(string label, bool value, Action<bool> set) {
        // With the value passed by reference, MenuItem flips it when clicked, and the new value is
        // stored through the setter.
        if(!ImGui.MenuItem(label, null, ref value)) return;
        set(value);
        changed = true;
      }
    }
    if(ImGui.BeginMenu("Mission Settings", _mission != null)) {
      if(ImGui.MenuItem("General")) _mission.Settings.Open();
      if(ImGui.MenuItem("Terrain")) _mission.TerrainWindow.Open();
      ImGui.EndMenu();
    }
    if(ImGui.MenuItem("Editor Settings")) _settingsPanel.Open();
    var whyNoPlay = WhyNoPlay;
    // The mission is saved, or the user is asked first, before StartPlay runs.
    if(ImGui.MenuItem("Play", null, false, whyNoPlay == null)) _saving.SaveFirst("playing it", StartPlay);
    if(whyNoPlay != null && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled)) ImGui.SetTooltip(whyNoPlay);
    if(ImGui.MenuItem("Help")) _help.Open();
    // Read before the bar ends, so it is the height of the menu bar window.
    float height = ImGui.GetWindowSize().Y;
    ImGui.EndMainMenuBar();
    return height;
  }

  // Explains a disabled save item while it is hovered.
  private void WhyNoSave() {
    var reason = _saving.WhyNoSave;
    if(reason != null && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled)) ImGui.SetTooltip(reason);
  }

  /// <summary>
  /// The file to open and the browser that gets its Loading and Failure notices and closes on
  /// success.
  /// </summary>
  private sealed record LoadRequest(string File, MissionBrowser From);

  /// <summary>
  /// Every mission the browsers can list: the install's archived missions, the saved ones, and those a custom
  /// install names.
  /// </summary>
  private static IReadOnlyList<BrowsedMission> Browsable(EditorLaunch launch) =>
    MissionBrowser.Merge(MissionFileLaunch.List(launch.ShellContent()), SavedMissions.List(launch.InstallRoot),
      CustomMissions.IncludedNames().Select(name => name + ".MSN"));

  /// <summary>
  /// Unscaled pixel sizes for the compass and the panel column, passed through ScaledImGui.Scaled
  /// before use.
  /// </summary>
  private const float CompassSize = 108f;
  private const float CompassMargin = 12f;
  private const float StackWidth = 360f;
}
