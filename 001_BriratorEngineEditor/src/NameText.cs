using System.Numerics;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Draws names that fit: cut to the room they are given with "...".
/// ImGui.NET draws whatever string is handed to it, it does not cut it, so every caption goes through here.
/// </summary>
internal static class NameText
{
    /// <summary>The longest prefix of a name that still fits the width, marked with "..." wherever the rest of it goes.</summary>
    public static string Fit(string text, float width)
    {
        if (ImGui.CalcTextSize(text).X <= width)
        {
            return text;
        }

        int length = text.Length;
        // The marker is measured together with the prefix because it takes room too. The loop
        // drops one character per pass; at zero characters "..." is returned even where it alone
        // is wider than the width.
        while (length > 0 && ImGui.CalcTextSize(text[..length] + "...").X > width)
        {
            length--;
        }

        // Trailing spaces go before the marker is added, so "Alpha Bravo" cut after the space
        // reads "Alpha...". The trimmed text is never wider than the one measured.
        return text[..length].TrimEnd() + "...";
    }

    /// <summary>
    /// The name's text cut to leave room for its number, which is drawn after it; where it has no number, the
    /// text alone cut to the width.
    /// </summary>
    public static string FitText(RecordName name, float width)
    {
        string? number = name.Number;
        if (number is null)
        {
            return Fit(name.Text, width);
        }

        // This reserve matches the inner spacing Number puts before the number on the same line.
        float room = ImGui.CalcTextSize(number).X + ImGui.GetStyle().ItemInnerSpacing.X;
        // The width is never narrower than "M...", so a wide number still leaves room for one
        // letter and the marker.
        return Fit(name.Text, MathF.Max(width - room, ImGui.CalcTextSize("M...").X));
    }

    /// <summary>The cut text and its number as one string; the text alone where it has no number.</summary>
    public static string Fit(RecordName name, float width)
    {
        string shown = FitText(name, width);
        return name.Number is { } number ? shown + " " + number : shown;
    }

    /// <summary>The name within the room left beside whatever sits after it on the line, the number marked off in its own colour.</summary>
    public static void Draw(RecordName name, float reserve = 0f)
    {
        string shown = FitText(name, ImGui.GetContentRegionAvail().X - reserve);
        ImGui.TextUnformatted(shown);
        Hover(name, shown);
        Number(name);
    }

    /// <summary>
    /// A selectable whose caption is cut and marked off: the click target is drawn first, then the caption and
    /// its number over it. The width defaults to the room left on the line.
    /// </summary>
    public static bool Selectable(RecordName name, string id, bool selected, float? width = null, ImGuiSelectableFlags flags = ImGuiSelectableFlags.None)
    {
        float room = width ?? ImGui.GetContentRegionAvail().X;
        string shown = FitText(name, room);
        Vector2 origin = ImGui.GetCursorScreenPos();
        bool clicked = ImGui.Selectable("##" + id, selected, flags, new Vector2(room, 0));
        // Hover is read before the caption is drawn, because IsItemHovered asks about the last
        // item, which the caption text would become.
        bool hovered = ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled);
        Vector2 after = ImGui.GetCursorScreenPos();
        // The caption is drawn over the selectable. The cursor then goes back to where the
        // selectable left it, so the next item lays out after the selectable.
        ImGui.SetCursorScreenPos(origin);
        ImGui.BeginDisabled((flags & ImGuiSelectableFlags.Disabled) != 0);
        ImGui.TextUnformatted(shown);
        ImGui.EndDisabled();
        Number(name);
        ImGui.SetCursorScreenPos(after);
        if (hovered && shown != name.Text)
        {
            ImGui.SetTooltip(name.Full);
        }

        return clicked;
    }

    /// <summary>
    /// A combo whose preview is cut to fit, its popup at least a scaled minimum width and at most twelve rows tall.
    /// </summary>
    public static bool BeginCombo(string id, RecordName name)
    {
        ImGuiStylePtr style = ImGui.GetStyle();
        float room = ImGui.CalcItemWidth();
        // The preview loses the arrow button, one frame height wide, and the frame padding on both
        // sides.
        string shown = Fit(name, room - ImGui.GetFrameHeight() - (style.FramePadding.X * 2));
        float popup = MathF.Max(room, Platform.ScaledImGui.Scaled(388f));
        float height = ImGui.GetTextLineHeightWithSpacing() * 12 + (style.WindowPadding.Y * 2);
        // This must come before BeginCombo so the constraints apply to its popup.
        ImGui.SetNextWindowSizeConstraints(new Vector2(popup, 0), new Vector2(float.MaxValue, height));
        bool open = ImGui.BeginCombo(id, shown);
        // The full name is compared here because the shown text already carries the number.
        if (!open && shown != name.Full && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
        {
            ImGui.SetTooltip(name.Full);
        }

        return open;
    }

    /// <summary>
    /// Shows the full name in a tooltip where the shown text was cut.
    /// </summary>
    public static void Hover(RecordName name, string shown)
    {
        // IsItemHovered asks about the last item drawn, so this must be called straight after the
        // text it concerns.
        if (shown != name.Text && ImGui.IsItemHovered())
        {
            ImGui.SetTooltip(name.Full);
        }
    }

    /// <summary>Its number carried on after the name in its own colour, and nothing where none is given.</summary>
    private static void Number(RecordName name)
    {
        if (name.Number is { } number)
        {
            ImGui.SameLine(0f, ImGui.GetStyle().ItemInnerSpacing.X);
            ImGui.TextDisabled(number);
        }
    }
}
