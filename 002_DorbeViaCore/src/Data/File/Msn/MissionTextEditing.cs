namespace DorbeVia.Core.Data.File.Msn;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Where a mission line lives: an objective's failure text, a package list's line, a debrief's or an action's.</summary>
public readonly record struct TextOwner(int Row, int Record, MissionTextList? List, int Slot)
{
    /// <summary>The objective <paramref name="record"/>'s failure text.</summary>
    public static TextOwner Objective(int record) => new(17, record, null, 0);

    /// <summary>The package's <paramref name="slot"/> of <paramref name="list"/>.</summary>
    public static TextOwner Package(int record, MissionTextList list, int slot)
        => new(4, record, list, slot);
}

/// <summary>The mission's text editing, beyond reading and resaying it.</summary>
public static class MissionTextEditing
{
    /// <summary>The reference that names nothing.</summary>
    public const short None = -1;

    /// <summary>The longest text a mission may carry: the strings order's layout draws fifty lines.</summary>
    public const int LineCap = 50;

    /// <summary>A failed objective's summary takes three lines of the order.</summary>
    public const int FailureLines = 3;

    /// <summary>How many lines the list may hold.</summary>
    public static int Capacity(MissionTextList list) => list == MissionTextList.Objectives ? 10 : 30;

    /// <summary>How many lines the mission draws.</summary>
    public static int Lines(MissionDocument document) => document.Layout.Lines.Count;

    /// <summary>Why drawing this many would not hold, or <see langword="null"/> when it holds.</summary>
    public static string? WhyNoLines(MissionDocument document, int adding)
    {
        // The cap is inclusive: reaching exactly 50 lines holds, and 51 is refused.
        int lines = Lines(document) + adding;
        return lines <= LineCap
            ? null
            : $"The mission's text would run to {lines} lines; " +
              $"the simulator reads only the first {LineCap}.";
    }

    /// <summary>
    /// An objective's failure summary as it fires: <paramref name="first"/>, and the two lines
    /// after it when it lies among the strings, in the order that holds them.
    /// </summary>
    public static IReadOnlyList<short> FailureIds(MissionStringFile? text, short first)
    {
        // -1 means the objective has no failure text, so it owns no ids.
        if (first == -1) return [];
        List<short> globals = DistinctIds(text);
        int at = globals.IndexOf(first);
        // With strings ordered 3, 7, 9, 12, a first of 7 gives 7, 9, 12 and a first of 12 gives
        // only 12. An id not among the strings is returned alone.
        return at < 0 ? [first] : globals.Skip(at).Take(FailureLines).ToList();
    }

    /// <summary>The ids one owner references.</summary>
    public static IReadOnlyList<short> IdsOf(MissionDocument document, TextOwner owner)
        => References(document).Where(reference => reference.Item1 == owner).Select(reference => reference.Item2).ToList();

    /// <summary>
    /// Every reference to the mission's strings: package lines, debrief lines, action texts and
    /// objective failure text.
    /// </summary>
    public static IEnumerable<(TextOwner, short)> References(MissionDocument document)
    {
        MissionFile mission = document.Mission;
        // A missing section reads as empty, so a mission without it yields no references from it.
        MissionText144[] texts = mission.Texts ?? [];
        for (int record = 0; record < texts.Length; record++)
            foreach (MissionTextList list in Enum.GetValues<MissionTextList>())
            {
                short[] lines = LinesOf(texts[record], list);
                for (int slot = 0; slot < lines.Length; slot++)
                    if (lines[slot] != -1)
                        yield return (TextOwner.Package(record, list, slot), lines[slot]);
            }

        byte[] debrief = mission.DebriefBytes ?? [];
        // Debrief records are 64 bytes each, and integer division drops any trailing partial
        // record.
        for (int record = 0; record < debrief.Length / 64; record++)
            for (int i = 0; i < 30; i++)
            {
                short id = BitConverter.ToInt16(debrief, DebriefText.SlotOffset(record, i));
                if (id != -1) yield return (new TextOwner(5, record, null, i), id);
            }

        MissionAction82[] actions = mission.Actions ?? [];
        for (int record = 0; record < actions.Length; record++)
            for (int i = 0; i < actions[record].TextRefs.Length; i++)
                if (actions[record].TextRefs[i] != -1)
                    yield return (new TextOwner(10, record, null, i), actions[record].TextRefs[i]);

        MissionObjective58[] objectives = mission.Objectives ?? [];
        // Null objective entries are skipped, and every id of one failure summary carries the same
        // owner.
        for (int record = 0; record < objectives.Length; record++)
            if (objectives[record] is { } objective)
                foreach (short id in FailureIds(document.Text, objective.TextRef))
                    yield return (TextOwner.Objective(record), id);
    }

