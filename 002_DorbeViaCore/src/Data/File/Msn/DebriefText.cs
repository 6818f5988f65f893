using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The debriefing messages of a mission: a record of slots at the start of the
/// mission's debrief bytes, each naming a message of the mission's text file,
/// and the mission's own debriefing movie.
/// </summary>
public static class DebriefText
{
    /// <summary>The byte length of the record.</summary>
    public const int RecordLength = 64;

    /// <summary>The number of message slots, in which a message sits by <em>position</em>, not by its <c>GUID</c>.</summary>
    public const int Slots = 30;

    /// <summary>The index of the 16-bit word holding the mission’s own movie’s GUID.</summary>
    private const int MovieWord = 31;

    /// <summary>The highest case of the loss outcome.</summary>
    private const short LossDrawBound = 11;

    /// <summary>The byte offset of slot <paramref name="slot"/> of record <paramref name="record"/>.</summary>
    public static int SlotOffset(int record, int slot) => (record * RecordLength) + ((1 + slot) * 2);

    /// <summary>The record of <paramref name="document"/>, or null when the block is too short to hold one.</summary>
    public static int? Record(MissionDocument document)
        => (document.Mission.DebriefBytes?.Length ?? 0) < RecordLength ? null : 0;

    /// <summary>
    /// The non-empty slots of <paramref name="document"/>, in slot order.
    /// A message’s position within the list is the key for save and move, never its <c>GUID</c>.
    /// </summary>
    public static IReadOnlyList<DebriefLine> Lines(MissionDocument document)
    {
        // Record is null below 64 bytes and 0 otherwise, so a short or missing block yields no
        // lines, and every slot read comes from the first record.
        if (Record(document) is not { } record) return [];
        var bytes = document.Mission.DebriefBytes!;
        var result = new List<DebriefLine>();
        for (int slot = 0; slot < Slots; slot++)
        {
            // SlotOffset skips the record's first word: slot 0 is read at byte 2 and slot 29 at
            // byte 60, each as a 16-bit value in machine byte order.
            short id = BitConverter.ToInt16(bytes, SlotOffset(record, slot));
            // Empty slots are dropped, but each kept line carries its slot number, so gaps stay
            // visible.
            if (id != MissionTextEditing.None) result.Add(new DebriefLine(slot, id));
        }
        return result;
    }

    /// <summary>
    /// The GUID of the mission’s own debriefing movie, or <c>-1</c> when it names none.
    /// </summary>
    public static short MovieRef(MissionDocument document)
    {
        if (Record(document) is not { } record) return MissionTextEditing.None;
        // Byte 62 is word 31 (MovieWord × 2), the last word of the 64-byte record.
        return BitConverter.ToInt16(document.Mission.DebriefBytes!, (record * RecordLength) + 62);
    }

    /// <summary>
    /// The value of the last movie choice that names the mission’s own movie under
    /// <paramref name="condition"/>, or null when there is none.
    /// </summary>
    public static short? MovieUnder(MissionDocument document, short condition)
    {
        short movie = MovieRef(document);
        var videos = document.Mission.MovieChoices ?? [];
        // The walk runs backwards so the last matching choice wins. When the mission names no
        // movie, the loop never runs.
        for (int i = videos.Length - 1; movie != MissionTextEditing.None && i >= 0; i--)
        {
            if (videos[i].GUID == movie && videos[i].ConditionRef == condition)
                return videos[i].Value;
        }
        return null;
    }

    /// <summary>
    /// The first slot whose message is the loss outcome, with its cases, or null
    /// when no slot holds one.
    ///
    /// <para>A slot holds the loss outcome when its message has one unconditioned
    /// entry followed by one entry for each of <see cref="LossCases"/>, whose
    /// conditions read as those cases in order.</para>
    /// </summary>
    public static LossLine? LossLineOf(MissionDocument document)
    {
        MissionStringFile.StringEntry[] strings = document.Text?.Strings ?? [];

        foreach (DebriefLine line in Lines(document))
        {
            // All text entries sharing the line's GUID, in file order. The first must carry no
            // condition; the other ten are checked against LossCases in order.
            var members = Enumerable.Range(0, strings.Length)
                .Where(i => strings[i].Guid == line.Id)
                .ToList();
            // The count check needs exactly 11 entries: 10 cases plus the unconditioned one.
            if (members.Count != LossCases.Count + 1 || strings[members[0]].ConditionRef != MissionStringFile.None)
                continue;
            List<LossCase> cases = [];
            for (int i = 0; i < LossCases.Count; i++)
            {
                MissionStringFile.StringEntry entry = strings[members[i + 1]];
                // One mismatch stops the walk, so cases stays short, the check below fails, and
                // the next slot is tried.
                if (PresenceRules.ReadCondition(document, entry.ConditionRef).Rule is not { } rule
                    || !rule.Equals(LossCases[i]))
                    break;
                // The entry's index is kept so each case can be found again in the text file.
                cases.Add(new LossCase(members[i + 1], entry.ConditionRef, rule, MissionTextEditing.Shown(entry.Val)));
            }
            if (cases.Count == LossCases.Count) return new LossLine(line, members[0], cases);
        }
        return null;
    }

    /// <summary>
    /// The condition slots whose message is an outcome this mission declares,
    /// first use first: the conditions of the messages of every slot but the loss
    /// outcome’s, then the conditions under which the mission’s own debriefing
    /// movie is chosen.
    /// </summary>
    public static IReadOnlyList<short> Outcomes(MissionDocument document)
    {
        LossLine? loss = LossLineOf(document);
        // With no loss line, lossId is null and the filter below excludes no message.
        short? lossId = loss?.Line.Id;
        var warnings = Lines(document).Select(line => line.Id)
            .Where(id => id != lossId)
            .ToHashSet();

        var results = new List<short>();
        // Walking the text file in order gives first-use order, and the Contains check keeps each
        // condition once.
        foreach (MissionStringFile.StringEntry entry in document.Text?.Strings ?? [])
        {
            if (warnings.Contains(entry.Guid)
                && entry.ConditionRef != MissionStringFile.None
                && !results.Contains(entry.ConditionRef))
                results.Add(entry.ConditionRef);
        }
        // The mission's own debriefing video keyed by a condition is an outcome too.
        short movie = MovieRef(document);
        // Movie conditions come after every text condition and never repeat one already listed.
        foreach (MovieChoice8 video in document.Mission.MovieChoices ?? [])
        {
            if (movie != MissionTextEditing.None
                && video.GUID == movie
                && video.ConditionRef != MissionStringFile.None
                && !results.Contains(video.ConditionRef))
                results.Add(video.ConditionRef);
        }
        return results;
    }

    /// <summary>
    /// This builds a rule with a single variable clause and no chance clause.
    /// </summary>
    private static PresenceRule Test(short flag, short op, short value)
        => new([new VariableClause(flag, op, value)], null);

    /// <summary>
    /// The cases of the loss outcome, in table order.
    /// </summary>
    public static IReadOnlyList<PresenceRule> LossCases { get; } =
    [
        Test(8, 281, 1),
        Test(8, 281, 2),
        Test(8, 285, 2),
        Test(9, 281, 1),
        Test(9, 281, 2),
        Test(9, 285, 2),
        Test(10, 281, 1).WithChance(new ChanceClause(11, 0, 9)),
        Test(10, 281, 1).WithChance(new ChanceClause(11, 10, 10)),
        Test(10, 281, 2),
        Test(10, 285, 2),
    ];
}
