using ImGuiNET;

namespace Brirator.Engine.Editor
{
    /// <summary>
    /// The combo box that sets the player squad's order-target handling (<see cref="SquadTargetHandlingEditor"/>):
    /// one choice per setting the engine itself reads (plus the absence), each hovering a note of what it makes
    /// happen.
    /// </summary>
    internal sealed class SquadTargetHandlingField
    {
        private readonly SquadTargetHandlingEditor _editor;

        public SquadTargetHandlingField(SquadTargetHandlingEditor editor) => _editor = editor;

        public void Draw()
        {
            var current = _editor.Current;

            ImGui.PushID("squadTargetHandling");
            ImGui.AlignTextToFramePadding();
            ImGui.Text("Squad target handling:");
            ImGui.SameLine();
            ImGui.SetNextItemWidth(-1);

            if (EditorText.BeginCombo("##choice", SquadTargetHandlingEditor.Label(current)))
            {
                foreach (var choice in SquadTargetHandlingEditor.Choices)
                {
                    // Selectable also reports a click on the entry already chosen, so the check
                    // keeps that click from queueing a request that changes nothing.
                    if (ImGui.Selectable(SquadTargetHandlingEditor.Label(choice), choice == current)
                        && choice != current)
                    {
                        _editor.Request(choice);
                    }

                    // Each entry's tooltip explains that choice. The tooltip after EndCombo
                    // explains the current one when the closed box is hovered.
                    EditorText.Tooltip(SquadTargetHandlingEditor.Note(choice));
                }

                ImGui.EndCombo();
            }

            EditorText.Tooltip(SquadTargetHandlingEditor.Note(current));

            // Each variation that gives a setting of its own under a condition.
            foreach (var (condition, reads, until) in _editor.Variations)
            {
                // The third value is the setting that the variation gives while its condition
                // holds.
                var read = reads != null ? $" ({reads})" : "";
                EditorText.Note($"When condition {condition}{read} holds, it is"
                    + $" \"{SquadTargetHandlingEditor.Label(until)}\" instead. Choosing"
                    + $" \"{SquadTargetHandlingEditor.Label(SquadTargetHandlingEditor.AnnouncedWhenSelected)}\" removes this,"
                    + " as it is what a mission has when no record sets one.");
            }

            // This is shown when the base record or a variation asks for a data link but no squad
            // order has a target.
            if (_editor.DataLinkWithoutTarget)
            {
                EditorText.Problem("\"Data link\" requires at least one of the player squad's orders to have a"
                    + " valid target.");
            }

            EditorText.Reason(_editor.Failure, "Not changed: ");
            ImGui.PopID();
        }
    }
}
