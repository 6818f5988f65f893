using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The input to a mission generation: the campaign's flags, the header words to overwrite and
/// the source of rolls.
/// </summary>
public sealed class MissionGeneration
{
// CONSTANTS

    public const int HeaderWords = 10;

// FIELDS

    private readonly short[] _flags;
    /// <summary>
    /// A null entry leaves that header word as loaded.
    /// </summary>
    private readonly short?[] _header;

// PROPERTIES

    public IReadOnlyList<short> Flags => _flags;
    public IReadOnlyList<short?> Header => _header;
    public Func<Func<short, int>> NewRoll { get; }

// CONSTRUCTORS

    public MissionGeneration(
        IReadOnlyList<short> flags, IReadOnlyList<short?> header, Func<Func<short, int>> newRoll
    ) {
        if (flags.Count != 1000)
            throw new ArgumentException(
                "The campaign flag array holds 1000 entries.", nameof(flags)
            );
        if (header.Count != HeaderWords)
            throw new ArgumentException(
                $"The header holds {HeaderWords} words.", nameof(header)
            );

        // Copies, so later changes to the caller's lists leave this generation unaffected.
        _flags = flags.ToArray();
        _header = header.ToArray();
        NewRoll = newRoll;
    }  // constructor

// METHODS

    /// <summary>
    /// This generation without <paramref name="words" />' overwrite, so those header words stay
    /// as loaded.
    /// </summary>
    public MissionGeneration WithoutOverwrite(params int[] words)
    {
        // Copied, so this generation keeps its overwrites. A word outside 0 to 9 throws.
        short?[] header = _header.ToArray();
        foreach (int word in words)
            header[word] = null;
        return new(_flags, header, NewRoll);
    }  // method WithoutOverwrite

    /// <summary>
    /// Loads the generator from the mission and text bytes with a copy of the campaign's flags,
    /// then overwrites its header.
    /// </summary>
    public MissionGenerator Run(byte[] msn, byte[] text)
    {
        // Each run gets its own copy of the flags and a fresh roll source, so runs do not affect
        // one another.
        MissionGenerator generator = MissionGenerator.Load(
            msn, text, _flags.ToArray(), new short[30], NewRoll()
        );
        // Written after loading, so the overwrites take the place of the loaded values.
        WriteHeader(generator.Header, _header);
        return generator;
    }  // method Run

    /// <summary>
    /// Overwrites the header words that <paramref name="words" /> gives a value for.
    /// </summary>
    public static void WriteHeader(short[] header, IReadOnlyList<short?> words)
    {
        // Stops at the shorter of the two, so extra words on either side are ignored.
        for (int word = 0; word < words.Count && word < header.Length; word++)
            if (words[word] is short value)
                header[word] = value;
    }  // method WriteHeader
}  // class MissionGeneration
