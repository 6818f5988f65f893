using Brirator.Engine.Shell;

namespace Brirator.Engine.Editor;

// Names and meanings of the campaign variables that a mission's conditions read and its script actions write. The
// file stores only their numbers.
internal static class CampaignVariableLabels
{
    /// <summary>
    /// Only variables 21 to 63 are looked up in ShellHangar as grants or unlocks.
    /// </summary>
    private const int FirstGrantFlag = 21;
    private const int LastGrantFlag = 63;

    // The three variables set to a random number at each load, and the bound of that number.
    private const int FirstDrawnFlag = 4;
    /// <summary>
    /// Exclusive, so each random number lies between 0 and 11.
    /// </summary>
    private const int DrawnFlagBound = 12;
    private static readonly string[] Ordinals = ["First", "Second", "Third"];

    // The two values of the previous mission's outcome.
    private const short Won = 1;
    private const short NotWon = 0;

    private const int KilogramsPerTon = 1000;

    // The whole of what a command's variable may be set to, in the order the picker offers them.
    public static IReadOnlyList<short> Set { get; } = [0, 1, 2, 4, 5, 6, 8, 9, 10];

    /// <summary>
    /// Only variables that have an Effect are listed. Variables 0 to 10 have none, so they never
    /// appear here.
    /// </summary>
    public static IReadOnlyList<short> ReadAfter { get; } = Enumerable.Range(0, 64)
        .Where(flag => Effect(flag) != null)
        .Select(flag => (short)flag)
        .ToList();

    // True for the three variables the game sets to a random number at every mission's load.
    public static bool IsRandomNumber(int flag) => flag is >= FirstDrawnFlag and < FirstDrawnFlag + 3;

    public static string? Label(int flag)
    {
        return flag switch
        {
            0 => "Outcome of the previous mission",
            1 => "Campaign chapter (0 on practice missions)",
            2 => "Mission index in chapter (first is 0)",
            >= FirstDrawnFlag and < FirstDrawnFlag + 3 => $"{Ordinals[flag - FirstDrawnFlag]} random number (0 to {DrawnFlagBound - 1}, picked at each load)",
            8 => "Squad HERCs written off after the previous mission",
            9 => "Squadmates killed in the previous mission",
            10 => "Squadmates the player took down in the previous mission",
            _ => null,
        };
    }

    // The same meaning as a phrase for a sentence. At the debrief the variables describe the mission that just ran.
    public static string Phrase(int flag, bool atDebrief = false)
    {
        return flag switch
        {
            0 => atDebrief ? "the outcome of the mission" : PlainPhrase(flag),
            8 => atDebrief ? "the number of squad HERCs written off after the mission" : PlainPhrase(flag),
            9 => atDebrief ? "the number of squadmates killed in the mission" : PlainPhrase(flag),
            10 => atDebrief ? "the number of squadmates the player took down in the mission" : PlainPhrase(flag),
            _ => PlainPhrase(flag),
        };
    }

    private static string PlainPhrase(int flag)
    {
        if (flag is >= FirstDrawnFlag and < FirstDrawnFlag + 3)
        {
            return $"the {Ordinals[flag - FirstDrawnFlag].ToLowerInvariant()} random number";
        }

        return flag switch
        {
            0 => "the outcome of the previous mission",
            1 => "the campaign chapter",
            2 => "the mission index in its chapter",
            8 => "the number of squad HERCs written off after the previous mission",
            9 => "the number of squadmates killed in the previous mission",
            10 => "the number of squadmates the player took down in the previous mission",
            _ => Effect(flag) is { } meaning ? $"campaign variable {flag} ({Lower(meaning)})" : $"campaign variable {flag}",
        };
    }

    public static string Name(int flag) => Label(flag) ?? Numbered(flag, Effect(flag));

