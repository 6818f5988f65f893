using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>
/// The one thing the editor is focused on, shared between its panels: the object list
/// scrolls to it and the inspector shows it.
///
/// <para>A route's own row counts as selected while any waypoint of that route is.</para>
/// </summary>
internal sealed class SelectionState
{
    public EditorSelection? Current { get; set; }

    /// <summary>Raised when something has been asked to be found.</summary>
    public event Action<EditorSelection>? FocusRequested;

    public void Focus(EditorSelection selection)
    {
        // Current is set before the event is raised, so a handler that reads Current already sees
        // the new selection.
        Current = selection;
        FocusRequested?.Invoke(selection);
    }

    /// <summary>Whether a row, standing for this thing, is the one being asked about.</summary>
    public bool Is(EditorSelection selection)
        => selection is RouteSelection { Waypoint: < 0 } link
            ? Current is RouteSelection { Guid: var route } && route == link.Guid
            : Equals(Current, selection);
}
