using System.Collections.ObjectModel;
using System.IO.Compression;
using DorbeVia.Core.Data.File.Dat.Sim;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// A mission's files travel together as one .hcm, a zip named for the mission: its .MSN, its text files, the optional .ABT, and the zone a custom-map
/// mission is played on.
///
/// Only the bundle's own files are read: a .MSN, a .ABT, the text files with the given extensions, and a zone's .DAT and .DBA. Anything else it holds is
/// ignored on read.
/// </summary>
public sealed class MissionBundle
{
    public const string Extension = ".hcm";

    public const string MissionExtension = ".MSN";

    public const int MaxFileSize = 16 * 1024 * 1024;

    public const int MaxEntries = 32;

    public const int MaxEntrySize = 4 * 1024 * 1024;

    private readonly Dictionary<string, byte[]> _texts;

    private MissionBundle(string name, byte[] msn, Dictionary<string, byte[]> texts, MissionAbout? about, ZoneFiles? zone)
    {
        Name = name;
        Msn = msn;
        _texts = texts;
        About = about;
        Zone = zone;
    }

    // The mission's name, the .MSN's file stem, the name the bundle's contents are recorded under.
    public string Name { get; }

    public byte[] Msn { get; }

    // The extensions of the bundle's text files. Its About may be missing, and a mission plays on the base map unless its bundle holds the custom map's zone.
    public IReadOnlyCollection<string> TextExtensions => _texts.Keys;

    public MissionAbout? About { get; }

    public ZoneFiles? Zone { get; }

    // The text file's contents for an extension, looked up in upper case, the case the bundle's texts are keyed in.
    public byte[]? Text(string extension) => _texts.GetValueOrDefault(extension.ToUpperInvariant());

    /// <summary>
    /// The bundle at <paramref name="path"/>, or null with the reason it will not read.
    /// </summary>
    public static MissionBundle? Read(string path, IReadOnlyCollection<string> textExtensions, out string? failure)
    {
        var bytes = ReadFile(path, out failure);
        return bytes is not null ? Read(bytes, textExtensions, out failure) : null;
    }

    /// <summary>
    /// The raw bytes of the file at <paramref name="path"/>, capped at <see cref="MaxFileSize"/>, or null with the reason when it will not read.
    /// </summary>
    public static byte[]? ReadFile(string path, out string? failure)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var bytes = ReadCapped(stream, MaxFileSize);
            // With MaxFileSize at 16 MiB the message reads 16 MB.
            failure = bytes is not null ? null : $"{Path.GetFileName(path)} is larger than {MaxFileSize / (1024 * 1024)} MB.";

            return bytes;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failure = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// The bundle's contents, or null with the reason it is refused: too large, too many files, a file in a folder or named twice, no .MSN, two of a kind,
    /// a file not named as the mission is, no text, a zone header without its heightmap or the reverse, a file larger than its limit, or the zip's own
    /// failure. Every file is read fully before anything is returned.
    /// </summary>
    public static MissionBundle? Read(byte[] bundle, IReadOnlyCollection<string> textExtensions, out string? failure)
    {
        // The same limit ReadFile applies, kept for bytes that come from elsewhere.
        if (bundle.Length > MaxFileSize)
        {
            failure = $"The bundle is larger than {MaxFileSize / (1024 * 1024)} MB.";
            return null;
        }

        // The try covers the whole read, so a bad entry met later while decompressing is also
        // reported as an unreadable zip.
        try
        {
            using var archive = new ZipArchive(new MemoryStream(bundle, false), ZipArchiveMode.Read);
            return Read(archive, textExtensions, out failure);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException)
        {
            failure = $"The bundle is not a readable zip archive: {exception.Message}";
            return null;
        }
    }

