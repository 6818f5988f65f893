// Stands in for the engine's mission ground; the editor only names it, so it holds nothing.
namespace Brirator.Engine.World;

public static class MissionGround
{
}
