using System;
using DorbeVia.Core.Data.File.Dat.Sim;
using Brirator.Engine.Gl;
using Brirator.Engine.Platform;
using ImGuiNET;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Brirator.Engine.Editor;

/// <summary>
/// The image half of the terrain panel: the file (none makes the default zone), and the two sizes
/// the image decides — how wide each cell is and how far up the highest point rises.
/// </summary>
internal sealed class TerrainImageForm
{
    private const string BrowseLabel = "Browse...";

    /// <summary>The highest height byte.</summary>
    private const int TopStep = 255;

    /// <summary>
    /// World units in a metre, used for every size shown in metres. For example, a cell shift of 14
    /// is 16384 units, which is about 98.3 m.
    /// </summary>
    private const float WorldUnitsPerMetre = 166.66667f;
    private const int MinCellSizeShift = 12;
    private const int MaxCellSizeShift = 15;
    /// <summary>
    /// A new image's cell shift is this less the image's grid shift, clamped to the choosable
    /// range.
    /// </summary>
    private const int ZoneShift = 21;
    /// <summary>
    /// The slider's floor, 255 × 3 / 166.67 ≈ 4.6 m.
    /// </summary>
    private const int LowestHeightScale = 3;
    private const uint MaxPathLength = 260;

    private readonly string _pickerTitle;
    private readonly TerrainPictures? _pictures;
    private Task<string?>? _picking;

    private byte[]? _heights;
    private string? _problem;
    /// <summary>Whether the size has been chosen — by hand, or by a reset to given sizes. Until it is,
    /// a new image picks the cell size that suits it.</summary>
    private bool _sizeChosen;
    private string _path = "";

    /// <summary>The terrain it makes — or <c>null</c> when there is no image, and the terrain is the
    /// default one.</summary>
    public ZoneFiles? Zone => _heights is { } heights
        ? ZoneFiles.Create(heights, CellSizeShift, HeightScale)
        : null;

    /// <summary>The wideness of a cell, as a shift.</summary>
    public int CellSizeShift { get; private set; } = 14;

    /// <summary>How far up the highest point is.</summary>
    public int HeightScale { get; private set; } = 128;

    public TerrainImageForm(string pickerTitle, TerrainPictures? pictures)
    {
        _pickerTitle = pickerTitle;
        _pictures = pictures;
    }

    /// <summary>Whether an image is loaded.</summary>
    public bool HasImage => _heights is not null;

    /// <summary>
    /// Back to no image at all — the terrain is the default one, again. <paramref name="cellSizeShift"/>
    /// and <paramref name="heightScale"/> are where the terrain's size is set back to, and count as chosen.
    /// </summary>
    public void Reset(int cellSizeShift, int heightScale)
    {
        Reset();
        CellSizeShift = cellSizeShift;
        HeightScale = heightScale;
        _sizeChosen = true;
    }

    /// <summary>Back to no image and nothing said about the size yet — see <see cref="Reset(int, int)"/>
    /// for setting the terrain's size back at the same time.</summary>
    public void Reset()
    {
        // The picture this image's height-coloured terrain was drawn as is only good for this
        // image, which is gone now; the next one is a new picture, and an old one is a leak of
        // graphics memory until it is let go.
        if (_heights is not null)
            _pictures?.Forget(_heights);

        _heights = null;
        _problem = null;
        _sizeChosen = false;
    }

    /// <summary>Asks for an image, shown as the problem unless another problem is already shown.</summary>
    public void AskForImage()
    {
        // ??= keeps a more specific problem, such as a failed read, from being replaced.
        _problem ??= "Choose an image.";
    }

    /// <param name="owner">For the file picker's window — <c>0</c> for none.</param>
    public void Draw(nint owner)
    {
        // The picker's answer, once it has come back.
        if (_picking is { IsCompleted: true } finished)
        {
            // Cleared first so the inputs are enabled again and the same answer is never handled
            // twice. A cancelled task is neither successful nor faulted, so it is simply dropped.
            _picking = null;
            // A null result means nothing was chosen; the path and image stay as they were.
            if (finished.IsCompletedSuccessfully && finished.Result is { } path)
            {
                _path = path;
                Load();
            }
            else if (finished.IsFaulted)
            {
                Console.Error.WriteLine($"The file picker failed: {finished.Exception?.InnerException?.Message}");
                _problem = "The file picker failed; type the image's path instead.";
            }
        }

        ImGui.TextWrapped(
            $"Image: grayscale PNG or raw 8-bit, {string.Join(" or ", ZoneFiles.Sides.Select(static side => $"{side}x{side}"))} pixels. "
            + "Black is the lowest ground.");

        var browsable = NativePathPicker.IsAvailable;
        // The path box and button are disabled while the picker is open, so the path can't change
        // under it.
        ImGui.BeginDisabled(_picking is not null);
        ImGui.SetNextItemWidth(browsable ? -EditorText.ButtonRoom(BrowseLabel) : -1);
        if (ImGui.InputText("##terrainImage", ref _path, MaxPathLength,
                ImGuiInputTextFlags.EnterReturnsTrue))
            Load();

        if (browsable)
        {
            ImGui.SameLine();
            if (ImGui.Button(BrowseLabel))
            {
                _problem = null;
                _picking = NativePathPicker.PickAsync(_pickerTitle, _path.Trim(), owner, TerrainImages.Filter);
            }
        }

        ImGui.EndDisabled();
        if (_picking is not null)
            ImGui.TextDisabled("Choose an image in the window that opened.");
        else if (!browsable && _heights is null)
            ImGui.TextDisabled("Press Enter to read it.");
        if (_problem is not null)
            EditorText.Problem(_problem);

        if (_heights is not null)
            DrawSize();
    }

