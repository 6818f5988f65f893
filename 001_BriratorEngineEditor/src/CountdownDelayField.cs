using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Holds a typed delay until the field is left, so a countdown's delay is only committed once
/// editing ends. The pending value is dropped once another countdown is shown and nothing is being
/// edited.
/// </summary>
internal sealed class CountdownDelayField
{
    /// <summary>
    /// Which countdown the pending delay belongs to; null when nothing typed is pending.
    /// </summary>
    private short? _draftFor;
    private int _draft;

    /// <summary>The new delay in seconds once it is committed, or null while nothing should change.</summary>
    public int? Draw(string id, short countdown, short seconds)
    {
        // Dropped only while no item is active, so a delay still being typed is kept even if
        // another countdown is drawn meanwhile.
        if (_draftFor is { } held && held != countdown && !ImGui.IsAnyItemActive())
        {
            _draftFor = null;
        }

        var value = _draftFor == countdown ? _draft : seconds;
        ImGui.SetNextItemWidth(ImGui.CalcTextSize("00000").X * 2f);
        if (ImGui.InputInt(id, ref value, 0, 0))
        {
            _draftFor = countdown;
            _draft = value;
        }

        // Commits only when the field is left after an edit, and only for the countdown the draft
        // was typed for.
        if (!ImGui.IsItemDeactivatedAfterEdit() || _draftFor != countdown)
        {
            return null;
        }

        _draftFor = null;
        // For example, -5 becomes 0 and 40000 becomes 32767. A result equal to the current delay
        // returns null, so no edit is made.
        var clamped = Math.Clamp(_draft, 0, short.MaxValue);
        return clamped == seconds ? null : clamped;
    }

    public static string Note(short seconds) =>
        $"{MissionText.Duration(seconds)}. At most {short.MaxValue} s (about 9 hours); 0 fires at once.";
}
