#nullable disable

namespace DorbeVia.Core.Io.Transform.Common;

using System;
using System.Collections.Generic;

// A herc of a mission: its chassis, weapons and ammo types.
public record MissionHerc(Int16 Chassis, Int16[] Weapons, Int16[] AmmoTypes);

// Mission text (briefing and debrief lines)
public record MissionDebriefText(Int16[] Lines, Int16 Movie, Byte[] MissionText);

/// <summary>
/// Fed in the order the analyzer reads and writes records. Merging must come before the Wrote calls
/// it feeds, and queued copies go to whichever of Added or Merging runs next.
/// </summary>
public sealed class MissionProvenance
{
    /// <summary>
    /// Every record of a row in arrival order, including records left out of the exported blocks.
    /// </summary>
    readonly Dictionary<Int32, List<SlotProvenance>> _slots     = new();
    /// <summary>
    /// Only records that take a script.dat slot, so a position here is the exported index.
    /// </summary>
    readonly Dictionary<Int32, List<SlotProvenance>> _blocks    = new();
    readonly Dictionary<MsnRecordId, SlotProvenance> _slotOf    = new();
    readonly List<TextLineProvenance>                _lines     = new();
    readonly Dictionary<Int32, Int32>                _lineOf    = new();

    // copies queued by the packets that were read since the last write -
    // attached to the record that replaces the slot rather than to the copy
    readonly List<(Int32 Row, Int32 Slot, Int32 Count)> _pendingCopies = new();

    // the words each proposed write supplies, read back by Wrote()
    WordSource[] _mergeWords = [];

    readonly List<MsnRecordId> _headerPatches  = new();
    readonly Dictionary<Int32, MsnRecordId> _headerWords = new();

    SlotProvenance _mergeTarget;
    SlotProvenance _textPackage;

    public IReadOnlyList<MsnRecordId> HeaderPatches => _headerPatches;

    public MsnRecordId? HeaderWord(Int32 word) => _headerWords.TryGetValue(word, out MsnRecordId r) ? r : null;

    //*************************************************************************
    // The current occupant of a slot, by its index within its script.dat
    // block (or the text package, for block 13).
    //*************************************************************************

    public SlotProvenance Slot(Int32 block, Int32 index)
    {
        IReadOnlyList<SlotProvenance> slots = Slots(block);

        // An index out of range gives null rather than throwing.
        return index >= 0 && index < slots.Count ? slots[index] : null;
    }

    public IReadOnlyList<SlotProvenance> Slots(Int32 block)
    {
        if (block is < 1 or > 13)
        {
            throw new ArgumentOutOfRangeException(nameof(block), block, "script.dat has blocks 1 to 13.");
        }

        if (block == 13)
        {
            return _textPackage is not null ? [_textPackage] : [];
        }

        return _blocks.TryGetValue(block, out List<SlotProvenance> slots) ? slots : [];
    }

    public ScriptDatSlot? ExportedSlot(MsnRecordId record)
    {
        if (record.Row == 4)
        {
            // Only the current text package maps to block 13; an earlier row-4 record gives null.
            return _textPackage?.Created == record ? new ScriptDatSlot(13, 0) : null;
        }

        // A merged record resolves to the slot it merged into. An excluded record (index -1) gives
        // null.
        return _slotOf.TryGetValue(record, out SlotProvenance s) && s.Index >= 0 ?
                   new ScriptDatSlot(s.Block, s.Index) : null;
    }

    public IReadOnlyList<TextLineProvenance> Lines => _lines;

    public Int32? LineOf(Int32 engRecord) => _lineOf.TryGetValue(engRecord, out Int32 line) ? line : null;

    //*************************************************************************
    // Recording, as the analyzer drives the data file.
    //*************************************************************************

    internal void CopiedFromTemplate(Int32 source, Int32 first, Int32 count) => _pendingCopies.Add((source, first, count));

    internal void Added(Int32 row, Int32 index, Int16[] words)
    {
        MsnRecordId record = new(row, index);
        List<SlotProvenance> slots = SlotsOfRow(row);
        Int32 block = BlockOf(row);
        Int32 blockIndex = -1;

        // Text slots (row 17) always count; any other record whose first word
        // is -1 stays out of the block list, and index -1 excludes it from the
        // exported block.
        if (block != 0 && (row == 17 || words[0] != -1))
        {
            if (!_blocks.TryGetValue(block, out List<SlotProvenance> blockSlots))
            {
                _blocks[block] = blockSlots = new();
            }

            blockIndex = blockSlots.Count;
        }

        // Incoming runs before the new slot is added, so a queued copy's source must be an earlier
        // record of the same row.
        SlotProvenance slot = new(block, blockIndex, record, Incoming(row, record, words.Length, out List<TemplateCopy> copies));
        slot.AddCopies(copies);
        slots.Add(slot);

        if (blockIndex >= 0)
        {
            _blocks[block].Add(slot);
        }

        _slotOf[record] = slot;
    }