    private static MissionBundle? Read(ZipArchive archive, IReadOnlyCollection<string> textExtensions, out string? failure)
    {
        ReadOnlyCollection<ZipArchiveEntry> entries = archive.Entries;

        // Counted before any entry is looked at, so an oversized listing is refused without a name
        // check or a read.
        if (entries.Count > MaxEntries)
        {
            failure = $"The bundle holds {entries.Count} files, more than the {MaxEntries} a bundle may hold.";
            return null;
        }

        ZipArchiveEntry? msn = null;
        ZipArchiveEntry? about = null;
        ZipArchiveEntry? header = null;
        ZipArchiveEntry? heightmap = null;
        var texts = new List<(string Extension, ZipArchiveEntry Entry)>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            var name = entry.FullName;

            // A separator anywhere also catches folder entries, whose names end in a slash.
            if (name.Contains('/') || name.Contains('\\'))
            {
                failure = $"The bundle holds {name}, in a folder; its files belong at its top level.";
                return null;
            }

            // Names compare ignoring case, so A.MSN and a.msn count as the same file. An empty
            // name is refused here too.
            if (name.Length == 0 || !names.Add(name))
            {
                failure = $"The bundle holds two files named {name}.";
                return null;
            }

            var extension = Path.GetExtension(name);

            if (extension.Equals(MissionExtension, StringComparison.OrdinalIgnoreCase))
            {
                if (msn is not null)
                {
                    failure = $"The bundle holds two missions, {msn.FullName} and {name}.";
                    return null;
                }

                msn = entry;
            }
            else if (extension.Equals(MissionAbout.Extension, StringComparison.OrdinalIgnoreCase))
            {
                if (about is not null)
                {
                    failure = $"The bundle holds two about files, {about.FullName} and {name}.";
                    return null;
                }

                about = entry;
            }
            else if (extension.Equals(".DAT", StringComparison.OrdinalIgnoreCase))
            {
                if (header is not null)
                {
                    failure = $"The bundle holds two zone headers, {header.FullName} and {name}.";
                    return null;
                }

                header = entry;
            }
            else if (extension.Equals(".DBA", StringComparison.OrdinalIgnoreCase))
            {
                if (heightmap is not null)
                {
                    failure = $"The bundle holds two zone heightmaps, {heightmap.FullName} and {name}.";
                    return null;
                }

                heightmap = entry;
            }
            else if (textExtensions.Any(text => text.Equals(extension, StringComparison.OrdinalIgnoreCase)))
            {
                texts.Add((extension.ToUpperInvariant(), entry));
            }
        }

        if (msn is null)
        {
            failure = $"The bundle holds no {MissionExtension} file.";
            return null;
        }

        // Every file carries the mission's name: a bundle whose files do not is refused rather than having its names rewritten.
        var stem = Path.GetFileNameWithoutExtension(msn.FullName);

        // Compared ignoring case, so MISSION.txt passes for a mission.MSN. Every check here runs
        // before any entry is decompressed.
        var misnamed = texts.Select(text => (ZipArchiveEntry?)text.Entry).Append(about).Append(header).Append(heightmap).FirstOrDefault(entry =>
            entry is not null && !Path.GetFileNameWithoutExtension(entry.FullName).Equals(stem, StringComparison.OrdinalIgnoreCase));

        if (misnamed is not null)
        {
            failure = $"The bundle's {misnamed.FullName} is not named for its mission, {msn.FullName}.";
            return null;
        }

        // A mission without any text file of its own is refused.
        if (texts.Count == 0)
        {
            failure = $"The bundle holds no text for {msn.FullName}: a {string.Join(", ", textExtensions)} file named {stem}.";
            return null;
        }

        // A zone is its header and its heightmap together, so a custom-map mission's zone is both or neither.
        if ((header is null) != (heightmap is null))
        {
            // The missing file is named from the stem, so a lone mission.DBA is reported as
            // lacking mission.DAT.
            var missing = stem + (header is null ? ".DAT" : ".DBA");
            failure = $"The bundle holds {(header ?? heightmap!).FullName} and no {missing}; a zone takes both.";
            return null;
        }

        var msnBytes = ReadEntry(msn, MaxEntrySize, out failure);

        if (msnBytes is null)
        {
            return null;
        }

