using System.Numerics;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Text helpers for the editor's ImGui panels: wrapped, muted and problem text,
/// tooltips, and labels cut down to the drawn width they are given.
/// </summary>
internal static class EditorText
{
    private static readonly Vector4 NoteColor = new(0.68f, 0.68f, 0.68f, 1f);
    private static readonly Vector4 ProblemColor = new(1f, 0.27f, 0.20f, 1f);
    private static readonly Vector4 ProblemFieldColor = new(0.36f, 0.20f, 0.20f, 1f);
    private static readonly Vector4 ProblemFieldHoveredColor = new(0.44f, 0.25f, 0.25f, 1f);

    /// <summary>The font that picks a name or a line of copy out from its context; when
    /// there is none, the current font is used.</summary>
    public static Func<ImFontPtr?>? BoldFont { get; set; }

    public static void Emphasis(string text)
    {
        var font = BoldFont?.Invoke();
        if (font is { } bold) ImGui.PushFont(bold);
        Wrapped(text);
        // Pops only when a font was pushed, keeping ImGui's font stack balanced.
        if (font is not null) ImGui.PopFont();
    }

    /// <summary>
    /// ImGui treats the text as a printf-style format, so each % is doubled: "50%" becomes "50%%"
    /// and draws as "50%".
    /// </summary>
    public static void Wrapped(string text)
        => ImGui.TextWrapped(text.Replace("%", "%%"));

    /// <summary>What a label gives up of a sized button's width — its glyphs, frame, and
    /// padding — so that what is asked of the parent is what shows.</summary>
    public static float ButtonRoom(string label)
    {
        var style = ImGui.GetStyle();
        // Item spacing is counted for the gap before the next item on the row.
        return ImGui.CalcTextSize(label).X + style.FramePadding.X * 2 + style.ItemSpacing.X;
    }

    /// <summary>The width a line asks of its parent when it is not to wrap.</summary>
    public static float TextRoom(string text)
        => ImGui.CalcTextSize(text).X;

    /// <summary>The room the output of <see cref="After"/> should ask of its parent:
    /// its own width, but no more than half of what is left.</summary>
    public static float AfterRoom(string text)
        => MathF.Min(TextRoom(text), ImGui.GetContentRegionAvail().X / 2f);

    /// <summary>A word or two laid up against the previous text on the row — the name
    /// beside a number's, the copy beside a speaker's — where <see cref="Wrapped"/> on
    /// its own would take the line.</summary>
    public static void After(string text)
    {
        // Zero spacing, so the text starts right where the previous item ended.
        ImGui.SameLine(0, 0);
        Wrapped(text);
    }

    /// <summary>A combo whose preview label is cut to fit the field; when it was cut,
    /// the whole value shows as a tooltip while the closed combo is hovered.</summary>
    public static bool BeginCombo(string id, string preview, ImGuiComboFlags flags = ImGuiComboFlags.None)
    {
        var style = ImGui.GetStyle();
        // The arrow button is a square one frame height wide; with NoArrowButton there is none to
        // subtract.
        var arrow = (flags & ImGuiComboFlags.NoArrowButton) != 0 ? 0 : ImGui.GetFrameHeight();
        // An item width of 200, a frame height of 20 and padding of 4 leave 200 - 20 - 8 = 172 for
        // the preview.
        var fit = NameText.Fit(preview, ImGui.CalcItemWidth() - arrow - style.FramePadding.X * 2);
        var open = ImGui.BeginCombo(id, fit, flags);

        // fit differs from preview only when the text was cut, so an uncut label gets no tooltip.
        if (!open && fit != preview && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
            ImGui.SetTooltip(preview.Replace("%", "%%"));

        return open;
    }

    public static void Reason(string? reason, string lead = "")
    {
        if (reason is not null)
            Note(lead + reason);
    }

    /// <summary>Secondary text under a control — how it is to be used, or a hint when
    /// there is nothing to use it with.</summary>
    public static void Note(string text)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, NoteColor);
        Wrapped(text);
        ImGui.PopStyleColor();
    }

    /// <summary>A fuller description of a control's own label, shown when it is hovered.</summary>
    public static void Tooltip(string? text)
    {
        if (text is null || !ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
            return;

        // Wrapped at thirty times the font size, so a paragraph of help reads as one window.
        ImGui.BeginTooltip();
        ImGui.PushTextWrapPos(ImGui.GetFontSize() * 30);
        // TextUnformatted draws the text as is, so % needs no escaping here.
        ImGui.TextUnformatted(text);
        ImGui.PopTextWrapPos();
        ImGui.EndTooltip();
    }

    public static void Problem(string text)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, ProblemColor);
        Wrapped(text);
        ImGui.PopStyleColor();
    }

    public static void PushProblemField()
    {
        ImGui.PushStyleColor(ImGuiCol.FrameBg, ProblemFieldColor);
        ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, ProblemFieldHoveredColor);
        ImGui.PushStyleColor(ImGuiCol.FrameBgActive, ProblemFieldHoveredColor);
    }

    /// <summary>
    /// Pops the three colours PushProblemField pushes, so the two must be called in pairs.
    /// </summary>
    public static void PopProblemField()
        => ImGui.PopStyleColor(3);

    /// <summary>
    /// A selectable row whose label wraps at the edge of the panel: the selectable
    /// underneath holds the highlight and the click, and the text is drawn over it,
    /// where ImGui's own selectable does not wrap its label.
    /// <para>The height it reserves is that of the wrapped lines.</para>
    /// </summary>
    public static bool WrappedSelectable(
        string text, string id, bool selected, ImGuiSelectableFlags flags = ImGuiSelectableFlags.None)
    {
        var room = ImGui.GetContentRegionAvail().X;
        var top = ImGui.GetCursorScreenPos();
        // Measured at the same wrap width the text is drawn at below, so the row is as tall as its
        // lines.
        var height = ImGui.CalcTextSize(text, false, room).Y;
        var clicked = ImGui.Selectable("##" + id, selected, flags, new Vector2(0, height));
        var afterSelectable = ImGui.GetCursorScreenPos();

        ImGui.SetCursorScreenPos(top);
        // The wrap position is in window coordinates: the cursor's x plus the measured room.
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + room);
        ImGui.TextUnformatted(text);
        ImGui.PopTextWrapPos();
        // Back to where the selectable ended, so the next item lays out below the reserved height.
        ImGui.SetCursorScreenPos(afterSelectable);

        return clicked;
    }
}
