using System.Numerics;
using Brirator.Engine.Platform;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>One mission the browser lists. <see cref="Included"/> marks a file that comes with
/// another mission rather than one the author picked.</summary>
internal sealed record BrowsedMission(string File, bool Saved, bool InArchive, bool Included = false)
{
    /// <summary>The file, marked when a saved copy stands over a shipped or included one, or
    /// when it is only included.</summary>
    public string Label =>
        Saved && (InArchive || Included) ? $"{File} (saved)" : Included ? $"{File} (included)" : File;
}

/// <summary>The mission chooser, a window listing the missions the caller enumerates. It loads
/// nothing itself: the chosen name is handed back through <see cref="TakeRequest"/>. The list
/// is enumerated when first needed and kept until <see cref="Refresh"/>.</summary>
internal sealed class MissionBrowser
{
    // Sizes before platform scaling.
    private const float PanelWidth = 320;
    /// <summary>
    /// Together with PanelWidth, this goes through ScaledImGui.Scaled before use.
    /// </summary>
    private const float ListHeight = 420;

    private static readonly Vector4 FailureColor = new(1.0f, 0.45f, 0.4f, 1.0f);

    private readonly string _title;
    private readonly string _none;
    private readonly Func<IReadOnlyList<BrowsedMission>> _listMissions;

    private IReadOnlyList<BrowsedMission> _missions;
    private string _highlighted;
    private string _request;
    private bool _open;

    public MissionBrowser(string title, string none, Func<IReadOnlyList<BrowsedMission>> listMissions)
    {
        _title = title;
        _none = none;
        _listMissions = listMissions;
    }

    /// <summary>Missions that come from the archive.</summary>
    public static IReadOnlyList<BrowsedMission> Archived(IEnumerable<BrowsedMission> missions) =>
        missions.Where(mission => mission.InArchive).ToList();

    /// <summary>Missions that are not in the archive.</summary>
    public static IReadOnlyList<BrowsedMission> Custom(IEnumerable<BrowsedMission> missions) =>
        missions.Where(mission => !mission.InArchive).ToList();

    /// <summary>The archived, saved and included files in one list, deduplicated by name
    /// regardless of case.</summary>
    public static IReadOnlyList<BrowsedMission> Merge(IEnumerable<string> archive, IEnumerable<string> saved, IEnumerable<string> included = null)
    {
        // Each set compares case-insensitively, so "a.msn" and "A.MSN" are one mission, and the
        // flags below find it under either spelling.
        var inArchive = new HashSet<string>(archive, StringComparer.OrdinalIgnoreCase);
        var loose = new HashSet<string>(saved, StringComparer.OrdinalIgnoreCase);
        // A null included list counts as empty.
        var comesWith = new HashSet<string>(included ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Union keeps the first spelling it meets, so an archive name's casing wins over a saved
        // or included one. The result is then sorted ignoring case.
        return inArchive.Union(loose, StringComparer.OrdinalIgnoreCase).Union(comesWith, StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
                        .Select(file => new BrowsedMission(file, loose.Contains(file), inArchive.Contains(file), comesWith.Contains(file)))
                        .ToList();
    }

    /// <summary>Finds a mission by its name, with or without the extension it is stored as.</summary>
    public static BrowsedMission Find(IEnumerable<BrowsedMission> missions, string name)
    {
        // "base" and "base.msn" both look for "base.MSN". A name with any other extension gets
        // .MSN appended after it.
        string file = Path.GetExtension(name).Equals(".MSN", StringComparison.OrdinalIgnoreCase) ? name : name + ".MSN";
        // Case is ignored, as in Merge; the first match wins.
        return missions.FirstOrDefault(mission => mission.File.Equals(file, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc cref="Find(IEnumerable{BrowsedMission}, string)"/>
    public BrowsedMission Find(string name) => Find(_missions ??= _listMissions(), name);

    /// <summary>Drops the enumeration, so the next use rescans for what changed.</summary>
    public void Refresh() => _missions = null;

    /// <summary>Set by a caller that is about to load the chosen mission, which makes the whole
    /// panel read "Loading" instead of the list. The caller clears it itself, once it knows.</summary>
    public string Loading { get; set; }

    /// <summary>Set by a caller that could not open the last chosen mission, and drawn under
    /// the list.</summary>
    public string Failure { get; set; }

    public bool IsOpen => _open;

    public void Open()
    {
        // A list kept from earlier use is reused, so reopening shows it unchanged until Refresh.
        _missions ??= _listMissions();
        _open = true;
    }

    public void Close()
    {
        _open = false;
        // The failure belongs to the last attempt, so a reopened window starts without it. The
        // highlight is kept.
        Failure = null;
    }

    /// <summary>Returns the request and clears it, so an answer arriving between two frames is
    /// delivered exactly once.</summary>
    public string TakeRequest()
    {
        string request = _request;
        _request = null;
        return request;
    }

    /// <summary>Draws the window while it is open.</summary>
    public void Draw()
    {
        if (!_open)
        {
            return;
        }

        // A height of 0 lets ImGui fit the window to its contents.
        ImGui.SetNextWindowSize(new Vector2(ScaledImGui.Scaled(PanelWidth), 0));
        // Centred only as it appears, so a move the author makes holds while it stays open.
        ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));

        bool keep = true;
        if (ImGui.Begin(_title, ref keep, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse))
        {
            if (Loading is not null)
            {
                ImGui.TextUnformatted($"Loading {Loading}...");
            }
            else
            {
                DrawList();
            }
        }
        // End is paired with Begin even when Begin returns false.
        ImGui.End();

        // A dialog mid-load keeps its place: closing it would take the failure or the
        // result of the very thing the author asked for.
        if (!keep && Loading is null)
        {
            Close();
        }
    }

    /// <summary>Draws the list and its load button.</summary>
    private void DrawList()
    {
        IReadOnlyList<BrowsedMission> missions = _missions ??= _listMissions();

        if (missions.Count == 0)
        {
            // The list box is still drawn below this message, only empty.
            ImGui.TextWrapped(_none);
        }

        if (ImGui.BeginListBox("##missions", new Vector2(-1, ScaledImGui.Scaled(ListHeight))))
        {
            foreach (BrowsedMission mission in missions)
            {
                // The highlight compares names exactly, case included.
                if (ImGui.Selectable(mission.Label, mission.File == _highlighted, ImGuiSelectableFlags.AllowDoubleClick))
                {
                    _highlighted = mission.File;
                    // The first click of a double-click has already highlighted the row; only the
                    // second asks for it.
                    if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                    {
                        Ask(mission.File);
                    }
                }
            }
            ImGui.EndListBox();
        }

        // Spans the list's width.
        bool noSelection = _highlighted is null;
        // EndDisabled must match this even when the button is pressed.
        ImGui.BeginDisabled(noSelection);
        if (ImGui.Button("Load", new Vector2(-1, 0)))
        {
            if (_highlighted is not null)
            {
                Ask(_highlighted);
            }
        }
        ImGui.EndDisabled();

        if (Failure is not null)
        {
            // Popped straight after, so only the failure text takes the colour.
            ImGui.PushStyleColor(ImGuiCol.Text, FailureColor);
            EditorText.Wrapped(Failure);
            ImGui.PopStyleColor();
        }
    }

    private void Ask(string mission)
    {
        _request = mission;
        // A new request clears the failure left by the previous one.
        Failure = null;
    }
}
