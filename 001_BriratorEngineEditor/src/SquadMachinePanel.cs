using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using ImGuiNET;
using System;
using System.Linq;
using System.Numerics;
using Brirator.Engine.Shell;

namespace Brirator.Engine.Editor;

/// <summary>
/// Edits the squad's HERCs: the player's HERC and each squadmate's chassis and fit, with buttons to add a squadmate
/// and to remove one.
/// </summary>
/// <remarks>
/// In a campaign mission the player's HERC comes from the campaign, so each HERC's pickers are kept under a collapsed
/// "HERC and weapons" heading.
/// </remarks>
internal sealed class SquadMachinePanel
{
    /// <summary>
    /// The fitter is held as well as the fit view, so that its last failure can be shown under the
    /// panel.
    /// </summary>
    private readonly MachineFitter _fitter;
    private readonly MachineFitView _fit;
    private readonly SquadEditor _editor;
    private readonly Brirator.Engine.Shell.MissionSquad _squad;

    public SquadMachinePanel(MachineFitter fitter, SquadEditor editor, Brirator.Engine.Shell.MissionSquad squad,
        LoadoutPresetView presets)
    {
        _fitter = fitter;
        // The fit view is built here from the fitter and the presets, and this panel alone draws
        // it.
        _fit = new MachineFitView(fitter, presets);
        _editor = editor;
        _squad = squad;
    }

    /// <summary>Draws the things that keep a squadmate from being removed.</summary>
    public Action<DeleteNamers>? References { get; set; }

    /// <summary>Whether the mission takes the player's HERC from the campaign.</summary>
    private bool Campaign => _squad.PlayerMachine == PlayerMachineSource.Campaign;

    /// <summary>The player's HERC panel.</summary>
    public void DrawPlayer()
    {
        DrawPlayerHerc();
        Failures();
    }

    /// <summary>The squad's list of HERCs.</summary>
    public void DrawSquad()
    {
        DrawPlayerHerc();
        ImGui.Separator();
        var squadmates = _editor.Squadmates;
        ImGui.Text($"Squadmates: {squadmates.Count}");

        // In a campaign the pickers are not in play, so this note is left out there.
        if (squadmates.Count > 0 && !Campaign)
            EditorText.Note("Squadmates pilot the HERCs listed below.");

        // A warning shows only when the squad leaves its last squadmate behind.
        if (LeftBehind(squadmates.Count) is { } lone)
            ImGui.TextWrapped(lone);

        // Squadmates are numbered from 1 for display, so the list is read at number - 1.
        for (var number = 1; number <= squadmates.Count; number++)
        {
            ImGui.Separator();
            DrawSquadmate(number, squadmates[number - 1]);
        }

        ImGui.Separator();
        var why = _editor.WhyNoAdd;
        // Adding is turned off while WhyNoAdd gives a reason, and that reason is shown just under
        // the button.
        ImGui.BeginDisabled(why != null);

        if (ImGui.Button("Add a squadmate"))
            _editor.RequestAdd();

        ImGui.EndDisabled();
        EditorText.Tooltip(why == null
            ? "A new squadmate takes the player's HERC's chassis, with its stock fit, after the last."
            : null);
        EditorText.Reason(why);
        Failures();
    }

    /// <summary>One squadmate, as selected in the scene window.</summary>
    public void DrawSquadmateObject(short guid)
    {
        ImGui.Separator();
        // IndexOf gives -1 for a guid that is not in the list, so a number of 0 means the object
        // is not a squadmate in play.
        var number = _editor.Squadmates.ToList().IndexOf(guid) + 1;

        if (number == 0)
        {
            EditorText.Note("Not in the squad in play: it comes after a gap in the squad's list, and the HERCs after"
                + " a gap are not used.");
            return;
        }

        DrawSquadmate(number, guid);
        Failures();
    }

    private void DrawPlayerHerc()
    {
        ImGui.Text("Player's HERC");

        if (WhichHerc() is { } which)
            ImGui.TextWrapped(which);

        if (_editor.Player is { } player)
            Pickers("player", () => DrawHerc(player));
        else
            EditorText.Note("The player's squad has no HERC for the player.");
    }

