using System;
using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using Brirator.Engine.World;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// X and Y (and optionally Z) fields that let a value be typed rather than chased. A value
/// written straight through would move the thing while it is being typed, so the value is held
/// until the field lets go and only the finished value becomes an edit.
/// </summary>
internal sealed class PointFields
{
    private object? _draftFor;
    private Vec3i _draft;

    /// <summary>Returns the finished value once a field lets go of a change, or null.</summary>
    public Vec3i? Draw(object key, Vec3i at, bool withZ, bool enabled = true)
    {
        // A draft for another key is dropped only once no field is active, so a field still being
        // typed in keeps its text.
        if (_draftFor != null && !_draftFor.Equals(key) && !ImGui.IsAnyItemActive())
        {
            _draftFor = null;
        }

        // The draft is shown only for the key it was typed for. Any other key shows its real
        // value.
        var shown = enabled && key.Equals(_draftFor) ? _draft : at;

        int x = shown.X, y = shown.Y, z = shown.Z;
        var changed = false;
        var done = false;

        ImGui.BeginDisabled(!enabled);
        changed |= Field("X", ref x, ref done);
        changed |= Field("Y", ref y, ref done);
        if (withZ)
        {
            changed |= Field("Z", ref z, ref done);
        }

        ImGui.EndDisabled();

        if (!enabled)
        {
            return null;
        }

        if (changed)
        {
            _draftFor = key;
            // Without a Z field, Z is kept from the current value.
            _draft = new Vec3i(x, y, withZ ? z : at.Z);
        }

        // A field let go for another key's draft returns nothing.
        if (!done || !key.Equals(_draftFor))
        {
            return null;
        }

        var draft = _draft;
        _draftFor = null;
        // A finished value equal to the current one, such as 100 retyped as 100, is no edit.
        return draft.X == at.X && draft.Y == at.Y && (!withZ || draft.Z == at.Z) ? null : draft;
    }

    /// <summary>
    /// One line under coordinate fields whose point sits outside the mission's play area.
    /// </summary>
    public static void BoxWarning(MissionBox box, Vec3i at)
    {
        // An empty box warns about nothing.
        if (box.IsEmpty)
        {
            return;
        }

        // The bounds are inclusive, and Z is never checked.
        var inside = at.X >= box.MinX && at.X <= box.MaxX && at.Y >= box.MinY && at.Y <= box.MaxY;
        if (!inside)
        {
            EditorText.Note(PlayAreaWarning);
        }
    }

    /// <summary>The one wording every place that warns about it uses, so the warning cannot say two different things.</summary>
    public static string PlayAreaWarning =>
        "Outside the mission's play area: the play area grows to include it, and with it the heads-down " +
        "map's red border, the edge where the player is warned APPROACHING MISSION ZONE BOUNDARY, and " +
        "the line " + MissionText.Metres(110000) + " beyond, where the mission is aborted.";

    private static bool Field(string label, ref int value, ref bool done)
    {
        ImGui.SetNextItemWidth(ScaledImGui.Scaled(140f));
        // A step of 0 hides the plus and minus buttons.
        var changed = ImGui.InputInt(label, ref value, 0, 0);
        // IsItemDeactivatedAfterEdit is true only on the frame a changed field loses focus.
        done |= ImGui.IsItemDeactivatedAfterEdit();
        return changed;
    }
}
