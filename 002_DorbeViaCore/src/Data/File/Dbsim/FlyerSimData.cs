namespace DorbeVia.Core.Data.File.Dbsim;

/// <summary>A flyer type's simulation data (dat\NAME.DAT); the name its status display shows leads it.</summary>
public sealed class FlyerSimData
{
    public string Name { get; set; } = "";
}