    /// <summary>
    /// Which HERC the mission puts the player in (<see cref="PlayerMachineSource"/>), <c>null</c> in a campaign.
    /// </summary>
    private string? WhichHerc() => _squad.PlayerMachine switch
    {
        PlayerMachineSource.FromList => "In this mission the player pilots the HERC below.",
        PlayerMachineSource.HercType =>
            $"In this mission the player pilots a stock {ChassisName(_squad.HercTypeChassis)}, the Herc Type chosen on"
            + " the practice screen, not the HERC below.",
        _ => null,
    };

    /// <summary>
    /// The warning that the last squadmate listed stays behind, <c>null</c> when there are no squadmates or the squad
    /// does not leave one behind (<see cref="Brirator.Engine.Shell.MissionSquad.LeavesLastSquadmate"/>).
    /// </summary>
    private string? LeftBehind(int squadmates)
    {
        if (squadmates == 0 || !_squad.LeavesLastSquadmate)
            return null;

        // The count includes the squadmate that stays behind. With 3 squadmates, for example, the
        // text says "the first 2".
        return squadmates switch
        {
            1 => "In a practice mission or \"INSTANT ACTION\", the last squadmate listed stays behind (a retail bug),"
                + " so this squadmate does not appear in the mission and the player goes alone.",
            2 => "In a practice mission or \"INSTANT ACTION\", the last squadmate listed stays behind (a retail bug),"
                + " so only the first of these appears in the mission.",
            _ => "In a practice mission or \"INSTANT ACTION\", the last squadmate listed stays behind (a retail bug),"
                + $" so only the first {squadmates - 1} of these appear in the mission.",
        };
    }

    private void DrawSquadmate(int number, short guid)
    {
        // The number gives each squadmate's widgets IDs of their own. The PopID at the end runs on
        // every branch, so pushes and pops stay paired.
        ImGui.PushID($"squadmate{number}");
        ImGui.Text($"Squadmate {number}");
        Pickers("HERC", () => DrawHerc(guid));

        // There are three outcomes: removable, blocked by references or a data-link trigger, or
        // refused with a reason of its own.
        var (why, blockers, dataLink) = _editor.WhyNoRemove(number);

        if (why == null && !blockers.Any && !dataLink)
        {
            if (ImGui.Button("Remove"))
                _editor.RequestRemove(number);

            // This note shows only when the squadmate is not the last, since only then do others
            // move up.
            if (number < _editor.Squadmates.Count)
                EditorText.Note("Each squadmate after it moves up one place.");
        }
        else if (why == null)
        {
            ImGui.TextWrapped("Cannot be removed while these reference or need it:");
            References?.Invoke(blockers);

            if (dataLink)
                ImGui.TextWrapped("A trigger it fires when engaged or defeated");
        }
        else
        {
            EditorText.Reason(why, "Cannot be removed: ");
        }

        ImGui.PopID();
    }

    /// <summary>Draws a HERC's pickers, or keeps them behind a collapsed heading in a campaign.</summary>
    private void Pickers(string id, Action draw)
    {
        if (!Campaign)
        {
            draw();
            return;
        }

        // Every HERC's heading has the same label, so without this ID they would share one ImGui
        // ID and open and close together.
        ImGui.PushID(id);

        if (ImGui.CollapsingHeader("HERC and weapons (not used in the campaign)"))
            draw();

        ImGui.PopID();
    }

    /// <summary>One HERC's chassis and fit pickers (<see cref="MachineFitView"/>).</summary>
    private void DrawHerc(short guid) => _fit.Draw(guid, MachineFitter.Chassis, ChassisName,
        "A new chassis comes with its stock fit.");

    /// <summary>
    /// Failures from both the fitter and the squad editor are shown, because either one may have
    /// refused the last change.
    /// </summary>
    private void Failures()
    {
        if (_fitter.Failure is { } fit)
            ImGui.TextWrapped($"Not changed: {fit}");

        if (_editor.Failure is { } squad)
            ImGui.TextWrapped($"Not changed: {squad}");
    }

    /// <summary>The name the game gives a HERC type.</summary>
    private static string ChassisName(int chassis) => MachineFitView.ChassisName(chassis);
}
