// A plain stand-in for the game: it opens the mission it is given as a launch does, prints what it plays, and ends.
// No simulation and no window. Started as the editor starts it: <install> <mission> --own-world --developer.
using Brirator.Engine.Content;
using Brirator.Engine.Numerics;
using Brirator.Engine.Shell;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Brirator <install> <mission> [--own-world] [--developer]");
    return 2;
}
var install = Path.GetFullPath(args[0]);
var content = new GameContent(Path.Combine(install, "VOL"));
var folder = Path.Combine(Path.GetTempPath(), "brirator-game");
MissionFileLaunch.ClearHandoff(folder);
var script = MissionFileLaunch.Open(content, install, args[1], folder, new SimRandom(), out _, out _, out var failure);
if (script is null)
{
    Console.Error.WriteLine($"Cannot play {args[1]}: {failure}");
    return 1;
}
Console.WriteLine($"Played {args[1]} from {script}.");
return 0;
