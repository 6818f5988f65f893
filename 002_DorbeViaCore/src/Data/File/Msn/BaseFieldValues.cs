namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// One field of one object, read, set and cleared against what supplies it.
///
/// The rosters and the slots layer differ in what they write through
/// (<see cref="RosterEditing"/> and <see cref="ArrivalEditing"/> each have a
/// refusal message, an undo entry, and a <c>Why</c> to ask before either).
/// The question they share is which number a field is: its own word where the
/// mission's record carries it, otherwise what a condition row supplies.
/// </summary>
public static class BaseFieldValues
{
    /// <summary>What the object starts with.</summary>
    public static short Current(MissionDocument document, MsnField field, short guid)
        => field.Get(Entry(document, field.Row, guid).Fields);

    /// <summary>
    /// The file's value per condition.
    ///
    /// Only variations that set the field's word count, and where several
    /// name the same condition the last one wins.
    /// </summary>
    public static IReadOnlyList<FieldOverride> Overrides(MissionDocument document, MsnField field, short guid)
    {
        var overrides = new List<FieldOverride>();

        // Variations that do not set this field's word are ignored.
        foreach (var variation in Entry(document, field.Row, guid).Variations.Where(variation => variation.Words.Contains(field.Word)))
        {
            var found = new FieldOverride(variation.Condition, field.Get(variation.Fields));
            var already = overrides.FindIndex(known => known.Condition == variation.Condition);

            // A later variation for the same condition replaces the earlier value but keeps its
            // place in the list.
            if (already >= 0)
                overrides[already] = found;
            else
                overrides.Add(found);
        }

        return overrides;
    }

    /// <summary>
    /// Gives the record its own number, or clears it when
    /// <paramref name="value"/> is the field's unset value.
    ///
    /// Where clearing is refused and the object does not already hold the
    /// unset value, <paramref name="templateRefusal"/> is the message.
    /// </summary>
    public static MsnEdit Set(MissionDocument document, MsnField field, short guid, short value, string templateRefusal)
    {
        // Any value other than the unset value is written directly.
        if (value != field.Unset)
            return document.Change(() => document.SetField(field, guid, value));

        // When UnsetBaseField refuses, the caller's message replaces the error only if the object
        // does not already hold the unset value. Otherwise the original exception passes through.
        try
        {
            return document.Change(() => document.UnsetBaseField(field, guid));
        }
        catch (InvalidOperationException) when (Current(document, field, guid) != value)
        {
            throw new InvalidOperationException(templateRefusal);
        }
    }

    /// <summary>
    /// A missing record throws, naming the row and GUID.
    /// </summary>
    private static LayoutEntry Entry(MissionDocument document, int row, short guid)
        => document.Layout.Entry(row, guid)
            ?? throw new InvalidOperationException($"Row {row} has no record with GUID {guid}.");
}

/// <summary>One condition's value of a field.</summary>
public sealed record FieldOverride(short Condition, short Value);
