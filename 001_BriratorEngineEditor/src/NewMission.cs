using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using DorbeVia.Core.Data.File.Dat.Sim;
using ImGuiNET;
using Brirator.Engine.Gl;
using Brirator.Engine.Platform;

namespace Brirator.Engine.Editor;

/// <summary>What the dialog asks for: the name, the terrain, the theater and whether it is night.</summary>
internal sealed record NewMissionRequest(string Name, ZoneChoice Zone, ZoneFiles OwnZone, short Theater, bool Night);

/// <summary>
/// Creates an empty mission: its name, any terrain zone of the install or a terrain from an
/// image, and a daytime or night theater.
///
/// Create keeps the choice for the caller to take; a name already saved in the install is
/// asked about once before it is kept.
/// </summary>
internal sealed class NewMissionDialog
{
    const float PanelWidth = 640f;
    const float ListHeight = 300f;
    const float TheaterWidth = 160f;
    const float HeightmapSize = 300f;

    readonly MissionSaving _saving;
    readonly Func<IReadOnlyList<ZoneChoice>> _listZones;
    readonly Func<IReadOnlyList<string>> _listTheaters;
    readonly Func<short, GpuTexture> _heightmap;
    readonly TerrainImageForm _terrain;

    /// <summary>Empty when the install has no terrain zones.</summary>
    IReadOnlyList<ZoneChoice> _zones;

    /// <summary>Empty when the install has no theaters.</summary>
    IReadOnlyList<string> _theaters;

    bool _open;
    bool _raised;
    bool _askingReplace;

    /// <summary>The reason Create would not proceed on the name.</summary>
    string _problem;

    int _zone;
    bool _fromImage;
    int _theater;
    bool _night;
    NewMissionRequest _request;
    string _typedName = "";

    public NewMissionDialog(
        MissionSaving saving,
        Func<IReadOnlyList<ZoneChoice>> listZones,
        Func<IReadOnlyList<string>> listTheaters,
        Func<short, GpuTexture> heightmap,
        TerrainImageForm terrain)
    {
        _saving = saving;
        _listZones = listZones;
        _listTheaters = listTheaters;
        _heightmap = heightmap;
        _terrain = terrain;
    }

    /// <summary>What the caller is writing right now, if anything, so the dialog can say so.</summary>
    public string Creating { get; set; }

    /// <summary>A problem writing the mission, to keep on the fields so the name can be changed.</summary>
    public string Failure { get; set; }

    public bool IsOpen => _open;

    public void Open()
    {
        // Read on the first Open only; later opens reuse the same lists.
        _zones ??= _listZones();
        _theaters ??= _listTheaters();
        _open = true;
        // A reopened dialog keeps the typed name, zone and theater but forgets the last question
        // and problems.
        _askingReplace = false;
        _problem = null;
        Failure = null;
    }

    public void Close()
    {
        _open = false;
        Creating = null;
    }

    /// <summary>The choice Create asked for, once; null when nothing was chosen.</summary>
    public NewMissionRequest TakeRequest()
    {
        // Hands the request over once; a second call returns null until Create is chosen again.
        var request = _request;
        _request = null;
        return request;
    }

    public void Draw(IntPtr owner)
    {
        // Drawing continues for one frame after Close, so that CloseCurrentPopup runs inside the
        // modal and ImGui actually closes it.
        if (!_open && !_raised)
            return;

        // The "###new-mission" ID must match in Raise and BeginPopupModal; after ###, the ID does
        // not depend on the visible title.
        EditorModal.Raise("New mission###new-mission", ref _raised);
        ImGui.SetNextWindowSize(new Vector2(ScaledImGui.Scaled(PanelWidth + HeightmapSize), 0f));
        ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        if (!ImGui.BeginPopupModal("New mission###new-mission", ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove))
        {
            // The popup is not showing, so there is no raised popup left to close.
            _raised = false;
            return;
        }

        // A write in progress hides the replace question, and the question hides the fields.
        if (_open && Creating != null)
            ImGui.TextUnformatted("Creating " + Creating + "...");
        else if (_open && _askingReplace)
            DrawReplace();
        else if (_open)
            DrawFields(owner);

        if (!_open)
        {
            ImGui.CloseCurrentPopup();
            _raised = false;
        }

        ImGui.EndPopup();
    }

