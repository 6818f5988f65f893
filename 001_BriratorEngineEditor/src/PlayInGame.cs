using System.Diagnostics;
using System.Numerics;
using Brirator.Engine.Platform;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Launching the game on the mission the editor holds, so a mission and its orders are played
/// rather than only reasoned about.
///
/// The game is started with <c>--own-world</c> and <c>--developer</c>; while it runs a modal
/// window says so, and the window closes when the game does.
/// </summary>
internal sealed class PlayInGame
{
    private const float PanelWidth = 380f;
    private const string Title = "Playing###play-in-game";

    private Process? _game;
    private bool _raised;

    /// <summary>
    /// The game's program beside the editor's own, or null when it is not there.
    /// </summary>
    public static string? GamePath
    {
        get
        {
            // The program is "Brirator.exe" on Windows and "Brirator" elsewhere.
            var path = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Brirator.exe" : "Brirator");
            return !File.Exists(path) ? null : path;
        }
    }

    /// <summary>the mission being played, while it is.</summary>
    public string? Mission { get; private set; }

    public bool Running => _game != null;

    /// <summary>
    /// Starts a game on a mission under an installation; false, with the reason in
    /// <paramref name="failure"/>, when it could not start.
    /// </summary>
    public bool Start(string installRoot, string mission, out string? failure)
    {
        failure = null;
        var path = GamePath;
        if (path == null)
        {
            failure = "The game is not beside the editor.";
            return false;
        }

        // Each ArgumentList entry is passed as one argument, so an install path or mission with
        // spaces is not split.
        var start = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };

        // Order: install root, then mission, then the two switches.
        start.ArgumentList.Add(installRoot);
        start.ArgumentList.Add(mission);
        start.ArgumentList.Add("--own-world");
        start.ArgumentList.Add("--developer");
        try
        {
            // Process.Start can return null without throwing; that case is handled below.
            _game = Process.Start(start);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            failure = exception.Message;
        }

        if (_game == null)
        {
            // ??= keeps the exception's message when there was one.
            failure ??= "The game did not start.";
            return false;
        }

        Mission = mission;
        Console.WriteLine($"Playing {mission} in {path} (process {_game.Id}).");
        return true;
    }

    /// <summary>The game's exit code once it has closed, disposing its process handle; null while it is still running.</summary>
    public int? TakeExit()
    {
        // Reading ExitCode is valid only after HasExited, so a running game yields null.
        if (_game is not { HasExited: true } game)
        {
            return null;
        }

        var code = game.ExitCode;
        game.Dispose();
        _game = null;
        Mission = null;
        return code;
    }

    public void Draw()
    {
        if (_game == null)
        {
            // _raised records that the modal was raised while the game ran.
            if (_raised)
            {
                _raised = false;
                // The game closed while the message was up, so the window closes with it.
                if (ImGui.BeginPopupModal(Title))
                {
                    ImGui.CloseCurrentPopup();
                    ImGui.EndPopup();
                }
            }

            return;
        }

        EditorModal.Raise(Title, ref _raised);
        // A height of 0 lets the window fit its text.
        ImGui.SetNextWindowSize(new Vector2(ScaledImGui.Scaled(PanelWidth), 0));
        // The window is centred on the viewport each time it appears; the 0.5 pivot puts its
        // middle there.
        ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        if (!ImGui.BeginPopupModal(Title, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove))
        {
            // When the modal is not open, the flag is cleared so it is raised again next frame.
            _raised = false;
            return;
        }

        ImGui.TextWrapped(
            Mission + " is being played in the game. The editor comes back when the game closes.");
        ImGui.EndPopup();
    }
}
