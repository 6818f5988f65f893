namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The extension data in a mission file's tail: the <c>BRIRATOR</c> member.
/// </summary>
public sealed record MissionExtensions
{
// CONSTANTS

    public const short CurrentVersion = 1;

    /// <summary>
    /// The Brirator-only flag, the member's only defined flag bit.
    /// </summary>
    private const short BriratorOnlyFlag = 1;

    /// <summary>
    /// Eight signature bytes, then the version word at offset 8 and the body length word at offset
    /// 10.
    /// </summary>
    private const int HeaderSize = 12;

// FIELDS

    /// <summary>
    /// The member: a twelve-byte header, then the two-byte flags field.
    /// </summary>
    public static ReadOnlySpan<byte> Signature => "BRIRATOR"u8;

// PROPERTIES

    public short Version { get; init; } = CurrentVersion;
    public bool BriratorOnly { get; init; }
    public short OtherFlags { get; init; }
    public byte[] Unread { get; init; } = [];

    /// <summary>
    /// True when writing the member back would carry anything beyond the defaults. A version other
    /// than CurrentVersion counts too.
    /// </summary>
    public bool Any =>
        BriratorOnly || OtherFlags != 0 || Unread.Length != 0 || Version != CurrentVersion;

// METHODS

    /// <summary>
    /// The extension member at the start of <paramref name="bytes" />, if that is what is there,
    /// and the number of bytes it spans.
    /// </summary>
    public static MissionExtensions Read(
        ReadOnlySpan<byte> bytes, out int length
    ) {
        length = 0;
        // On a missing or short header the result is null and length stays 0.
        if (bytes.Length < HeaderSize || !bytes[..Signature.Length].SequenceEqual(Signature))
            return null;

        short version = Word(bytes, 8);
        // Read unsigned, so a body may span up to 65535 bytes.
        int bodyLength = (ushort)Word(bytes, 10);
        // A body running past the end of the bytes means no member, not a truncated one.
        if (bytes.Length < HeaderSize + bodyLength)
            return null;
        ReadOnlySpan<byte> body = bytes.Slice(HeaderSize, bodyLength);
        // A body under two bytes reads as no flags set.
        short flags = body.Length >= 2 ? Word(body, 0) : (short)0;
        // For example, a five-byte body gives a length of 17.
        length = HeaderSize + bodyLength;

        return new()
        {
            Version = version,
            BriratorOnly = (flags & BriratorOnlyFlag) != 0,
            OtherFlags = (short)(flags & ~BriratorOnlyFlag),
            Unread = body.Length > 2 ? body[2..].ToArray() : []
        };
    }

    /// <summary>
    /// The member's bytes.
    /// </summary>
    public byte[] Write()
    {
        byte[] bytes = new byte[HeaderSize + 2 + Unread.Length];
        Signature.CopyTo(bytes);
        Put(bytes, 8, Version);
        Put(bytes, 10, (short)(2 + Unread.Length));
        // OtherFlags is stored with the Brirator-only bit cleared, so OR-ing it back restores the
        // original flags word.
        Put(bytes, 12, (short)((ushort)OtherFlags | (BriratorOnly ? BriratorOnlyFlag : 0)));
        Unread.CopyTo(bytes, HeaderSize + 2);
        return bytes;
    }

    /// <summary>
    /// Words are little-endian: low byte first.
    /// </summary>
    private static short Word(ReadOnlySpan<byte> bytes, int at) =>
        (short)(bytes[at] | (bytes[at + 1] << 8));

    private static void Put(byte[] bytes, int at, short value)
    {
        bytes[at] = (byte)value;
        bytes[at + 1] = (byte)(value >> 8);
    }
}  // record MissionExtensions