    /// <summary>Whether another reference also points at what this one does.</summary>
    public static bool Shared(MissionDocument document, TextOwner owner)
    {
        IReadOnlyList<short> ids = IdsOf(document, owner);
        // Owners compare by value (row, record, list and slot), so an objective's own three
        // failure ids never make it count as shared.
        return References(document).Any(reference => reference.Item1 != owner && ids.Contains(reference.Item2));
    }

    /// <summary>The first of <paramref name="count"/> ids no string nor reference reaches.</summary>
    public static short NewIds(MissionDocument document, int count)
    {
        // Starting at -1 makes the first id 0 when the mission has no strings and no references.
        int highest = -1;
        foreach (MissionStringFile.StringEntry entry in document.Text?.Strings ?? [])
            highest = Math.Max(highest, entry.Guid);
        foreach ((TextOwner _, short id) in References(document)) highest = Math.Max(highest, id);
        foreach (MissionObjective58 objective in document.Mission.Objectives ?? [])
            if (objective is not null && objective.TextRef != -1)
                highest = Math.Max(highest, objective.TextRef + FailureLines - 1);
        // All count ids must fit in a short. With highest at 32760, asking for 8 reaches 32768 and
        // throws.
        if (highest + count > short.MaxValue) throw new InvalidOperationException(
            $"The mission's text ids already reach {highest}.");
        return (short)(highest + 1);
    }

    /// <summary>A new string entry for the text, shown under every condition.</summary>
    public static MissionStringFile.StringEntry Entry(short id, string text) => new()
    {
        Guid = id,
        ConditionRef = -1,
        ParentRef = -1,
        Len = (short)(text.Length + 1),
        Val = text + "\0",
    };

    /// <summary>The string record that supplies a line's text in the mission's layout.</summary>
    public static int? SupplierOf(MissionDocument document, short id) => document.Layout.Line(id)?.Supplier;

    /// <summary>A line's shown text, or <see langword="null"/> when the layout has no such line.</summary>
    public static string? LineText(MissionDocument document, short id)
        => SupplierOf(document, id) is { } supplier ? Shown(document.Text!.Strings[supplier].Val) : null;

    /// <summary>
    /// A line's text despite conditions, copying a shared one first so this record's reader is not
    /// overridden instead: the altered copy carries a fresh id no record names.
    /// </summary>
    public static MsnEdit SetLine(MissionDocument document, TextOwner owner, int part, string text)
    {
        IReadOnlyList<short> ids = IdsOf(document, owner);
        // Bad input throws here, before document.Change begins an edit.
        if (part < 0 || part >= ids.Count) throw new InvalidOperationException("There is no such line to edit.");
        int supplier = SupplierOf(document, ids[part]) ?? throw new InvalidOperationException(
            "That line is not in the mission's text.");
        return SetRecord(document, owner, ids, part, supplier, text);
    }

    /// <summary>A line's record under a condition, the last one where the id names more than one.</summary>
    public static int? RecordUnder(MissionDocument document, short id, short condition)
    {
        MissionStringFile.StringEntry[] strings = document.Text?.Strings ?? [];
        // The scan runs from the end, so when an id and condition pair repeats, the later record
        // wins.
        for (int i = strings.Length - 1; i >= 0; i--)
            if (strings[i].Guid == id && strings[i].ConditionRef == condition) return i;
        return null;
    }

    /// <summary>A line's text under a condition there.</summary>
    public static string? TextUnder(MissionDocument document, short id, short condition)
        => RecordUnder(document, id, condition) is { } record ? Shown(document.Text!.Strings[record].Val) : null;

    /// <summary>
    /// The line's text this condition shows, copying a shared one first so the rest of its
    /// readers keep their text.
    /// </summary>
    public static MsnEdit SetLineUnder(
        MissionDocument document, TextOwner owner, int part, short condition, string text)
    {
        IReadOnlyList<short> ids = IdsOf(document, owner);
        if (part < 0 || part >= ids.Count) throw new InvalidOperationException("There is no such line to edit.");
        int supplier = RecordUnder(document, ids[part], condition) ?? throw new InvalidOperationException(
            "That line has no text under that condition.");
        return SetRecord(document, owner, ids, part, supplier, text);
    }

    private static MsnEdit SetRecord(
        MissionDocument document, TextOwner owner, IReadOnlyList<short> ids, int part, int supplier, string text)
    {
        // The count is taken before the change, so CheckLines refuses only an edit that grows past
        // the cap.
        int lines = Lines(document);
        return document.Change(() =>
        {
            int record = supplier;
            if (Shared(document, owner))
                record = OwnCopy(document, owner, ids, ids[part], supplier);
            string current = document.Text!.Strings[record].Val ?? string.Empty;
            // The old text's trailing break is kept. For "Go\n\0", Shown gives "Go", which differs
            // from "Go\n", so the new text gets "\n" appended.
            document.SetText(record, Shown(current) == current.TrimEnd('\0') ? text : text + "\n");
            CheckLines(document, lines);
        });
    }

