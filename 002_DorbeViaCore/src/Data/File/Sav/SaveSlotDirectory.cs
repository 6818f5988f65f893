/*
 * Describes a table of save slots, each with an in-use mark, a file name and a label.
 */
using System.Collections.Generic;

namespace DorbeVia.Core.Data.File.Sav;

public class SaveSlotEntry
{
    public bool InUse { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

public class SaveSlotDirectory
{
    public const int SlotCount = 12;
    /// <summary>
    /// Slots 0–9 are player slots; the resume and training slots follow at 10 and 11.
    /// </summary>
    public const int PlayerSlotCount = 10;

    /// <summary>The auto-save slot.</summary>
    public const int ResumeSlot = 10;

    /// <summary>The training slot.</summary>
    public const int TrainingSlot = 11;

    public List<SaveSlotEntry> Slots { get; set; } = new();
    public int StoredLength { get; set; }
}
