// Stands in for the engine's BinaryAngle (real work): 65536 steps to the turn.
namespace Brirator.Engine.Numerics;

public static class BinaryAngle
{
    public static float ToRadians(int angle) => (ushort)angle * (MathF.PI * 2f / 65536f);
}
