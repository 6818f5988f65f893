// Stands in for the engine's OutOfActionReport (real work): the campaign variables a unit sets when it is out of action, and their values.
namespace Brirator.Engine.Numerics;

public sealed record OutOfActionReport(short[] Variables, short[] Values)
{
    public static OutOfActionReport None { get; } = new([], []);
}