    /// <summary>
    /// The image drawn as a square of the given side, for a form's stacked layout.
    /// </summary>
    public void DrawPicture(float side)
    {
        // Without a TerrainPictures, or with no image, nothing is drawn, not even the caption.
        if (_heights is not { } heights || _pictures?.Picture(heights, Side(heights)) is not { } picture)
            return;

        var border = ImGui.GetStyle().Colors[(int)ImGuiCol.Border];
        ImGui.Image((nint)picture.Handle, new(side, side), System.Numerics.Vector2.Zero, System.Numerics.Vector2.One,
            System.Numerics.Vector4.One, border);
        ImGui.TextWrapped("Higher ground is lighter.");
    }

    private void DrawSize()
    {
        ImGui.AlignTextToFramePadding();
        ImGui.Text("Cell size:");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        if (EditorText.BeginCombo("##cellSize", Meters(1 << CellSizeShift), ImGuiComboFlags.None))
        {
            for (var shift = MinCellSizeShift; shift <= MaxCellSizeShift; shift++)
            {
                if (!ImGui.Selectable(Meters(1 << shift), shift == CellSizeShift))
                    continue;

                CellSizeShift = shift;
                // A different cell size can lower the largest height scale, so the current one is
                // cut down to fit.
                HeightScale = Math.Min(HeightScale, ZoneFiles.MaxHeightScale(shift));
                _sizeChosen = true;
            }

            ImGui.EndCombo();
        }

        ImGui.AlignTextToFramePadding();
        ImGui.Text("Highest point:");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        // The slider shows the top height byte in metres. For example, scale 128 gives 255 × 128 /
        // 166.67 ≈ 195.8 m.
        var scaleMetres = TopStep * HeightScale / WorldUnitsPerMetre;
        const float lowestScaleMetres = TopStep * LowestHeightScale / WorldUnitsPerMetre;
        var highestScaleMetres = TopStep * ZoneFiles.MaxHeightScale(CellSizeShift) / WorldUnitsPerMetre;
        if (ImGui.SliderFloat("##highestPoint", ref scaleMetres, lowestScaleMetres, highestScaleMetres,
                "%.0f m", ImGuiSliderFlags.AlwaysClamp))
            HeightScale = Math.Clamp(
                (int)MathF.Round(
                    scaleMetres * WorldUnitsPerMetre / TopStep),
                LowestHeightScale,
                ZoneFiles.MaxHeightScale(CellSizeShift));

        // DrawSize is only called with an image loaded, so _heights is not null here.
        var sideKm = ZoneChoice.Kilometres(Side(_heights!) << CellSizeShift);
        ImGui.TextWrapped($"The terrain is {sideKm} by {sideKm} km.");
    }

    private void Load()
    {
        var path = _path.Trim();
        if (path.Length == 0)
        {
            _problem = "Choose an image.";
            return;
        }

        if (TerrainImages.Read(path, out _problem) is not { } heights)
            return;

        // The old picture is let go only once the new image has read; a failed read keeps the old
        // image and its picture.
        if (_heights is not null)
            _pictures?.Forget(_heights);

        _heights = heights;

        // A size chosen by hand, or set by a reset, is kept across later images.
        if (!_sizeChosen)
        {
            CellSizeShift = Math.Clamp(ZoneShift - ZoneFiles.GridShift(Side(heights)),
                MinCellSizeShift, MaxCellSizeShift);
            HeightScale = Math.Min(HeightScale, ZoneFiles.MaxHeightScale(CellSizeShift));
        }
    }

    /// <summary>
    /// Read only accepts square images, so the side is the square root of the length.
    /// </summary>
    private static int Side(byte[] heights) => (int)Math.Sqrt(heights.Length);

    /// <summary>
    /// Invariant culture keeps the decimal a dot in every locale.
    /// </summary>
    private static string Meters(int worldUnits) =>
        (worldUnits / WorldUnitsPerMetre).ToString("0.0", CultureInfo.InvariantCulture) + " m";
}
