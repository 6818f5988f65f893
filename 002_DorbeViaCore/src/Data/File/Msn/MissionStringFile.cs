namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A mission's text file: its strings, each with its id, condition and parent.</summary>
public class MissionStringFile
{
    /// <summary>The reference that names no condition.</summary>
    public const short None = -1;

    public StringEntry[] Strings { get; set; } = [];

    public StringEntry CreateEntry(short guid, short conditionRef, short parentRef, short len, string val) =>
        new() { Guid = guid, ConditionRef = conditionRef, ParentRef = parentRef, Len = len, Val = val };

    public class StringEntry
    {
        public short Guid { get; set; }
        public short ConditionRef { get; set; }
        public short ParentRef { get; set; }
        /// <summary>The text's length in bytes, its closing NUL included.</summary>
        public short Len { get; set; }
        public string Val { get; set; } = "";
    }
}
