// Stands in for the game's lobby: opens the editor on an install as the lobby does, and prints what it hands back.
// Given a mission, it does the game's part instead: the editor opens on that mission in place of the game's window.
using Brirator.Engine.Content;
using Brirator.Engine.Editor;
using Brirator.Engine.Platform;
using Silk.NET.Maths;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Lobby <install> <font.ttf> [mission]");
    return 2;
}
var install = Path.GetFullPath(args[0]);
// The install's loose VOL folder stands for the game's archives.
var content = new GameContent(Path.Combine(install, "VOL"));
var mission = args.Length > 2 ? args[2] : null;
var result = EditorHost.Run(new EditorLaunch(install, content, () => content, args[1])
{
    Mission = mission,
    Window = mission is null ? null : new HostWindow(new WindowPlacement(null, new Vector2D<int>(1280, 960), false))
});
Console.WriteLine(result);
return 0;
