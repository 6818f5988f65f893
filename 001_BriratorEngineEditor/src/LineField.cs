using System.Linq;
using ImGuiNET;
using ImGui = ImGuiNET.ImGui;

namespace Brirator.Engine.Editor
{
    /// <summary>
    /// One text field whose drafted state is owned by its drawer. Keystrokes are HELD until the field
    /// is left; a draw writes nothing.
    /// </summary>
    internal sealed class LineField
    {
        /// <summary>The printable range the game's fonts draw; anything outside goes blank.</summary>
        public const char FirstDrawn = ' ', LastDrawn = 'ø';
        private const uint MaxBytes = 2048;

        private string _draft = string.Empty, _key;

        /// <summary>Whether every character of the text lies in the range the game's fonts draw.</summary>
        public static bool Drawn(string text) => text.All(c => c >= FirstDrawn && c <= LastDrawn);

        /// <summary>
        /// Draws the field and returns a value to commit only on the activation that ENDED a change. Text
        /// with characters the game's fonts cannot draw is drawn tinted, with a note that those
        /// characters are dropped on leaving. Untouched text is never rewritten.
        /// </summary>
        public string Draw(string id, string key, string text)
        {
            // Only the field holding the draft shows it. Every other field shows the caller's
            // text.
            string draft = _key == key ? _draft : text;
            bool watch = !Drawn(draft);
            if (watch) EditorText.PushProblemField();
            ImGui.SetNextItemWidth(-1);
            // Each edit claims the draft for this key. A draw without an edit changes nothing.
            if (ImGui.InputText(id, ref draft, MaxBytes)) { _key = key; _draft = draft; } // a keystroke HOLDS
            bool active = ImGui.IsItemActive(), left = ImGui.IsItemDeactivated();
            bool changed = ImGui.IsItemDeactivatedAfterEdit();
            // The tint is popped before the note so the note isn't tinted. `Distinct` lists each
            // undrawable character once.
            if (watch)
            {
                EditorText.PopProblemField();
                var blank = string.Concat(draft.Where(c => c < FirstDrawn || c > LastDrawn).Distinct());
                EditorText.Problem("The game's fonts have no letter for " + blank + ": it is dropped when you leave the field.");
            }
            if (_key != key) return null; // held by ANOTHER field: a draw writes nothing
            // An idle field releases its hold, so the next draw shows the caller's text again.
            if (!left) { if (!active) _key = null; return null; } // up for re-syncing, or Escape released it
            var drawn = new string(_draft.Where(c => c >= FirstDrawn && c <= LastDrawn).ToArray());
            _key = null;
            _draft = string.Empty;
            // With text "ab" and a draft "ab€", filtering gives "ab" again, so nothing is
            // committed.
            return changed && drawn != text ? drawn : null;
        }
    }
}
