using Brirator.Engine.Platform;

namespace Brirator.Engine.Editor;

/// <summary>
/// What a session takes from the window the time before, to give it back at the same
/// place: where it was, how big, whether it was maximised. Everything the settings file
/// holds is human-writable JSON of a shape worth keeping, so this is the window's own
/// language rather than Silk's.
/// </summary>
public sealed class SavedWindow
{
    /// <summary>
    /// Nullable so a window with no known position round-trips; ToPlacement restores a position
    /// only when both X and Y are present.
    /// </summary>
    public int? X { get; set; }
    public int? Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Maximized { get; set; }

    /// <summary>
    /// A null Position leaves both X and Y null.
    /// </summary>
    public static SavedWindow From(WindowPlacement placement)
        => new()
        {
            X = placement.Position?.X,
            Y = placement.Position?.Y,
            Width = placement.Size.X,
            Height = placement.Size.Y,
            Maximized = placement.Maximized,
        };

    /// <summary>Null when the size is not usable — a file edited into zeroes. The
    /// position is only given when both of its coordinates are there.</summary>
    public WindowPlacement? ToPlacement()
        => Width > 0 && Height > 0
            ? new WindowPlacement(
                X is { } x && Y is { } y ? new(x, y) : null,
                new(Width, Height),
                Maximized)
            : null;
}
