using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Platform;

namespace Brirator.Engine.Editor;

/// <summary>
/// Changes the heading an object or a group carries of its own, or clears it, and
/// records each change for undo.
/// </summary>
internal sealed class HeadingEditor
{
    /// <summary>The group table's row.</summary>
    private const int GroupRow = 16;

    private readonly MissionDocument _source;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private Func<string>? _requested;

    public HeadingEditor(MissionDocument source, EditHistory history, SceneSync sync)
    {
        _source = source;
        _history = history;
        _sync = sync;
    }

    public MissionDocument Source => _source;

    /// <summary>The refusal from the last thing asked, or nothing's.</summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// Why a heading is not the thing to change just now: the mission has no entry
    /// there at all to turn.
    /// </summary>
    public string? WhyFixed(int row, short guid)
    {
        if (_source.Layout.Entry(row, guid) is null)
        {
            return row == GroupRow ? "That group is not in the mission." : EditorToolbox.ObjectGone(row);
        }
        return null;
    }

    /// <summary>
    /// Why the heading cannot be cleared: the entry is missing, or the mission's
    /// headings refuse it.
    /// </summary>
    public string? WhyNoNone(int row, short guid)
    {
        return WhyFixed(row, guid) ?? OwnHeadings.WhyNoNone(_source, row, guid);
    }

    /// <summary>
    /// Asks for this entry to carry this heading, or none. The change is applied by
    /// <see cref="RunRequest"/>, which records it for undo; nothing happens when the
    /// heading is already the one asked for.
    /// </summary>
    public void Request(int row, short guid, short? degrees)
    {
        // Only the latest request is kept. Its checks run when RunRequest calls it, against the
        // document as it is then.
        _requested = () =>
        {
            string? refusal = WhyFixed(row, guid);
            if (refusal is not null)
            {
                return refusal;
            }
            // Asking for the heading it already has adds no edit and no undo step, and clears any
            // earlier failure.
            if (OwnHeadings.Degrees(_source, row, guid) == degrees)
            {
                return null;
            }
            MsnEdit edit;
            try
            {
                // Only an InvalidOperationException becomes the shown failure; any other exception
                // propagates out of RunRequest.
                edit = _sync.Run(() => OwnHeadings.Set(_source, row, guid, degrees));
            }
            catch (InvalidOperationException caught)
            {
                return caught.Message;
            }
            // Recorded only after the edit succeeded, so a refused change leaves no undo step.
            _history.Record(new RecordsEdit(_sync, edit));
            return null;
        };
    }

    /// <summary>Runs whichever request the field above asked for.</summary>
    public void RunRequest()
    {
        if (_requested is { } request)
        {
            // Cleared before running, so a request runs at most once, even if it throws.
            _requested = null;
            Failure = request();
        }
    }
}

/// <summary>
/// The choice of where a heading comes from, with its degree count, shared by the
/// object's editor and the group's.
/// </summary>
internal sealed class HeadingField
{
    private const int StructureRow = 14;
    private const int GroupRow = 16;

    private readonly HeadingEditor _editor;

    /// <summary>The entry whose degree count is being typed, so the field shows the draft rather than the document.</summary>
    private (int, short)? _draftFor;
    private int _draft;

    public HeadingField(HeadingEditor editor)
    {
        _editor = editor;
    }

    /// <summary>
    /// Draws an object's heading. A structure the mission holds gets the choice of its
    /// own heading or its group's; anything else only shows the way it faces.
    /// </summary>
    public void DrawObject(ObjectKey key, int facing)
    {
        if (key.Row != StructureRow || _editor.Source.Layout.Entry(key.Row, key.Guid) is null)
        {
            ImGuiNET.ImGui.Text("Heading: " + MissionText.Heading(facing));
            return;
        }
        Draw(StructureRow, key.Guid, facing, ObjectSources, "Facing " + MissionText.Heading(facing) + ": its group's heading, turned by its place in the group's formation.");
    }

    /// <summary>
    /// Draws a group's heading, with the choice of its own heading or the one its route
    /// gives it. A group the mission does not hold only shows the way it faces.
    /// </summary>
    public void DrawGroup(short guid, int facing, bool alongRoute)
    {
        if (_editor.Source.Layout.Entry(GroupRow, guid) is null)
        {
            ImGuiNET.ImGui.Text("Heading: " + MissionText.Heading(facing));
            return;
        }
        Draw(GroupRow, guid, facing, GroupSources,
            alongRoute
                ? "Facing " + MissionText.Heading(facing) + ": along its route's first leg."
                : "Facing " + MissionText.Heading(facing) + ": its first order has no route of two or more waypoints to face along.",
            "It turns the group's formation, and every member with no heading of its own.");
    }