    internal void Merging(Int32 row, Int32 slot, Int32 index)
    {
        MsnRecordId record = new(row, index);

        // Slot is the position in the row's list, not the block index.
        _mergeTarget = SlotsOfRow(row)[slot];
        // The incoming words are sized to the target, so Wrote can only address words the target
        // already has.
        _mergeWords = Incoming(row, record, _mergeTarget.WordCount, out List<TemplateCopy> copies);

        _mergeTarget.AddMerge(record, copies);
        _slotOf[record] = _mergeTarget;
    }

    internal void Wrote(Int32 first, Int32 count)
    {
        // Only the written range changes; the rest of the target keeps its earlier sources.
        for (var w = first; w < first + count; w++)
        {
            _mergeTarget.SetWord(w, _mergeWords[w]);
        }
    }

    internal void TextPackage(Int32 index, Int32 wordCount)
    {
        MsnRecordId record = new(4, index);
        _textPackage = new(13, 0, record, Own(record, wordCount));
    }

    internal void HeaderPatched(Int32 index) => _headerPatches.Add(new(2, index));
    internal void HeaderWordWritten(Int32 word, Int32 index) => _headerWords[word] = new(2, index);

    internal void LineAdded(Int32 engRecord)
    {
        // Set before the add, so the entry holds the new line's position. Creator and supplier
        // start as the same record.
        _lineOf[engRecord] = _lines.Count;
        _lines.Add(new(_lines.Count, engRecord, engRecord));
    }

    // The line keeps its position and creator; only the supplier changes.
    internal void LineReplaced(Int32 line, Int32 engRecord)
    {
        // The previous supplier keeps its mapping to this line as well.
        _lineOf[engRecord] = line;
        _lines[line] = _lines[line] with { Supplier = engRecord };
    }

    //*************************************************************************
    // The words a record is giving out: one source per word, the record's own
    // wherever nothing was copied onto it. The copies that now cover them are
    // returned, to be attached to the record that keeps them.
    //*************************************************************************

    WordSource[] Incoming(Int32 row, MsnRecordId record, Int32 wordCount, out List<TemplateCopy> copies)
    {
        WordSource[] words = Own(record, wordCount);
        copies = new();

        List<SlotProvenance> slots = SlotsOfRow(row);

        // Copies apply in queue order, so where ranges overlap the later copy supplies the word,
        // though both copies are listed.
        foreach ((Int32 source, Int32 first, Int32 count) in _pendingCopies)
        {
            SlotProvenance from = slots[source];
            var filled = new Int32[count];

            for (var i = 0; i < count; i++)
            {
                WordSource w = from.WordAt(first + i);
                // Chains collapse to the first record. If A was copied onto B and B onto C, C's
                // word names A.
                words[first + i] = new(record, w.CopiedFrom ?? w.Record);
                filled[i] = first + i;
            }

            copies.Add(new(record, from.Created, filled));
        }

        // Cleared so that each copy attaches to one record only.
        _pendingCopies.Clear();

        return words;
    }

    static WordSource[] Own(MsnRecordId record, Int32 wordCount)
    {
        WordSource[] words = new WordSource[wordCount];
        Array.Fill(words, new WordSource(record, null));

        return words;
    }

    List<SlotProvenance> SlotsOfRow(Int32 row)
    {
        if (!_slots.TryGetValue(row, out List<SlotProvenance> slots))
        {
            _slots[row] = slots = new();
        }

        return slots;
    }

    /// <summary>
    /// Rows 6 to 17 map to blocks 1 to 12, so row 6 is block 1. Block 13 is the text package.
    /// </summary>
    static Int32 BlockOf(Int32 row) => row is >= 6 and <= 17 ?
                                           row - 5 : 0;
}

// A record of the mission engine's data file: its Row and its position within that row.
public readonly record struct MsnRecordId(Int32 Row, Int32 Index)
{
    // The rows of the mission file, as MsnRows numbers them.
    public const Int32 Conditions = 1, Settings = 2, MovieData = 3, Texts = 4, Debriefs = 5, MapPoints = 6,
        Headings = 7, WaypointGroups = 8, TriggerAreas = 9, Actions = 10, ActionTimers = 11, Mechs = 12,
        Flyers = 13, Bases = 14, Orders = 15, Groups = 16, Objectives = 17;
}

// A slot of script.dat: the block (1 to 13) and the index within that block.
public readonly record struct ScriptDatSlot(Int32 Block, Int32 Index);

// The record a word was read from, and, where that record was itself
// written from another, the record the word came from originally.
public readonly record struct WordSource(MsnRecordId Record, MsnRecordId? CopiedFrom);

// The words of one record that were read from another.
public sealed record TemplateCopy(MsnRecordId Record, MsnRecordId Source, IReadOnlyList<Int32> Words);

// A line of a mission's text: its position, the engine record that created it,
// and the engine record that now supplies it.
public sealed record TextLineProvenance(Int32 Line, Int32 Created, Int32 Supplier);
