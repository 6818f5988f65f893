namespace DorbeVia.Core.Data.File.Cfg;

/// <summary>Prefs.cfg's bytes, kept as they were read.</summary>
public class Prefs {
    public byte[] Options { get; set; } = [];
}