    void DrawFields(IntPtr owner)
    {
        // The lists only fill once the install is opened, which happens when the dialog does.
        var zones = _zones ?? Array.Empty<ZoneChoice>();
        var theaters = _theaters ?? Array.Empty<string>();
        var typing = false;

        // Two columns, so that neither picker pushes the other off the screen.
        if (!ImGui.BeginTable("##new-mission", 2))
            return;

        ImGui.TableSetupColumn("fields", ImGuiTableColumnFlags.WidthStretch);
        ImGui.TableSetupColumn("heightmap", ImGuiTableColumnFlags.WidthFixed,
            ScaledImGui.Scaled(HeightmapSize));

        ImGui.TableNextColumn();
        ImGui.TextWrapped("Name: up to 8 letters, digits or _. "
            + "File > Save writes it into the install as MSN\\<name>"
            + ".MSN.");

        // Asked for once, when it appears.
        if (ImGui.IsWindowAppearing())
            ImGui.SetKeyboardFocusHere();

        ImGui.SetNextItemWidth(-1f);
        var nameInvalid = _problem != null;
        if (nameInvalid)
            EditorText.PushProblemField();
        // The buffer allows 32 bytes; the 8-character rule is checked only on Create.
        typing = ImGui.InputText("##name", ref _typedName, 32,
            ImGuiInputTextFlags.EnterReturnsTrue);
        if (nameInvalid)
            EditorText.PopProblemField();
        Spacer();

        ImGui.TextUnformatted("Terrain:");
        if (ImGui.RadioButton("Vanilla zone", !_fromImage))
            _fromImage = false;
        ImGui.SameLine();
        if (ImGui.RadioButton("From an image", _fromImage))
            _fromImage = true;

        if (_fromImage)
            _terrain.Draw(owner);
        else if (zones.Count == 0)
            ImGui.TextWrapped("The install has no terrain zones.");
        else if (ImGui.BeginListBox("##zones", new Vector2(-1f, ScaledImGui.Scaled(ListHeight))))
        {
            for (int i = 0; i < zones.Count; i++)
            {
                if (EditorText.WrappedSelectable(zones[i].Label, $"zone{i}", i == _zone))
                    _zone = i;
            }
            ImGui.EndListBox();
        }
        Spacer();

        ImGui.AlignTextToFramePadding();
        ImGui.TextUnformatted("Theater:");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(ScaledImGui.Scaled(TheaterWidth));
        // When the theater list is shorter than the index, the number itself is shown, e.g. "3".
        if (EditorText.BeginCombo("##theater", _theater < theaters.Count ? theaters[_theater] : $"{_theater}"))
        {
            for (int i = 0; i < theaters.Count; i++)
            {
                if (ImGui.Selectable(theaters[i], i == _theater))
                    _theater = i;
            }
            ImGui.EndCombo();
        }

        ImGui.SameLine();
        if (ImGui.RadioButton("Day", !_night))
            _night = false;
        ImGui.SameLine();
        if (ImGui.RadioButton("Night", _night))
            _night = true;
        Spacer();

        ImGui.TextWrapped("The mission is the player's HERC alone, with one waypoint to reach.");

        Problem(_problem);
        Problem(Failure);

        ImGui.TableNextColumn();
        if (_fromImage)
        {
            _terrain.DrawPicture(ImGui.GetContentRegionAvail().X);
        }
        else if (zones.Count > 0)
        {
            // The clamp keeps a stale index in range, e.g. _zone 5 with three zones shows zone
            // index 2.
            DrawHeightmap(zones[Math.Clamp(_zone, 0, zones.Count - 1)].Zone);
        }

        ImGui.EndTable();

        Spacer();
        var picked = Buttons("Create", "Cancel");
        // Enter in the name field counts as Create. Nothing happens without a terrain source,
        // meaning image mode is off and the install lists no zones.
        if ((picked == 0 || typing) && (_fromImage || zones.Count > 0))
        {
            // Asked once, on Create, and kept over the fields.
            var name = _typedName.Trim().ToUpperInvariant();
            _problem = _saving.WhyNotNewName(name);
            // Each attempt drops the last write failure, so only the current name's problems show.
            Failure = null;
            // A missing image is asked for before anything else, but the name problem set above
            // still shows on the field.
            if (_fromImage && !_terrain.HasImage)
                _terrain.AskForImage();
            else if (_problem != null)
            { }
            // A mission already in the install asks once, before being drawn over.
            else if (_saving.HasSaved(name))
                _askingReplace = true;
            else
                Ask(name);
        }
        else if (picked == 1 || ImGui.IsKeyPressed(ImGuiKey.Escape))
        {
            Close();
        }
    }