    private void Draw(int row, short guid, int facing, string[] sources, string without, string? turns = null)
    {
        MissionDocument source = _editor.Source;
        short? current = OwnHeadings.Degrees(source, row, guid);
        string? fixedBy = _editor.WhyFixed(row, guid);
        string? noNone = _editor.WhyNoNone(row, guid);

        // Scoped by row so the object's field and the group's field keep distinct widget ids.
        ImGuiNET.ImGui.PushID("heading" + row);
        ImGuiNET.ImGui.AlignTextToFramePadding();
        ImGuiNET.ImGui.Text("Heading:");
        EditorText.Tooltip(turns);
        ImGuiNET.ImGui.SameLine();
        // Paired with the EndDisabled below, so the degree field is disabled along with the source
        // choice.
        ImGuiNET.ImGui.BeginDisabled(fixedBy is not null);
        ImGuiNET.ImGui.SetNextItemWidth(ChoiceWidth(sources));
        // Page 1 is the inherited source, shown when the entry has no heading of its own.
        int page = current is null ? 1 : 0;
        bool open = EditorText.BeginCombo("##source", sources[page], ImGuiNET.ImGuiComboFlags.None);
        if (!open)
        {
            EditorText.Tooltip(turns);
        }
        if (open)
        {
            // Choosing its own heading starts from the way it faces now.
            if (ImGuiNET.ImGui.Selectable(sources[0], page == 0) && page != 0)
            {
                _editor.Request(row, guid, DegreesOf(facing));
            }
            var flags = noNone is null ? ImGuiNET.ImGuiSelectableFlags.None : ImGuiNET.ImGuiSelectableFlags.Disabled;
            if (ImGuiNET.ImGui.Selectable(sources[1], page == 1, flags) && page != 1)
            {
                _editor.Request(row, guid, null);
            }
            // Without AllowWhenDisabled a disabled item never reports hover, and the reason would
            // not show.
            if (noNone is not null && ImGuiNET.ImGui.IsItemHovered(ImGuiNET.ImGuiHoveredFlags.AllowWhenDisabled))
            {
                ImGuiNET.ImGui.SetTooltip(noNone);
            }
            ImGuiNET.ImGui.EndCombo();
        }

        if (current is { } degrees)
        {
            ImGuiNET.ImGui.SameLine();
            DrawDegrees(row, guid, degrees);
        }
        ImGuiNET.ImGui.EndDisabled();

        if (current is null)
        {
            EditorText.Note(without);
        }
        EditorText.Reason(fixedBy);
        DrawOverrides(source, row, guid);
        EditorText.Reason(_editor.Failure);
        ImGuiNET.ImGui.PopID();
    }

    /// <summary>
    /// Draws the degree count beside its source. What is typed goes into the document
    /// only once, when the field is left.
    /// </summary>
    private void DrawDegrees(int row, short guid, short current)
    {
        // A draft typed for another entry is dropped once no field is active, so it never shows up
        // in this entry's field.
        if (_draftFor is { } pending && (pending.Item1 != row || pending.Item2 != guid) && !ImGuiNET.ImGui.IsAnyItemActive())
        {
            _draftFor = null;
        }
        int shown = _draftFor is { Item1: var drafting, Item2: var owner } && drafting == row && owner == guid
            ? _draft
            : current;
        ImGuiNET.ImGui.SetNextItemWidth(ScaledImGui.Scaled(56f));
        // Step 0 hides the step buttons. Each keystroke only updates the draft and leaves the
        // document untouched.
        if (ImGuiNET.ImGui.InputInt("##degrees", ref shown, 0, 0))
        {
            _draftFor = (row, guid);
            _draft = shown;
        }
        // Applied once, on leaving the field after an edit, and only to the entry the draft
        // belongs to.
        if (ImGuiNET.ImGui.IsItemDeactivatedAfterEdit() && _draftFor is { Item1: var draftRow, Item2: var draftGuid } && draftRow == row && draftGuid == guid)
        {
            _draftFor = null;
            // Wraps any typed whole number into 0 to 359: -90 gives 270, 720 gives 0, 365 gives 5.
            // The added 360 is needed because C#'s % keeps the sign of the left operand.
            short turned = (short)(((_draft % 360) + 360) % 360);
            if (turned != current)
            {
                _editor.Request(row, guid, turned);
            }
        }
        ImGuiNET.ImGui.SameLine();
        ImGuiNET.ImGui.Text("deg");
    }

    /// <summary>
    /// Draws the headings the mission's conditions give this entry instead, and notes
    /// that a change here leaves those alone.
    /// </summary>
    private static void DrawOverrides(MissionDocument source, int row, short guid)
    {
        IReadOnlyList<HeadingOverride> overrides = OwnHeadings.Overrides(source, row, guid);
        if (overrides.Count == 0)
        {
            return;
        }
        foreach (HeadingOverride entry in overrides)
        {
            // A condition of -1 is read as Always; any other value is looked up as a condition.
            PresenceRule rule = entry.Condition == -1
                ? PresenceRule.Always
                : PresenceRules.ReadCondition(source, entry.Condition).Rule;
            string degrees = entry.Degrees is { } carried ? $"{carried} deg" : "as it does with no heading of its own";
            EditorText.Wrapped($"It faces {degrees} {PresenceSentences.Occasion(rule)}.");
        }
        EditorText.Note("A change here does not change it in those versions.");
    }

    private static float ChoiceWidth(string[] sources) => sources.Max(label => ImGuiNET.ImGui.CalcTextSize(label).X)
        + (ImGuiNET.ImGui.GetStyle().FramePadding.X * 2f) + ImGuiNET.ImGui.GetFrameHeight();

    /// <summary>
    /// Reads the low 16 bits as a turn of 65536 units: 16384 gives 90, 32768 gives 180, and 65500
    /// rounds to 360, which the final % 360 folds to 0.
    /// </summary>
    private static short DegreesOf(int binaryAngle) => (short)(Math.Round(((binaryAngle & 0xffff) * 360.0) / 65536.0) % 360);

    private static readonly string[] ObjectSources = { "Own heading", "Group's heading" };
    private static readonly string[] GroupSources = { "Own heading", "From its route" };
}
