// Stands in for the engine's exception for a hand-off file a mission needs and does not find (plain data).
namespace Brirator.Engine.Shell;

public sealed class MissingHandoffFileException(string message) : Exception(message);