        var texts0 = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var (extension, entry) in texts)
        {
            var contents = ReadEntry(entry, MaxEntrySize, out failure);

            if (contents is null)
            {
                return null;
            }

            // No key repeats here: texts share the mission's stem and names are unique ignoring
            // case, so two texts with one extension were already refused as a repeated name.
            texts0[extension] = contents;
        }

        MissionAbout? about2 = null;

        if (about is not null)
        {
            var bytes = ReadEntry(about, MissionAbout.MaxSize, out failure);

            if (bytes is null)
            {
                return null;
            }

            // Parse refuses no content, so an about file under its size limit always reads.
            about2 = MissionAbout.Parse(bytes);
        }

        ZoneFiles? zone = null;

        if (header is not null && heightmap is not null)
        {
            var headerBytes = ReadEntry(header, ZoneFiles.MaxHeightmapSize, out failure);
            // The heightmap is read only when the header was, so failure keeps the reason of
            // whichever read failed first.
            var heightmapBytes = headerBytes is not null ? ReadEntry(heightmap, ZoneFiles.MaxHeightmapSize, out failure) : null;

            if (heightmapBytes is null)
            {
                return null;
            }

            zone = ZoneFiles.Read(headerBytes!, heightmapBytes, out var zoneFailure);

            if (zone is null)
            {
                failure = $"{header.FullName} and {heightmap.FullName}: {zoneFailure}";
                return null;
            }
        }

        failure = null;

        // The bundle's Name is the stem as the .MSN is written in the zip, whatever case the other
        // entries use.
        return new MissionBundle(stem, msnBytes, texts0, about2, zone);
    }

    /// <summary>
    /// A bundle's zip holding the mission, each of its texts, and its about and zone when it travels with one, each under the mission's file name with its
    /// own extension: the form <see cref="Read(byte[], IReadOnlyCollection{string}, out string?)"/> reads back. A blank <paramref name="about"/> is not
    /// written, and a mission with no <paramref name="zone"/> travels as what it is, one that plays on the base map.
    /// </summary>
    public static byte[] Write(string name, byte[] msn, IReadOnlyDictionary<string, byte[]> texts, MissionAbout? about, ZoneFiles? zone)
    {
        using var stream = new MemoryStream();

        // The archive writes its central directory when disposed, so it must be closed before
        // ToArray, and leaveOpen keeps the stream usable for that.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            void Add(string extension, byte[] bytes)
            {
                using var entry = archive.CreateEntry(name + extension, CompressionLevel.Optimal).Open();
                entry.Write(bytes);
            }

            Add(MissionExtension, msn);

            foreach (var (extension, bytes) in texts)
            {
                // Upper case matches the keys Read gives texts, and every entry takes the mission
                // name as its stem, as Read requires.
                Add(extension.ToUpperInvariant(), bytes);
            }

            if (about is not null && !about.IsBlank)
            {
                Add(MissionAbout.Extension, about.Write());
            }

            if (zone is not null)
            {
                Add(".DAT", zone.WriteHeader());
                Add(".DBA", zone.WriteHeightmap());
            }
        }

        // ToArray copies the whole buffer whatever the stream's position.
        return stream.ToArray();
    }

    // One entry's bytes when it fits its limit, or null with the reason it does not.
    private static byte[]? ReadEntry(ZipArchiveEntry entry, int limit, out string? failure)
    {
        // Set first so that both refusals below carry it. With MaxEntrySize it reads 4096 KB, and
        // with MissionAbout.MaxSize it reads 64 KB.
        failure = $"{entry.FullName} is larger than the {limit / 1024} KB a bundle's file may be.";

        if (entry.Length > limit)
        {
            return null;
        }

        using var from = entry.Open();
        // entry.Length is the size the zip records, but the bytes are still counted as they
        // decompress, so an entry whose record understates it still stops at the limit.
        var bytes = ReadCapped(from, limit);

        if (bytes is null)
        {
            return null;
        }

        failure = null;
        return bytes;
    }

    private static byte[]? ReadCapped(Stream stream, int limit)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int count;

        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checked before writing, so a stream of exactly limit bytes is accepted and one byte
            // more returns null.
            if (memory.Length + count > limit)
            {
                return null;
            }

            memory.Write(buffer, 0, count);
        }

        return memory.ToArray();
    }
}