    /// <summary>Asked when the name is that of a mission already in the install.</summary>
    void DrawReplace()
    {
        // Trimmed and upper-cased, as the caller will take it, so the wording matches the name.
        var name = _typedName.Trim().ToUpperInvariant();
        ImGui.TextWrapped(_saving.ReplaceQuestion(name) + " It is replaced when the new mission is saved.");
        Spacer();

        switch (Buttons("Replace", "Cancel"))
        {
            // The request is kept and the fields return afterwards unless Creating is set.
            case 0: _askingReplace = false; Ask(name); break;
            case 1: _askingReplace = false; break;
            // Escape cancels only the question and goes back to the fields.
            default: if (ImGui.IsKeyPressed(ImGuiKey.Escape)) _askingReplace = false; break;
        }
    }

    void DrawHeightmap(short zone)
    {
        var gpu = _heightmap(zone);
        if (gpu == null)
        {
            ImGui.TextWrapped($"Zone {zone}'s heightmap could not be read.");
            return;
        }

        // Fits the longer side to the column width, e.g. 256×128 in 300 px gives scale about 1.17
        // and draws 300×150.
        var scale = ImGui.GetContentRegionAvail().X / Math.Max(gpu.Width, gpu.Height);
        var tint = ImGui.GetStyle().Colors[(int)ImGuiCol.Border];
        // Vector4.One leaves the texels untinted; the style's border colour is passed as the
        // outline colour.
        ImGui.Image((IntPtr)gpu.Handle, new Vector2(gpu.Width * scale, gpu.Height * scale),
            Vector2.Zero, Vector2.One, Vector4.One, tint);
        ImGui.TextWrapped("Higher ground is lighter.");
    }

    /// <summary>Keeps what was asked for, for the caller to take.</summary>
    void Ask(string name)
    {
        // In zone mode this is only reached with at least one zone, because Create is ignored
        // otherwise; with an empty list Math.Clamp would get a max of -1 and throw.
        var zones = _zones;
        // The theater index is narrowed to short for the request.
        _request = _fromImage
            ? new NewMissionRequest(name, null, _terrain.Zone, (short)_theater, _night)
            : new NewMissionRequest(name, zones[Math.Clamp(_zone, 0, zones.Count - 1)], null, (short)_theater, _night);
    }

    static void Problem(string problem)
    {
        if (problem != null)
            EditorText.Problem(problem);
    }

    /// <summary>
    /// Returns the index of the clicked button, or -1 when none was clicked this frame.
    /// </summary>
    static int Buttons(params string[] labels)
    {
        int picked = -1;
        for (int i = 0; i < labels.Length; i++)
        {
            if (i > 0)
                ImGui.SameLine();
            if (ImGui.Button(labels[i], new Vector2(ScaledImGui.Scaled(110f), 0f)))
                picked = i;
        }
        return picked;
    }

    static void Spacer() => ImGui.Dummy(new Vector2(0f, ScaledImGui.Scaled(6f)));
}

/// <summary>What deleting a group's members would drop a reference to.</summary>
internal sealed record DeleteNamers(
    IReadOnlyList<int> Objectives,
    IReadOnlyList<short> Triggers,
    IReadOnlyList<EndsOrder> Orders,
    int Templates,
    int UnrunOrders)
{
    public static DeleteNamers None { get; } = new(
        Array.Empty<int>(), Array.Empty<short>(), Array.Empty<EndsOrder>(), 0, 0);

    public bool Any => Objectives.Count > 0 || Triggers.Count > 0 || Orders.Count > 0
        || Templates > 0 || UnrunOrders > 0;
}

/// <summary>Why a deletion would leave references behind.</summary>
internal sealed record DeleteBlockers(
    string Fixed,
    DeleteNamers Object,
    IReadOnlyList<short> OwnTriggers,
    IReadOnlyList<(short Trigger, DeleteNamers Namers)> RemovedGroups)
{
    /// <summary>True when the deletion would leave nothing behind.</summary>
    public bool None => Fixed == null && !Object.Any && OwnTriggers.Count == 0
        && RemovedGroups.All(group => !group.Namers.Any);

    /// <summary>
    /// Only the fixed reason is given, so the result is never None while the reason is non-null.
    /// </summary>
    public static DeleteBlockers Because(string reason) =>
        new(reason, DeleteNamers.None, Array.Empty<short>(), Array.Empty<(short Trigger, DeleteNamers Namers)>());
}
