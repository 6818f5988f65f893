using Brirator.Engine.Platform;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Edits a placed object's type: a HERC's chassis and loadout, or another object's type from
/// a list, for its own record or the option it picks.
/// </summary>
internal sealed class RosterFitView
{
    /// <summary>
    /// The type list's width.
    /// </summary>
    private const float TypeWidth = 200f;

    /// <summary>
    /// Records in this row get the chassis and loadout editor; every other row gets the type list.
    /// </summary>
    private const int HercRow = 12;

    private readonly MachineFitter _fitter;
    private readonly MachineFitView _fit;
    private readonly RosterTypeEditor _types;
    private readonly RandomTableEditor _tableEditor;
    private readonly UnitTypeCatalog _catalog;

    public RosterFitView(
        MachineFitter fitter,
        RosterTypeEditor types,
        RandomTableEditor tableEditor,
        UnitTypeCatalog catalog,
        LoadoutPresetView presets)
    {
        _fitter = fitter;
        _fit = new MachineFitView(fitter, presets);
        _types = types;
        _tableEditor = tableEditor;
        _catalog = catalog;
    }

    /// <summary>
    /// Draws the editor for the record a member's picked option is executed through
    /// (<paramref name="option"/> present), or the member's own where none is.
    /// </summary>
    public void Draw(SceneObject placed, MsnRecordId? option)
    {
        // Objects without a record draw nothing.
        if (_tableEditor.RecordOf(placed) is not var (row, guid))
        {
            return;
        }

        MissionPlacement placement = placed.Placement;
        // Whether an object counts as a vehicle decides both its kind and the type choices
        // offered.
        bool vehicle = placed.Object is BaseObject game && game.Type.IsVehicle;
        ToolboxKind kind = UnitTypeCatalog.KindOf(placement.Kind, vehicle);
        IEnumerable<int> choices = _catalog.ChoicesFor(placement.Kind, vehicle);

        ImGui.PushID("fit");
        if (row == HercRow)
        {
            // Part of a HERC's loadout may be its own while the rest comes from the picked option.
            if (option is not null && _fitter.PartlyFromTemplate(guid))
            {
                EditorText.Note(
                    "Part of its loadout is set for this HERC alone: that part stays as set whichever option a load picks, and changing it changes this HERC only.");
            }

            _fit.Draw(guid, choices, type => _catalog.NameOf(kind, type),
                "Changing the chassis also gives this HERC that chassis's standard weapons.",
                option);
            Failure(_fitter.Failure);
        }
        else
        {
            // When an option is given, the current type is the option's type rather than the
            // member's own.
            DrawType(row, guid, kind, choices, _types.Type(row, guid, option), option);
        }

        ImGui.PopID();
    }

    private void DrawType(int row, short guid, ToolboxKind kind, IEnumerable<int> choices, int current,
        MsnRecordId? option)
    {
        // A non-null reason disables the list and is shown beneath it.
        string? why = _types.WhyFixed(row, guid);
        ImGui.SetNextItemWidth(ScaledImGui.Scaled(TypeWidth));
        ImGui.BeginDisabled(why is not null);
        if (EditorText.BeginCombo("##type", _catalog.NameOf(kind, current)))
        {
            foreach (int type in choices)
            {
                // Selecting the type already in place sends no request.
                if (ImGui.Selectable(_catalog.NameOf(kind, type), type == current) && type != current)
                {
                    _types.RequestType(row, guid, type, option);
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();
        EditorText.Reason(why);
        Failure(_types.Failure);
    }

    private static void Failure(string? failure)
    {
        if (failure is not null)
        {
            ImGui.TextWrapped("Not changed: " + failure);
        }
    }
}