    /// <summary>The package's record, where the mission carries one.</summary>
    public static int? PackageRecord(MissionDocument document)
        => document.Mission.Texts is [_, ..] ? 0 : null;

    /// <summary>One list's lines.</summary>
    public static short[] LinesOf(MissionText144 package, MissionTextList list) => list switch
    {
        MissionTextList.Objectives => package.ObjectiveLines,
        MissionTextList.Briefing => package.BriefingLines,
        _ => package.IntelligenceLines,
    };

    /// <summary>Each filled slot of a list, with the slot a line lies in.</summary>
    public static IReadOnlyList<(int Slot, short Id)> Filled(MissionDocument document, MissionTextList list)
    {
        if (PackageRecord(document) is not { } record || document.Mission.Texts?[record] is not { } package)
            return [];
        return LinesOf(package, list).Select((Id, Slot) => (Slot, Id)).Where(entry => entry.Id != -1).ToList();
    }

    /// <summary>Why a line cannot be added, or <see langword="null"/> when it can.</summary>
    public static string? WhyNoAdd(MissionDocument document, MissionTextList list)
    {
        IReadOnlyList<(int Slot, short Id)> filled = Filled(document, list);
        // The next slot follows the last filled one, not the first gap. With slots 0 to 2 filled
        // it is 3, and for objectives 10 is refused.
        int slot = filled.Count == 0 ? 0 : filled[^1].Slot + 1;
        return slot >= Capacity(list)
            ? $"All {Capacity(list)} slots are filled."
            : WhyNoLines(document, 1);
    }

    /// <summary>
    /// Adds a blank line after a list's last one: the list is compacted, so that is its next slot.
    /// The line's id is for the caller to write its words to.
    /// </summary>
    public static MsnEdit AddLine(MissionDocument document, MissionTextList list, out short id)
    {
        string? why = WhyNoAdd(document, list);
        if (why is not null) throw new InvalidOperationException(why);
        IReadOnlyList<(int Slot, short Id)> filled = Filled(document, list);
        int slot = filled.Count == 0 ? 0 : filled[^1].Slot + 1;
        // The id is chosen before the package exists. The package holds no references yet, so the
        // choice is unaffected.
        short added = NewIds(document, 1);
        int lines = Lines(document);
        MsnEdit edit = document.Change(() =>
        {
            if (PackageRecord(document) is not { } record)
            {
                /// <summary>
                /// A missing package is created with every slot -1. Once Texts is non-empty,
                /// PackageRecord returns 0.
                /// </summary>
                document.AppendUnkeyed(4, new MissionText144
                {
                    ConditionRef = -1,
                    ObjectiveLines = Unset(10),
                    BriefingLines = Unset(30),
                    IntelligenceLines = Unset(30),
                    MovieRef = -1,
                });
                record = PackageRecord(document)!.Value;
            }
            // The string is added before the slot names it, so the line always has a supplier.
            document.AppendText([Entry(added, string.Empty)]);
            document.Rewrite<MissionText144>(4, record, package =>
                LinesOf(package, list)[slot] = added);
            CheckLines(document, lines);
        });
        id = added;
        return edit;
    }

    /// <summary>Removes a line, sliding the rest up one slot and removing the string when nothing else points at it.</summary>
    public static MsnEdit RemoveLine(MissionDocument document, MissionTextList list, int slot)
    {
        if (PackageRecord(document) is not { } record) throw new InvalidOperationException(
            "The mission has no text package.");
        short[] lines = LinesOf(document.Mission.Texts![record], list);
        if (slot < 0 || slot >= lines.Length || lines[slot] == -1)
            throw new InvalidOperationException($"There is no line in slot {slot}.");
        short id = lines[slot];
        return document.Change(() =>
        {
            document.Rewrite<MissionText144>(4, record, package =>
            {
                short[] kept = LinesOf(package, list);
                // Array.Copy handles the overlapping ranges. Removing slot 0 of 5, 6, 7, -1 gives
                // 6, 7, -1, -1.
                Array.Copy(kept, slot + 1, kept, slot, kept.Length - slot - 1);
                kept[^1] = -1;
            });
            // This runs after the slot is cleared, so the removed reference no longer counts. The
            // string stays if any other owner still names the id.
            RemoveUnreferenced(document, [id]);
        });
    }

