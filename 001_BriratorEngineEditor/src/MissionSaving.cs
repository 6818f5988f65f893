using System.Numerics;
using Brirator.Engine.Content;
using Brirator.Engine.Platform;
using Brirator.Engine.Shell;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform;
using DorbeVia.Core.Io.Transform.Common;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// What happens to a mission: saved into the install, exported as a bundle or as the files
/// the engine runs, and asked about when it has unsaved changes. The panel draws everything
/// that asks; Save keeps its name and folder, Save As takes a new name and writes a sibling,
/// and Export writes the generator's output into a folder for Brirator.Engine.Host or DBSIM
/// to run, which never touches the install.
/// </summary>
/// <remarks>
/// One panel owns all the prompts so the menus and the toolbar cannot disagree about what is
/// happening, and so the unsaved-changes question cannot be asked twice at once. The flow
/// checks first and only asks about names once those have been settled.
/// </remarks>
internal sealed partial class MissionSaving
{
    /// <summary>
    /// Scaled by ScaledImGui before use; the height is left at 0 so each prompt fits its contents.
    /// </summary>
    private const float PanelWidth = 460f;
    private const int ListedFindings = 6;

    private static readonly Vector4 ProblemColor = new(1f, 0.45f, 0.4f, 1f);

    private readonly string _installRoot;
    private readonly Func<GameContent> _shellContent;
    private readonly string _handoffDirectory;

    private EditorMission? _mission;

    private Prompt _prompt;
    /// <summary>
    /// Whether ImGui has been told to open the popup for the current prompt; Show and Close clear
    /// it so the next Draw opens the popup again.
    /// </summary>
    private bool _raised;
    private IReadOnlyList<string> _findings = Array.Empty<string>();
    private string _message = "";
    private SaveRequest? _request;
    private Action? _leaving;

    private bool _leavingDiscards;
    private string _typedName = "";
    private string _typedFolder = "";
    private string? _typedProblem;

    public MissionSaving(string installRoot, Func<GameContent> shellContent, string handoffDirectory)
    {
        _installRoot = installRoot;
        _shellContent = shellContent;
        _handoffDirectory = handoffDirectory;
        _bundleFolder = CustomMissions.Folder(installRoot);
    }

    /// <summary>
    /// Asks for a folder and what the mission says about itself, then writes the mission
    /// there as a single .hcm bundle, its zone names included.
    /// </summary>
    public void ExportBundle()
    {
        if (WhyNoSave != null)
        {
            return;
        }

        // A bundle needs a date. When the mission's own date is empty, today's is filled in;
        // otherwise the mission's About is used as it stands.
        _bundleAbout = _mission!.About.About is { Date.Length: > 0 } about
            ? about
            : _mission.About.About with { Date = MissionAboutFields.Today };

        // Clearing the cached folder makes the bundle prompt check again whether the folder
        // already holds the file.
        _bundleTarget = ("", null);

        _typedProblem = null;
        Show(Prompt.BundleFolder);
    }

    /// <summary>
    /// Fires once a Save has written the mission's files.
    /// </summary>
    public event Action? Saved;

    /// <summary>The open mission; setting it counts it as saved.</summary>
    public EditorMission? Mission
    {
        get => _mission;
        set
        {
            _mission = value;
            // A null mission is simply stored, with no history to mark.
            _mission?.History.MarkSaved();
        }
    }

    /// <summary>
    /// Opens a mission that has not been saved yet.
    /// </summary>
    public void OpenNew(EditorMission mission)
    {
        Mission = mission;
        // This runs after the setter has marked the mission saved, so it ends up counted as never
        // saved.
        mission.History.MarkNeverSaved();
    }

    public bool IsOpen => _prompt != Prompt.None;

    public bool Dirty => _mission?.History.Dirty ?? false;

    public string? WhyNoSave => _mission == null ? "No mission is open." : null;

    /// <summary>Writes .MSN and its text into the install under the current name.</summary>
    public void Save()
    {
        if (WhyNoSave != null)
        {
            return;
        }

        // A plain Save keeps the current name and is not a Save As, so it is never asked about
        // replacing a saved mission.
        Continue(new SaveRequest(_mission!.Name, false, null));
    }

    public void SaveAs()
    {
        if (WhyNoSave != null)
        {
            return;
        }

        _typedName = _mission!.Name;
        _typedProblem = null;
        Show(Prompt.SaveAsName);
    }

    /// <summary>Writes the script handoff into a folder the player chooses.</summary>
    public void Export()
    {
        if (WhyNoSave != null)
        {
            return;
        }

        _typedProblem = null;
        Show(Prompt.ExportFolder);
    }

    /// <summary>
    /// Asks before <paramref name="proceed"/> throws <paramref name="what"/> away, or runs it
    /// at once when nothing has changed, so New and Open can call this without checking
    /// Dirty themselves. Save keeps the mission, Discard lets it go, Cancel leaves things how
    /// they are.
    /// </summary>
    /// <returns>Whether it ran now; <paramref name="proceed"/> runs later if not.</returns>
    public bool Leave(string what, Action proceed) => Ask(what, proceed, discards: true);

    /// <summary>
    /// Like <see cref="Leave"/>, but a mission that has never been saved is offered only
    /// Save and Cancel.
    /// </summary>
    /// <returns>Whether it ran now; <paramref name="proceed"/> runs later if not.</returns>
    public bool SaveFirst(string what, Action proceed) =>
        Ask(what, proceed, discards: _mission?.History.NeverSaved != true);

    private bool Ask(string what, Action proceed, bool discards)
    {
        // With nothing changed, or with no mission open, proceed runs at once and no prompt
        // appears.
        if (!Dirty)
        {
            proceed();
            return true;
        }

        // Only one pending leave is held; a later Ask replaces the stored action and its wording.
        _leaving = proceed;
        _leavingWhat = what;
        _leavingDiscards = discards;

        // The Unsaved prompt starts its own request, so no earlier request is carried into it.
        _request = null;
        Show(Prompt.Unsaved);
        return false;
    }

    /// <summary>
    /// Shows a message with an OK button.
    /// </summary>
    public void Tell(string message) => ShowMessage(message);

    /// <summary>
    /// One save as it moves through the prompts. Checked and NameConfirmed are set as each step is
    /// passed, so resuming after a confirmation skips what was already asked. Then runs only after
    /// the files have been written.
    /// </summary>
    private sealed class SaveRequest
    {
        public SaveRequest(string name, bool saveAs, Action? then)
        {
            Name = name;
            SaveAs = saveAs;
            Then = then;
        }

        public string Name { get; }

        public bool SaveAs { get; }

        public Action? Then { get; }

        public bool Checked { get; set; }

        public bool NameConfirmed { get; set; }
    }

    private enum Prompt
    {
        None,
        Unsaved,
        SaveAsName,
        Findings,
        Override,
        Replace,
        ExportFolder,
        BundleFolder,
        Message,
    }
}
