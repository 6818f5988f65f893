// Stands in for the engine's game launch: a plain stand-in, it only carries what the lobby starts the game with.
namespace Brirator.Engine.World;

/// <summary>How the game is started to play a mission: its program and the install's data folder.</summary>
public sealed record ShellLaunch(string Exe, string InstallData);
