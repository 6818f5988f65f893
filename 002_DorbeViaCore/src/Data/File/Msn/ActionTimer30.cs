namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// One countdown (row 11).
///
/// It starts when <see cref="PrimaryActionRef"/> fires, and names further
/// triggers in <see cref="SequenceRefs"/>.
/// </summary>
public class ActionTimer30 : MapObject
{
    /// <summary>Word 1, the area trigger that may stop it.</summary>
    public const int ConditionRefWord = 1;

    /// <summary>Word 3, the GUID of the area trigger that starts it.</summary>
    public const int PrimaryActionRefWord = 3;

    /// <summary>Word 4, the delay.</summary>
    public const int DelayWord = 4;

    /// <summary>Words 5 through 14, further triggers.</summary>
    public const int SequenceRefsWord = 5;

    /// <summary>Word 1, the area trigger that may stop it, -1 for none.</summary>
    public short ConditionRef { get; set; }

    /// <summary>Word 2. Unnamed.</summary>
    public short Unk04 { get; set; }

    /// <summary>Word 3, the GUID of the area trigger that starts it.</summary>
    public short PrimaryActionRef { get; set; }

    /// <summary>Word 4, the delay.</summary>
    public short Delay { get; set; }

    /// <summary>Words 5 through 14, further triggers, -1 for none.</summary>
    public short[] SequenceRefs { get; set; } = new short[10];
}