    public static string? Effect(int flag)
    {
        if (flag == 20)
        {
            return $"Salvage paid at the debrief: {25} tons for each 1";
        }

        if (flag is < FirstGrantFlag or > LastGrantFlag)
        {
            return null;
        }

        // The first match wins: a unit grant, then a weapon unlock, then a chassis unlock.
        if (ShellHangar.UnitGrantWeapon(flag) is { } weapon)
        {
            return $"{WeaponName(weapon)} units the debrief adds to the armory";
        }

        if (ShellHangar.WeaponUnlock(flag) is var (unlocksWeapon, onPassage))
        {
            return $"Unlocks {WeaponName(unlocksWeapon)} at the debrief when it holds {onPassage}";
        }

        if (ShellHangar.ChassisUnlock(flag) is var (unlocksChassis, at))
        {
            return $"Unlocks the {DorbeVia.Core.Data.Struct.Herc.HercLUT.GetById((short)unlocksChassis)?.Name ?? $"chassis {unlocksChassis}"} at the debrief when it holds {at}";
        }

        return null;
    }

    // What a script action that writes the variable does to it.
    public static string? WriteLabel(int flag)
    {
        return flag switch
        {
            0 => "Outcome of the previous mission; the debrief replaces it with this one's",
            1 => "Campaign chapter; the next mission's load sets it again",
            2 => "Mission index in chapter; the next mission's load sets it again",
            >= FirstDrawnFlag and < FirstDrawnFlag + 3 => $"{Ordinals[flag - FirstDrawnFlag]} random number; the next mission's load sets it again",
            8 => "Squad HERCs written off after the previous mission; the debrief replaces it",
            9 => "Squadmates killed in the previous mission; the debrief replaces it",
            10 => "Squadmates the player has taken down in this mission",
            _ => null,
        };
    }

    /// <summary>
    /// WriteLabel takes precedence over Effect. With neither, only the number is shown.
    /// </summary>
    public static string WritePhrase(int flag) => (WriteLabel(flag) ?? Effect(flag)) is { } label
        ? $"campaign variable {flag} ({Lower(label)})"
        : $"campaign variable {flag}";

    public static string WriteName(int flag) => WriteLabel(flag) ?? Numbered(flag, Effect(flag));

    private static string Numbered(int flag, string? meaning) => meaning == null ? $"Campaign variable {flag}" : $"Campaign variable {flag}: {meaning}";

    /// <summary>
    /// Lower-cases only a capital that is followed by a lower-case letter. "Salvage paid" becomes
    /// "salvage paid", while a leading "HERCs" is kept as it is.
    /// </summary>
    private static string Lower(string text) => text.Length > 1 && char.IsUpper(text[0]) && char.IsLower(text[1])
        ? char.ToLowerInvariant(text[0]) + text[1..]
        : text;

    private static string WeaponName(int weapon) => DorbeVia.Core.Data.Struct.WeaponLUT.GetById(weapon)?.Name ?? $"weapon {weapon}";

    /// <summary>
    /// Only variable 0 has named values. Each comes with the condition that tests for it: Won is
    /// "greater than 0" (285 with operand 0) and Not won is "less than 1" (283 with operand 1).
    /// </summary>
    public static IReadOnlyList<VariableMeaning> Meanings(int flag, bool atDebrief = false) => flag == 0
        ? [
            new(Won, "Won", (atDebrief ? "the mission" : "the previous mission") + " was won", 285, NotWon),
            new(NotWon, "Not won", (atDebrief ? "the mission" : "the previous mission") + " was not won", 283, Won),
        ]
        : [];

    public static VariableMeaning? MeaningOf(DorbeVia.Core.Data.File.Msn.VariableClause clause, bool atDebrief = false)
    {
        // A clause names a meaning only when exactly one value satisfies it. For example, "greater
        // or equal 0" holds for both 0 and 1, so it gives null.
        var matches = Meanings(clause.Variable, atDebrief).Where(meaning => Holds(clause, meaning.Value)).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    // 281 and 282 hold on equal and different, 283 to 286 on less than, less or equal, greater than and greater or
    // equal.
    public static bool Holds(DorbeVia.Core.Data.File.Msn.VariableClause clause, short value)
        => clause.Operator switch
        {
            281 => value == clause.Value,
            282 => value != clause.Value,
            283 => value < clause.Value,
            284 => value <= clause.Value,
            285 => value > clause.Value,
            286 => value >= clause.Value,
            _ => false,
        };
}

// One value a variable may hold, with the condition that tests for it.
internal sealed record VariableMeaning(short Value, string Name, string Sentence, short Operator, short Operand);
