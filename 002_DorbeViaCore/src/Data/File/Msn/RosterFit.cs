using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
///   The type and weapon fit of a row-12, row-13 or row-14 record. A value the Random Table supplies
///   is read from, and written to, the record the option picked.
/// </summary>
public static class RosterFit {
  /// <summary>A HERC's ten weapon slots, each a weapon and the ammo for it.</summary>
  public const int Slots = 10;

  /// <summary>An empty slot: <c>"(SARH)"</c>.</summary>
  public const short Sarh = 0;

  /// <summary>An empty slot in a record built whole: <c>"(Filler)"</c>.</summary>
  public const short Filler = 5;

  /// <summary>The fields a Chassis writes: its type and its ten slots.</summary>
  /// <param name="type">The compiled chassis.</param>
  /// <param name="weapons">Each slot's weapon.</param>
  /// <param name="ammo">Each slot's ammo.</param>
  /// <returns>The fields to write, the type first.</returns>
  public static IReadOnlyList<(MsnField Field, short Value)> Chassis(short type, short[] weapons,
    short[] ammo) {
    // Type first, then each slot's weapon followed by its ammo, so ten slots give 21 fields. Both
    // arrays need at least ten entries.
    var fields = new List<(MsnField Field, short Value)> { (MsnField.MechType, type) };
    for (var slot = 0; slot < Slots; slot++) {
      fields.Add((MsnField.MechWeapon(slot), weapons[slot]));
      fields.Add((MsnField.MechAmmo(slot), ammo[slot]));
    }

    return fields;
  }

  /// <summary>The value in effect for a row-12, row-13 or row-14 record, the template's included.</summary>
  /// <param name="document">The document.</param>
  /// <param name="field">The word, which has to stand for a type or a fit.</param>
  /// <param name="guid">The record.</param>
  /// <param name="option">
  ///   The Random Table guidance on the row: a word the template supplies is read from the record
  ///   the option picked. Left out, the word is read from the record.
  /// </param>
  public static short Current(MissionDocument document, MsnField field, short guid,
    MsnRecordId? option = null) {
    // Only these words are types or fits: row 12's words 24 to 34 and 58 to 67, row 13's word 26
    // and row 14's word 4.
    bool isStanding = field.Row switch {
      12 => field.Word is >= 24 and < 35 or >= 58 and < 68,
      13 => field.Word == 26,
      14 => field.Word == 4,
      _ => false,
    };
    if (!isStanding) {
      throw new ArgumentOutOfRangeException(nameof(field),
        $"Row {field.Row}'s word {field.Word} is not a type or a fit.");
    }

    // A missing record throws even when the option could supply the value.
    var entry = document.Layout.Entry(field.Row, guid) ??
                throw new InvalidOperationException($"Row {field.Row} has no record with GUID {guid}.");
    // The option's record is read only when the template supplies the word and that record exists.
    // Otherwise the record's own word is read.
    if (option is { } chosen && document.SuppliedByTemplate(field, guid) &&
        document.RecordAt(chosen) is { } supply) {
      return field.Get(supply);
    }

    return field.Get(entry.Fields);
  }

  /// <summary>Whether any of the fields would change on the record.</summary>
  /// <param name="document">The document.</param>
  /// <param name="guid">The record.</param>
  /// <param name="fields">The values.</param>
  /// <param name="option">The Random Table guidance on the row.</param>
  public static bool Differs(MissionDocument document, short guid,
    IReadOnlyList<(MsnField Field, short Value)> fields, MsnRecordId? option = null) {
    // Each field goes through Current, so a word that is not a type or a fit throws instead of
    // counting as a change.
    return fields.Any(field => Current(document, field.Field, guid, option) != field.Value);
  }

  /// <summary>The template record of the first field that can be edited through a template, if any.</summary>
  /// <param name="document">The document.</param>
  /// <param name="guid">The record.</param>
  /// <param name="fields">The fields the write would move.</param>
  public static MsnRecordId? PickedTemplate(MissionDocument document, short guid,
    IEnumerable<MsnField> fields) {
    // Fields are tried in order, and the first that can be edited through a template decides.
    return fields.Where(field => RandomTableEditing.WhyNoTemplateField(document, field, guid) is null)
      .Select(field => document.TemplateOf(field, guid))
      .FirstOrDefault();
  }

  /// <summary>
  ///   Writes a Chassis or a Haulage to a record as one edit. A field that can be edited through the
  ///   option's template is written to the option's record instead.
  /// </summary>
  /// <param name="document">The document.</param>
  /// <param name="guid">The record.</param>
  /// <param name="fields">The values.</param>
  /// <param name="option">The Random Table guidance on the row.</param>
  /// <param name="takesGuidance">Whether a launching label's ID carries Random Table guidance.</param>
  public static MsnEdit Write(MissionDocument document, short guid,
    IReadOnlyList<(MsnField Field, short Value)> fields, MsnRecordId? option,
    Func<short, bool> takesGuidance) {
    // The whole write is refused before the edit starts, judged on the first field's row, so it is
    // never half applied.
    if (option is { } chosen && fields.Count > 0) {
      if (RandomTableEditing.WhyNoOptionEdit(document, fields[0].Field.Row, guid, chosen) is { } whyNot) {
        throw new InvalidOperationException(whyNot);
      }
    }

    // All of the field writes sit inside one Change, so they undo together.
    return document.Change(() => {
      foreach ((MsnField field, short value) in fields) {
        // A value already in effect is skipped, so a write that changes nothing adds nothing.
        if (Current(document, field, guid, option) == value) {
          continue;
        }

        if (option is { } target && RandomTableEditing.WhyNoTemplateField(document, field, guid) is null) {
          document.RewriteAt<MapObject>(target.Row, target.Index, record => field.Set(record, value));
          continue;
        }

        // A value only to drop the template's word is not added.
        if (value != field.Unset || !document.SuppliedByTemplate(field, guid)) {
          document.SetField(field, guid, value);
        }

        // This is read again after the write. If the value in effect still differs and the field
        // now edits through the template, the option's record takes it.
        if (option is { } alreadyBuilt && Current(document, field, guid, option) != value &&
            RandomTableEditing.WhyNoTemplateField(document, field, guid) is null) {
          document.RewriteAt<MapObject>(alreadyBuilt.Row, alreadyBuilt.Index, record => field.Set(record, value));
        }
        // An ammo word of a launcher slot that could not take the value is set to 0.
        else if (Current(document, field, guid, option) != value && field.Row == 12 &&
                 field.Word >= 58 &&
                 Launcher(document, guid, field.Word, option, takesGuidance) &&
                 Current(document, field, guid, option) != 0) {
          // Chassis lists each slot's weapon before its ammo, so the launcher test here already
          // sees the slot's new weapon.
          document.SetField(field, guid, 0);
        }
      }
    });
  }

  /// <summary>Whether an ammo word's paired slot holds a launcher.</summary>
  /// <param name="document">The document.</param>
  /// <param name="guid">The record.</param>
  /// <param name="ammoWord">The ammo word, which sits 58 past its slot's index.</param>
  /// <param name="option">The Random Table guidance on the row.</param>
  /// <param name="takesGuidance">Whether a launching label's ID carries Random Table guidance.</param>
  private static bool Launcher(MissionDocument document, short guid, int ammoWord,
    MsnRecordId? option, Func<short, bool> takesGuidance) {
    // Ammo word 58 pairs with slot 0, and 67 with slot 9.
    int slot = ammoWord - 58;
    return takesGuidance(Current(document, MsnField.MechWeapon(slot), guid, option));
  }

}