    /// <summary>Interchanges two lines' places.</summary>
    public static MsnEdit MoveLine(MissionDocument document, MissionTextList list, int slot, int to)
    {
        if (PackageRecord(document) is not { } record) throw new InvalidOperationException(
            "The mission has no text package.");
        short[] lines = LinesOf(document.Mission.Texts![record], list);
        // Both slots must be filled, so a swap never brings a -1 inside the packed run.
        if (slot < 0 || to < 0 || slot >= lines.Length || to >= lines.Length ||
            lines[slot] == -1 || lines[to] == -1)
            throw new InvalidOperationException("There is no line there to trade places with.");
        return document.Rewrite<MissionText144>(4, record, package =>
        {
            short[] kept = LinesOf(package, list);
            (kept[slot], kept[to]) = (kept[to], kept[slot]);
        });
    }

    /// <summary>Removes the strings of these ids that nothing references any longer.</summary>
    internal static void RemoveUnreferenced(MissionDocument document, IReadOnlyCollection<short> ids)
    {
        // References are read after this edit's rewrites, so they reflect the document as it now
        // stands.
        HashSet<short> referenced = References(document).Select(reference => reference.Item2).ToHashSet();
        List<short> gone = ids.Where(id => !referenced.Contains(id)).ToList();
        // RemoveText is called only when at least one string would actually go.
        if (gone.Count > 0 && (document.Text?.Strings ?? []).Any(entry => gone.Contains(entry.Guid)))
            document.RemoveText(gone);
    }

    /// <summary>Refuses what would carry more than fifty lines: only a growing edit is checked.</summary>
    internal static void CheckLines(MissionDocument document, int before)
    {
        int lines = Lines(document);
        // A mission already over the cap can still take edits that do not add lines.
        if (lines > before && lines > LineCap) throw new InvalidOperationException(
            $"The mission's text would run to {lines} lines; " +
            $"the simulator reads only the first {LineCap}.");
    }

    internal static short[] Unset(int count) => Enumerable.Repeat((short)-1, count).ToArray();

    /// <summary>A line's text without its terminators and one trailing break.</summary>
    internal static string Shown(string? value)
    {
        string trimmed = (value ?? string.Empty).TrimEnd('\0');
        // Every trailing null is stripped but only one break: "a\n\n\0" shows as "a\n".
        return trimmed.EndsWith('\n') ? trimmed.Substring(0, trimmed.Length - 1) : trimmed;
    }

    /// <summary>The ids of the strings' records, a repeated record counted once in.</summary>
    private static List<short> DistinctIds(MissionStringFile? text)
    {
        List<short> ids = [];
        foreach (MissionStringFile.StringEntry entry in text?.Strings ?? [])
            if (entry.Guid != -1 && !ids.Contains(entry.Guid)) ids.Add(entry.Guid);
        return ids;
    }

    /// <summary>
    /// A line's text under an id fresh to the mission, the owner's reference following it: an
    /// altered text then replaces this record's alone, without overriding the record's other readers.
    /// </summary>
    private static int OwnCopy(
        MissionDocument document, TextOwner owner, IReadOnlyList<short> ids, short id, int supplier)
    {
        MissionStringFile.StringEntry[] strings = document.Text!.Strings;
        // This counts how many records of the same id come before the supplier. The matching copy
        // is the same-numbered one among the appended records, so conditional variants line up.
        int nth = strings.Take(supplier).Count(entry => entry.Guid == id);
        // Each of the owner's ids gets one consecutive fresh id: 12, 13, 14 become first, first +
        // 1, first + 2.
        short first = NewIds(document, ids.Count);
        List<MissionStringFile.StringEntry> fresh = [];
        for (int i = 0; i < ids.Count; i++)
            foreach (MissionStringFile.StringEntry entry in strings.Where(entry => entry.Guid == ids[i]))
                fresh.Add(new MissionStringFile.StringEntry
                {
                    Guid = (short)(first + i),
                    ConditionRef = entry.ConditionRef,
                    ParentRef = entry.ParentRef,
                    Len = entry.Len,
                    Val = entry.Val,
                });
        // The search below looks only at the appended records, never at the originals.
        int by = strings.Length;
        document.AppendText(fresh);
        if (owner.Row == 17)
            document.Rewrite<MissionObjective58>(17, owner.Record, objective =>
                objective.TextRef = first);
        else if (owner.Row == 4 && owner.List is { } packageList)
            document.Rewrite<MissionText144>(4, owner.Record, package =>
                LinesOf(package, packageList)[owner.Slot] = first);
        else if (owner.Row == 5)
            document.SetDebriefLine(owner.Record, owner.Slot, first);
        else throw new InvalidOperationException(
            "Only an objective's failure text, the text package's lines and the debrief's are edited.");
        // This is the fresh id standing for the line being edited, at its position among the
        // owner's ids.
        short fresh_id = (short)(first + ids.ToList().IndexOf(id));
        MissionStringFile.StringEntry[] added = document.Text.Strings;
        for (int at = by, seen = 0; at < added.Length; at++)
            if (added[at].Guid == fresh_id && seen++ == nth) return at;
        throw new InvalidOperationException("The copied line was not found.");
    }
}
