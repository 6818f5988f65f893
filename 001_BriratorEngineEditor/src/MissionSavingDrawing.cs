/*
 * Draws the one modal popup for whichever prompt is open and drives the save flow behind it.
 * Continue takes a SaveRequest through the mission check and the name questions, showing Findings,
 * Override or Replace, and each confirm calls Continue again until Write stores the files, marks
 * the history saved, raises Saved and runs the request's follow-up. Show, Close and Cancel set the
 * shared _prompt and _raised, and Draw opens or closes the ImGui popup to match, so a prompt
 * changed during a frame is raised afresh on the next. Export and the bundle write their files
 * outside that flow and report through a message or the prompt's problem line.
 */
using System.Numerics;
using Brirator.Engine.Content;
using Brirator.Engine.Platform;
using Brirator.Engine.Shell;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;
using ImGuiNET;
using Silk.NET.Input;

namespace Brirator.Engine.Editor;

internal sealed partial class MissionSaving
{
    /// <summary>
    /// Draws whichever prompt is open. Escape cancels it, leaving the mission as it was.
    /// </summary>
    public void Draw(nint owner)
    {
        if (_prompt == Prompt.None)
        {
            return;
        }

        // The "###" part makes ImGui take the id from the text after it alone, so every prompt
        // shares one popup id while the title before it changes.
        string id = $"{Title(_prompt)}###mission-saving";
        // OpenPopup runs once per raise; Show and Close clear _raised so the next frame opens the
        // popup again.
        if (!_raised)
        {
            ImGui.OpenPopup(id);
            _raised = true;
        }

        ImGui.SetNextWindowSize(new Vector2(ScaledImGui.Scaled(PanelWidth), 0));
        // The pivot of 0.5, 0.5 puts the window's middle on the viewport centre, only as it
        // appears; a height of 0 lets the window fit its content.
        ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));

        // BeginPopupModal returns false while the popup is not open; clearing _raised makes the
        // next frame open it again if a prompt is still set.
        if (!ImGui.BeginPopupModal(id, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove))
        {
            _raised = false;
            return;
        }

        // The prompt is captured first because the handlers below may call Show, Close or
        // Continue, which change _prompt during this frame.
        Prompt drawn = _prompt;
        switch (drawn)
        {
            case Prompt.Unsaved: DrawUnsaved(); break;
            case Prompt.SaveAsName: DrawSaveAsName(); break;
            case Prompt.Findings: DrawFindings(); break;
            case Prompt.Override: DrawOverride(); break;
            case Prompt.Replace: DrawReplace(); break;
            case Prompt.ExportFolder: DrawExportFolder(); break;
            case Prompt.BundleFolder: DrawBundleFolder(owner); break;
            case Prompt.Message:
                EditorText.Wrapped(_message);
                if (Buttons("OK") == 0 || ImGui.IsKeyPressed(ImGuiKey.Escape))
                {
                    Close();
                }

                break;
        }

        // When the prompt changed or closed this frame, the popup closes so the next one is
        // raised anew.
        if (_prompt != drawn || !_raised)
        {
            ImGui.CloseCurrentPopup();
            _raised = false;
        }

        ImGui.EndPopup();
    }

    private static string Title(Prompt prompt) => prompt switch
    {
        Prompt.Unsaved => "Unsaved changes",
        Prompt.SaveAsName => "Save As",
        Prompt.Findings => "Mission check",
        Prompt.Override => "Save into the install",
        Prompt.Replace => "Replace a saved mission",
        Prompt.ExportFolder => "Export script.dat",
        Prompt.BundleFolder => "Export Mission Bundle",
        _ => "Mission editor",
    };

    /// <summary>
    /// Asks the question Ask raised; _leavingDiscards picks between the Save, Discard, Cancel form
    /// and the Save, Cancel form.
    /// </summary>
    private void DrawUnsaved()
    {
        ImGui.TextWrapped(_leavingDiscards
            ? $"{_mission?.Name} has unsaved changes. Save them before {_leavingWhat}?"
            : $"{_mission?.Name} has never been saved. Save it before {_leavingWhat}?");

        Spacer();

        // In the two-button form Cancel is index 1, so it is mapped to 2 and both forms share the
        // switch below; -1, nothing clicked, passes through unchanged.
        int pick = _leavingDiscards
            ? Buttons("Save", "Discard", "Cancel")
            : Buttons("Save", "Cancel") switch { 1 => 2, int other => other };

        switch (pick)
        {
            case 0:
                // The pending action moves into the request and runs only after Write succeeds; a
                // cancelled prompt or a failed write drops it, because both clear _request.
                Continue(new SaveRequest(_mission!.Name, false, TakeLeaving()));
                return;
            case 1:
                // The action is taken and cleared before Close so it runs once and no stale action
                // is left behind.
                Action? leaving = TakeLeaving();
                Close();
                // It runs after Close so that a prompt the action shows is not closed straight
                // away.
                leaving?.Invoke();
                return;
            case 2:
                Cancel();
                return;
        }

        // The Escape press that raised the prompt, on the frame it appears, does not also cancel it.
        if (ImGui.IsKeyPressed(ImGuiKey.Escape) && !ImGui.IsWindowAppearing())
        {
            Cancel();
        }
    }

    private void DrawSaveAsName()
    {
        ImGui.TextWrapped("Saved into the install as MSN\\<name>.MSN: up to 8 letters, digits or _.");

        Spacer();

        if (ImGui.IsWindowAppearing())
        {
            ImGui.SetKeyboardFocusHere();
        }

        ImGui.SetNextItemWidth(-1);
        // 32 is the size of the text buffer; EnterReturnsTrue lets Enter act as the Save button.
        bool enter = ImGui.InputText("##name", ref _typedName, 32, ImGuiInputTextFlags.EnterReturnsTrue);

        Problem();

        int pick = Buttons("Save", "Cancel");
        if (pick == 0 || enter)
        {
            // The name is trimmed and upper-cased before checking, so " abc_1 " is checked as
            // "ABC_1"; a rejected name keeps the prompt open with the reason below the box.
            string name = _typedName.Trim().ToUpperInvariant();
            _typedProblem = SavedMissions.WhyNotName(name);
            if (_typedProblem == null)
            {
                // SaveAs set to true lets Continue ask before taking another saved mission's name;
                // the mission itself is renamed only in Write, after the files are written.
                Continue(new SaveRequest(name, true, null));
            }
        }
        else if (pick == 1 || ImGui.IsKeyPressed(ImGuiKey.Escape))
        {
            Cancel();
        }
    }

    private void DrawFindings()
    {
        // Count picks the singular only for exactly one, e.g. "1 problem" but "9 problems".
        ImGui.TextWrapped($"The mission check found {Count(_findings.Count, "problem")} in this mission:");

        Spacer();
        // At most ListedFindings are listed; with 9 findings, six bullets are drawn and then "and
        // 3 more.".
        foreach (string finding in _findings.Take(ListedFindings))
        {
            ImGui.Bullet();
            ImGui.SameLine();
            ImGui.TextWrapped(finding);
        }

        if (_findings.Count > ListedFindings)
        {
            ImGui.TextWrapped($"and {_findings.Count - ListedFindings} more.");
        }

        Spacer();
        // Confirming re-enters Continue with the same request, whose Checked flag is already set,
        // so the check is not run again and the name questions follow.
        Confirm("Save anyway");
    }

    private void DrawOverride()
    {
        string name = _request!.Name;
        // The text file is named only when the mission has text, since Write passes no text
        // otherwise.
        bool hasText = _mission!.Source.Text != null;
        string files = Relative(SavedMissions.MissionPath(_installRoot, name))
            + (hasText ? $" and {Relative(TextPath(name))}" : "");

        // InArchive is tested first, so a name found both in the archives and among the missions
        // that come with the game is described as the archive's.
        string whichOne = InArchive(name)
                              ? $"the archive's {name}"
                              : $"the {name} that comes with BRIRATOR";

        ImGui.TextWrapped($"Saving writes {files} into the install, which the game then loads instead of {whichOne}; delete {(hasText ? "them" : "it")} to go back.");

        Spacer();
        Confirm("Save");
    }

    private void DrawReplace()
    {
        ImGui.TextWrapped(ReplaceQuestion(_request!.Name));

        Spacer();
        Confirm("Replace");
    }

    private void DrawExportFolder()
    {
        ImGui.TextWrapped("Writes the generated script.dat and mission.str, with the squad's player.mec and the mission.var, into a folder of your choosing, which Brirator.Engine.Host or DBSIM can run. Not the install's DATA folder.");

        Spacer();

        if (ImGui.IsWindowAppearing())
        {
            ImGui.SetKeyboardFocusHere();
        }

        ImGui.SetNextItemWidth(-1);
        // 260 is the size of the folder's text buffer.
        bool enter = ImGui.InputText("##folder", ref _typedFolder, 260, ImGuiInputTextFlags.EnterReturnsTrue);

        Problem();

        int pick = Buttons("Export", "Cancel");
        if (pick == 0 || enter)
        {
            string folder = _typedFolder.Trim();
            // The folder is checked against the install and the handoff directory before anything
            // is written; a reason keeps the prompt open and shows under the box.
            _typedProblem = HandoffExport.WhyNotFolder(folder, _installRoot, _handoffDirectory);
            if (_typedProblem == null)
            {
                // On success RunExport replaces this prompt with a message; on failure it leaves
                // the error as the problem line and this prompt stays.
                RunExport(folder);
            }
        }
        else if (pick == 1 || ImGui.IsKeyPressed(ImGuiKey.Escape))
        {
            Cancel();
        }
    }

    private void DrawBundleFolder(nint owner)
    {
        // A folder chosen in the picker goes into the folder box; a failed picker asks for
        // the folder to be typed instead.
        Task<string?>? picking = _bundlePicking;
        // The picker task is polled each frame rather than awaited, so the popup keeps drawing;
        // the task is cleared before its result is read so a new Browse can start.
        if (picking != null && picking.IsCompleted)
        {
            _bundlePicking = null;

            // A completed task with a null result leaves the folder as typed, and a cancelled task
            // changes nothing.
            if (picking.IsCompletedSuccessfully && picking.Result is { } chosen)
            {
                _bundleFolder = chosen;
                _typedProblem = null;
            }
            else if (picking.IsFaulted)
            {
                Console.Error.WriteLine($"The folder picker failed: {picking.Exception?.InnerException?.Message}");
                _typedProblem = "The folder picker failed; type the folder instead.";
            }
        }

        // The same name WriteBundle builds, so the note about an existing file matches the file
        // the export writes.
        string file = _mission!.Name + ".hcm";

        ImGui.TextWrapped($"Writes {file}, one file holding the mission, its text and what it says about itself, into a folder of your choosing. Exported into this install's MSN folder, it is listed in this game's Custom Missions window at once; a player adds it to their own game with Import... there.");

        Spacer();

        // While the picker is open the fields stay drawn but disabled.
        bool choosing = _bundlePicking != null;
        ImGui.BeginDisabled(choosing);

        // A null result keeps the current _bundleAbout.
        MissionAbout? drawn = _bundleFields.Draw(_bundleAbout);
        if (drawn is { } updated)
        {
            _bundleAbout = updated;
        }

        Spacer();

        ImGui.Text("Folder:");
        bool canChoose = NativePathPicker.IsAvailable;
        // With a picker, the box leaves room for the Browse button; without one, -1 gives it the
        // whole width.
        ImGui.SetNextItemWidth(canChoose ? -EditorText.ButtonRoom(BrowseLabel) : -1);
        bool enter = ImGui.InputText("##bundleFolder", ref _bundleFolder, 260, ImGuiInputTextFlags.EnterReturnsTrue);
        if (canChoose)
        {
            ImGui.SameLine();
            if (ImGui.Button(BrowseLabel))
            {
                _typedProblem = null;
                // The trimmed folder text is handed to the picker along with owner, which is
                // passed through from Draw.
                _bundlePicking = NativePathPicker.PickAsync("Export Mission Bundle into", _bundleFolder.Trim(), owner, null);
            }
        }

        string folder = _bundleFolder.Trim();

        // Whether the folder already holds the file is looked up again only when the folder
        // changes.
        if (_bundleTarget.Folder != folder)
        {
            // For folder "Out" and mission ABC the target is "Out/ABC.hcm"; it is kept only if
            // that file exists, and an empty folder gives no target.
            string target = folder.Length > 0 ? Path.Combine(folder, file) : "";
            _bundleTarget = (folder, folder.Length > 0 && File.Exists(target) ? target : null);
        }

        if (_bundleTarget.Target != null)
        {
            EditorText.Note($"The folder already holds {file}, which the export replaces.");
        }

        if (choosing)
        {
            ImGui.TextDisabled("Choose a folder in the window that opened.");
        }

        Problem();

        int pick = Buttons("Export", "Cancel");
        // EndDisabled follows the buttons so they are disabled too while choosing, and precedes
        // the early return so Begin and End stay paired.
        ImGui.EndDisabled();

        if (choosing)
        {
            // Returning here also keeps Escape from cancelling the prompt while the picker window
            // is open.
            return;
        }

        if (pick == 0 || enter)
        {
            _typedProblem = WhyNoBundle(folder);
            if (_typedProblem == null)
            {
                // The edited About goes onto the mission before anything is written, so
                // WriteBundle, which reads mission.About.About, carries it either way.
                _mission.About.Set(_bundleAbout);

                // Unsaved edits are saved first, then the bundle is written.
                if (Dirty)
                {
                    // The bundle is written as the request's follow-up, so it happens only once
                    // Write succeeds, after any check or name question has been answered.
                    Continue(new SaveRequest(_mission.Name, false, () => WriteBundle(folder)));
                }
                else
                {
                    WriteBundle(folder);
                }
            }
        }
        else if (pick == 1 || ImGui.IsKeyPressed(ImGuiKey.Escape))
        {
            Cancel();
        }
    }

    private string? WhyNoBundle(string folder)
    {
        // Checks run in order, text first, then an empty folder, then existence; the first reason
        // found is returned, and null means the export may go ahead.
        if (_mission!.Source.Text == null)
        {
            return "The mission has no text, and a mission bundle needs it.";
        }

        if (folder.Length == 0)
        {
            return "Choose a folder.";
        }

        // The install's own mission folder counts even before it exists; the export creates it.
        if (!Directory.Exists(folder) && !IsMissionFolder(folder))
        {
            return $"There is no folder {folder}.";
        }

        return null;
    }

    private bool IsMissionFolder(string folder)
    {
        try
        {
            // Both paths are made absolute and stripped of trailing separators, then compared
            // ignoring case, so "MSN/" and the full path of the same folder count as equal.
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Equals(Path.GetFullPath(CustomMissions.Folder(_installRoot)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that GetFullPath rejects is not taken as the mission folder, so WhyNoBundle
            // reports it as missing.
            return false;
        }
    }

    private void WriteBundle(string folder)
    {
        EditorMission mission = _mission!;
        MissionDocument document = mission.Source;
        string path = Path.Combine(folder, mission.Name + ".hcm");

        try
        {
            // Creating the folder here is what lets WhyNoBundle accept the install's mission
            // folder before it exists.
            Directory.CreateDirectory(folder);

            byte[] msn = new MissionFileTransformer().Write(document.Mission)
                ?? throw new InvalidOperationException("The mission file does not write.");

            // The one text entry is keyed by the extension of the path TextPath gives for the
            // shell's current language.
            var entries = new Dictionary<string, byte[]>
            {
                [Path.GetExtension(TextPath(mission.Name))] = new MissionStringFileTransformer().Write(document.Text!)
                    ?? throw new InvalidOperationException("The mission's text does not write."),
            };

            File.WriteAllBytes(path, MissionBundle.Write(mission.Name, msn, entries, mission.About.About, mission.OwnZone));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            Console.Error.WriteLine($"Cannot export {mission.Name}: {ex.Message}");
            // Failure and success both end in ShowMessage, which replaces the bundle prompt and
            // clears _request.
            ShowMessage($"Cannot export {mission.Name}: {ex.Message}");
            return;
        }

        Console.WriteLine($"Exported {mission.Name} as {path}.");
        ShowMessage($"Exported {mission.Name} as {path}.");
    }

    /// <summary>
    /// Shared by Findings, Override and Replace: confirming resumes Continue with the same
    /// _request, whose flags record which steps are already done.
    /// </summary>
    private void Confirm(string label)
    {
        switch (Buttons(label, "Cancel"))
        {
            case 0:
                Continue(_request!);
                return;
            case 1:
                Cancel();
                return;
        }

        if (ImGui.IsKeyPressed(ImGuiKey.Escape))
        {
            Cancel();
        }
    }

    // --- Lining up what a save needs ------------------------------------------------

    private void Continue(SaveRequest request)
    {
        // Steps run in a fixed order, check, then name questions, then Write; each flag is set
        // before its prompt is shown, so a confirmed prompt resumes after that step and a
        // cancelled one drops the request.
        _request = request;

        if (!request.Checked)
        {
            request.Checked = true;
            // Findings are turned into text now and kept in _findings for DrawFindings to list.
            _findings = Check();
            if (_findings.Count > 0)
            {
                Show(Prompt.Findings);
                return;
            }
        }

        if (!request.NameConfirmed)
        {
            // Set before either question is shown, so a request asks at most one name question.
            request.NameConfirmed = true;

            bool exists = SavedMissions.Exists(_installRoot, request.Name);

            // The game comes with a mission by this name, or the player's own archives
            // have one: the saved files would be loaded instead of it, so that is asked first.
            if (!exists && (InArchive(request.Name) || Included(request.Name)))
            {
                Show(Prompt.Override);
                return;
            }

            // Replacing a different saved mission moves it aside rather than deleting it,
            // but the player is still replacing what is there, so that is asked for too.
            if (exists && request.SaveAs && !request.Name.Equals(_mission!.Name, StringComparison.OrdinalIgnoreCase))
            {
                // A plain Save, or a Save As under the mission's own name in any letter case, does
                // not ask this.
                Show(Prompt.Replace);
                return;
            }
        }

        Write(request);
    }

    private List<string> Check()
    {
        EditorMission mission = _mission!;

        // An empty list means the check passes without a prompt.
        return new MissionLint(mission.Source, mission.Index, mission.Names.Types).Findings
            .Select(finding => ProblemText.Of(finding, mission.Names, mission.Index.Layout))
            .ToList();
    }

    private bool InArchive(string name)
    {
        // The shell content is fetched on each call and the listed files are compared ignoring
        // case, so ABC matches "abc.msn".
        return MissionFileLaunch.List(_shellContent()).Any(file => file.Equals(name + ".MSN", StringComparison.OrdinalIgnoreCase));
    }

    private static bool Included(string name)
    {
        return CustomMissions.FindIncluded(name) != null;
    }

    // --- Writing it out -------------------------------------------------------------

    private void Write(SaveRequest request)
    {
        // On a failed encode or write the error replaces the prompt and the method returns, so the
        // rename, the saved mark, Saved and Then are all skipped.
        EditorMission mission = _mission!;
        MissionDocument document = mission.Source;

        try
        {
            MissionFile saving = document.Mission;

            byte[] msn = new MissionFileTransformer().Write(saving)
                ?? throw new InvalidOperationException("The mission file does not write.");

            byte[]? txt = document.Text == null ? null : new MissionStringFileTransformer().Write(document.Text);

            IReadOnlyList<string> written = SavedMissions.Write(_installRoot, request.Name, _shellContent().Language, msn, txt, mission.About.About, mission.OwnZone);

            Console.WriteLine($"Saved {mission.Name} as {string.Join(" and ", written)}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            Console.Error.WriteLine($"Cannot save {request.Name}: {ex.Message}");
            ShowMessage($"Cannot save {request.Name}: {ex.Message}");
            return;
        }

        // Renaming only after the files are written keeps a failed Save As from changing the
        // mission's name.
        mission.Name = request.Name;
        mission.History.MarkSaved();
        // Close comes before Saved and Then so a prompt either of them shows is not closed
        // afterwards.
        Close();
        Saved?.Invoke();

        request.Then?.Invoke();
    }

    // --- Export ------------------------------------------------------------------------

    private void RunExport(string folder)
    {
        MissionDocument document = _mission!.Source;

        try
        {
            // The player.mec is built from the squad using the document's generator.
            IReadOnlyList<string> written = HandoffExport.Write(folder, _installRoot, _handoffDirectory, document.ScriptBytes, document.MissionText, _mission.PlayerSquad.PlayerMec(document.Generator), _mission.OwnZone);

            Console.WriteLine($"Exported {_mission.Name} as {string.Join(", ", written)}.");
            ShowMessage($"Exported {_mission.Name} into {folder}: {string.Join(", ", written.Select(Path.GetFileName))}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            // Errors stay inside the export prompt, under the folder box, rather than replacing it
            // with a message.
            _typedProblem = ex.Message;
        }
    }

    private string TextPath(string name)
    {
        return SavedMissions.TextPath(_installRoot, name, _shellContent().Language);
    }

    private string Relative(string path)
    {
        return Path.GetRelativePath(_installRoot, path);
    }

    private Action? TakeLeaving()
    {
        Action? taken = _leaving;
        _leaving = null;
        return taken;
    }

    private void Show(Prompt prompt)
    {
        _prompt = prompt;
        // Clearing _raised makes Draw close the popup for the old prompt and open it again for the
        // new one.
        _raised = false;
    }

    private void Close()
    {
        _prompt = Prompt.None;
        _raised = false;
    }

    private void Cancel()
    {
        // Clearing the request and the leaving action means nothing queued runs after a cancel.
        _request = null;
        _leaving = null;
        Close();
    }

    private void Problem()
    {
        if (_typedProblem != null)
        {
            ImGui.PushStyleColor(ImGuiCol.Text, ProblemColor);
            EditorText.Wrapped(_typedProblem);
            ImGui.PopStyleColor();
        }
    }

    private static int Buttons(params string[] labels)
    {
        // Returns the index of the clicked button, or -1 when none is clicked this frame; all
        // buttons sit on one row at a scaled width of 110.
        int picked = -1;
        for (int i = 0; i < labels.Length; i++)
        {
            if (i > 0)
            {
                ImGui.SameLine();
            }

            if (ImGui.Button(labels[i], new Vector2(ScaledImGui.Scaled(110f), 0)))
            {
                picked = i;
            }
        }

        return picked;
    }

    private static void Spacer()
    {
        ImGui.Dummy(new Vector2(0, ScaledImGui.Scaled(6f)));
    }

    private static string Count(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";
}
