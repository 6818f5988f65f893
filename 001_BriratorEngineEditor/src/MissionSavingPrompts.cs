/*
 * Holds the bundle export's state, which DrawBundleFolder reads and updates, along with the name
 * checks and the replace question that callers and DrawReplace use. ShowMessage replaces whatever
 * prompt is open with a message.
 */
using System.Numerics;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Content;
using Brirator.Engine.Platform;
using Brirator.Engine.Shell;
using DorbeVia.Core.Io.Transform;
using DorbeVia.Core.Io.Transform.Common;
using ImGuiNET;

namespace Brirator.Engine.Editor;

internal sealed partial class MissionSaving
{
    private const string BrowseLabel = "Browse...";

    private readonly MissionAboutFields _bundleFields = new();
    private MissionAbout _bundleAbout = MissionAbout.Blank;
    private string _bundleFolder;
    private (string Folder, string? Target) _bundleTarget = ("", null);
    private Task<string?>? _bundlePicking;
    private string _leavingWhat = "";

    public string? WhyNotNewName(string name)
    {
        // The format is checked first, then the archives, then the missions that come with the
        // game; the first reason found wins, and null means the name is free.
        string? why = SavedMissions.WhyNotName(name);

        if (why != null)
        {
            return why;
        }

        if (InArchive(name))
        {
            return $"The archives have a mission named {name}; a new mission takes a name of its own.";
        }

        if(Included(name))
        {
            return $"A mission named {name} comes with BRIRATOR; a new mission takes a name of its own.";
        }

        return null;
    }

    /// <summary>
    /// Whether the install already has a saved mission under that name.
    /// </summary>
    public bool HasSaved(string name)
    {
        return SavedMissions.Exists(_installRoot, name);
    }

    /// <summary>What taking a saved mission's name says about it, in the prompt's words.</summary>
    public string ReplaceQuestion(string name)
    {
        // The backup's name is the saved .MSN file's name with ".bak" added.
        string backup = Path.GetFileName(SavedMissions.MissionPath(_installRoot, name)) + ".bak";

        return $"The install already has a saved {name}. Replace it? The one there is kept as {backup}.";
    }

    // --- Messages -------------------------------------------------------------------

    private void ShowMessage(string message)
    {
        _message = message;
        // Clearing _request ends any save in progress, since the message prompt only closes.
        _request = null;
        Show(Prompt.Message);
    }
}
