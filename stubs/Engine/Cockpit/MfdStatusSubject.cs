// Stands in for the engine's MFD status display: real work, the names it shows for a unit's type.
using Brirator.Engine.World;
using DorbeVia.Core.Data.File;
using DorbeVia.Core.Data.File.Dbsim;

namespace Brirator.Engine.Cockpit;

public static class MfdStatusSubject
{
    /// <summary>The string group the status display names structures and vehicles from.</summary>
    private const int SilhouetteNames = 23;

    /// <summary>A structure or vehicle's name on the status display: its silhouette's string; null without one.</summary>
    public static string? BaseName(BaseType baseType, StringFile? silhouettes) => silhouettes?.Text(SilhouetteNames, baseType.SilhouetteIndex);

    /// <summary>A flyer type's name on the status display: the one its data leads with, else its table name.</summary>
    public static string FlyerTypeName(FlyerSimData? flyer, string name) => flyer is { Name.Length: > 0 } ? flyer.Name : name;
}
