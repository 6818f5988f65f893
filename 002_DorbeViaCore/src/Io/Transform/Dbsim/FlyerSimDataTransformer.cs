using System.Text;
using DorbeVia.Core.Data.File.Dbsim;

namespace DorbeVia.Core.Io.Transform.Dbsim;

/// <summary>Reads and writes a flyer's simulation data: its display name, Latin-1 padded with NULs to
/// <see cref="NameSize"/> bytes; the rest of the file is not read.</summary>
public sealed class FlyerSimDataTransformer : ByteTransformer<FlyerSimData?>
{
    public const short NameSize = 16;

    /// <summary>Null for a file shorter than the name.</summary>
    public override FlyerSimData? Parse(byte[]? raw)
    {
        if (raw is null || raw.Length < NameSize) return null;
        SetBytes(raw);
        return new FlyerSimData { Name = IndexString(NameSize).TrimEnd('\0').Trim() };
    }

    public override byte[] Write(FlyerSimData? source)
    {
        var bytes = new byte[NameSize];
        Encoding.Latin1.GetBytes(source!.Name.AsSpan(0, Math.Min(source.Name.Length, NameSize)), bytes);
        return bytes;
    }
}
