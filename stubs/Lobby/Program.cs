// Stands in for the game's lobby: opens the editor on an install as the lobby does, and prints what it hands back.
using Brirator.Engine.Content;
using Brirator.Engine.Editor;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Lobby <install> <font.ttf> [mission]");
    return 2;
}
var install = Path.GetFullPath(args[0]);
// The install's loose VOL folder stands for the game's archives.
var content = new GameContent(Path.Combine(install, "VOL"));
var result = EditorHost.Run(new EditorLaunch(install, content, () => content, args[1])
{
    Mission = args.Length > 2 ? args[2] : null
});
Console.WriteLine(result);
return 0;
