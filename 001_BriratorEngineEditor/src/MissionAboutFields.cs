using System.Globalization;
using System.Numerics;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Platform;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>Fields of the mission's About panel. An empty field is written back as absent
/// rather than as empty text.</summary>
internal sealed class MissionAboutFields
{
    /// <summary>The size each one-line field is edited at.</summary>
    private const uint LineBytes = 256;

    /// <summary>Height of the description box, in text lines.</summary>
    private const float DescriptionLines = 6;

    private const string TodayLabel = "Today";

    private readonly WrappedTextInput _description = new();

    /// <summary>The id of the field being edited right now (<c>author</c>, <c>version</c>,
    /// <c>date</c>, <c>description</c>), or <see langword="null"/>.</summary>
    private string _field;

    /// <summary>Everything typed into the field named by <see cref="_field"/> since it was
    /// focused. Applied when it deactivates.</summary>
    private string _draft = string.Empty;

    /// <summary>Today as <c>yyyy-MM-dd</c>, computed afresh each call.</summary>
    public static string Today => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Returns the changed fields for the caller to apply, or <see langword="null"/>
    /// when nothing was committed this frame.</summary>
    public MissionAbout Draw(MissionAbout about)
    {
        // Only its item spacing is read, to pad the label column.
        ImGuiStylePtr style = ImGui.GetStyle();

        // Measured from the widest label actually shown, so the column holds at any UiScale.
        float column = Enumerable.Max(["Author:", "Version:", "Date:"],
                               static label => ImGui.CalcTextSize(label).X) + style.ItemSpacing.X;

        // Stays null unless a field commits. Each commit starts again from about, so a later
        // commit in the same frame replaces an earlier one rather than adding to it.
        MissionAbout result = null;

        if (Line("Author:", "author", about.Author, column, 0, ImGuiInputTextFlags.None, out string author))
            result = about with { Author = author };
        EditorText.Tooltip("Who made the mission.");

        // Text that int.TryParse rejects, such as "1.5" or a number past the int range, is written
        // back as no version; "-3" becomes -3.
        if (Line("Version:", "version", about.Version?.ToString(CultureInfo.InvariantCulture), column, 0, ImGuiInputTextFlags.CharsDecimal, out string version))
            result = about with { Version = int.TryParse(version, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int parsed) ? parsed : null };
        EditorText.Tooltip("For keeping track of newer versions of the mission.");

        // Leaves room for the Today button beside the field.
        if (Line("Date:", "date", about.Date, column, EditorText.ButtonRoom(TodayLabel), ImGuiInputTextFlags.None, out string date))
            result = about with { Date = date };
        EditorText.Tooltip("When the mission was made or last changed, written as you like.");
        ImGui.SameLine();
        if (ImGui.Button(TodayLabel))
            result = about with { Date = Today };

        ImGui.Text("Description:");
        if (Description(about.Description, out string description))
            result = about with { Description = description };

        return result;
    }

    /// <summary>One edited line with its label, and whether to write it back.
    /// <paramref name="fieldStart"/> is where the box starts, the same for every line.
    /// <paramref name="reserve"/> leaves room beside the box for a button.</summary>
    private bool Line(string label, string field, string text, float fieldStart, float reserve, ImGuiInputTextFlags flags, out string value)
    {
        ImGui.AlignTextToFramePadding();
        ImGui.Text(label);
        ImGui.SameLine(fieldStart);
        // A negative width runs the box to the right edge less that amount, leaving reserve plus
        // one pixel free.
        ImGui.SetNextItemWidth(-reserve - 1f);

        // While this field owns the draft it shows the draft, not the model, since the model
        // changes only when the field is left.
        string shown = _field == field ? _draft : text ?? string.Empty;
        if (ImGui.InputText("##" + field, ref shown, LineBytes, flags))
        {
            _field = field;
            _draft = shown;
        }
        // Let reads ImGui's last-item state, so it must follow the InputText with no other item
        // drawn between.
        return Let(field, text, out value);
    }

    /// <summary>The description, in a wrapping box <see cref="DescriptionLines"/> text lines tall.
    /// Returns whether to write it back — see <see cref="Line"/>.</summary>
    private bool Description(string text, out string value)
    {
        string shown = _field == "description" ? _draft : text ?? string.Empty;
        // Six text lines plus top and bottom frame padding; a width of -1 fills the row.
        var size = new Vector2(-1, ImGui.GetTextLineHeight() * DescriptionLines + ImGui.GetStyle().FramePadding.Y * 2);

        if (_description.Draw("##description", ref shown, 65536, size))
        {
            _field = "description";
            _draft = shown;
        }
        return Let("description", text, out value);
    }

    /// <summary>Applies a field's draft when it finishes being edited, returning
    /// whether that is worth writing back.</summary>
    private bool Let(string field, string text, out string value)
    {
        value = null;
        bool active = ImGui.IsItemActive();
        bool deactivated = ImGui.IsItemDeactivated();
        bool committed = ImGui.IsItemDeactivatedAfterEdit();

        if (_field != field)
            return false;

        // Owning the draft while neither active nor just left means focus has gone elsewhere. The
        // claim is dropped so the model value shows again.
        if (!deactivated)
        {
            if (!active)
                _field = null;
            return false;
        }

        // Trimmed, so a field holding only whitespace becomes absent.
        string trimmed = _draft.Trim();
        _field = null;
        _draft = string.Empty;

        value = trimmed.Length > 0 ? trimmed : null;
        // Only an edited field that was just left and now differs is reported. A stored empty
        // string counts as absent, so typing " Bob " over "Bob", or clearing "", reports nothing.
        return committed && value != (string.IsNullOrEmpty(text) ? null : text);
    }
}
