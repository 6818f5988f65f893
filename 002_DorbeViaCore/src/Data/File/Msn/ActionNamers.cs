using System.Collections.Generic;
using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Any reads every list's Count, so none of the four may be null.
/// </summary>
public sealed record ActionNamers(
    IReadOnlyList<MsnRecordId> Timers,
    IReadOnlyList<MsnRecordId> Groups,
    IReadOnlyList<MsnRecordId> Objects,
    IReadOnlyList<MsnRecordId> Orders)
{
    /// <summary>True when at least one list holds an id.</summary>
    public bool Any => Timers.Count > 0 || Groups.Count > 0 || Objects.Count > 0 || Orders.Count > 0;
}
