namespace Brirator.Engine.Editor;

/// <summary>
/// What one action's variable receives, as the dialog chooses it.
/// </summary>
internal readonly record struct WriteOperation(WriteKind Kind, short Value)
{
    /// <summary>
    /// An operation this copy does not read; it has no effect in play.
    /// </summary>
    public static readonly WriteOperation Unknown = new(WriteKind.Unknown, 0);
    /// <summary>
    /// Value is a magnitude; the sign comes from Kind, so SubtractOne holds 1, not -1.
    /// </summary>
    public static readonly WriteOperation AddOne = new(WriteKind.Add, 1);
    public static readonly WriteOperation SubtractOne = new(WriteKind.Subtract, 1);

    public static WriteOperation SetTo(short value) => new(WriteKind.Set, value);

    /// <summary>The choice's line: for the dialog's list.</summary>
    public string Choice => Kind switch
    {
        WriteKind.Add => $"Add {Value}",
        WriteKind.Subtract => $"Subtract {Value}",
        WriteKind.Set => $"Set to {Value}",
        // An unrecognized operation runs as no effect rather than as a Set.
        _ => "Unknown operation (no effect in play)",
    };

    /// <summary>
    /// The variable is a display name, inserted as given.
    /// </summary>
    public string Sentence(string variable) => Kind switch
    {
        WriteKind.Add => $"Add {Value} to {variable}",
        WriteKind.Subtract => $"Subtract {Value} from {variable}",
        WriteKind.Set => $"Set {variable} to {Value}",
        _ => $"Unknown operation on {variable} (no effect in play)",
    };
}

/// <summary>
/// A change the dialog asks for in a list of writes: set a slot, add one, or remove a slot.
/// </summary>
internal abstract record WriteRequest;
/// <summary>
/// Slot is the index in the list of writes that this request replaces.
/// </summary>
internal sealed record SetWriteRequest(int Slot, short Variable, short Op) : WriteRequest;
/// <summary>
/// Carries no fields; it asks only for one more entry at the end.
/// </summary>
internal sealed record AddWriteRequest : WriteRequest;
internal sealed record RemoveWriteRequest(int Slot) : WriteRequest;
