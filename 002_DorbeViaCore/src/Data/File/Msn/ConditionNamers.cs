using System.Collections.Generic;
using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
///     The record and text lookups used when rendering mission conditions.
/// </summary>
public sealed record ConditionNamers(
    IReadOnlyList<MsnRecordId> Records,
    IReadOnlyList<int> Text)
{
    /// <summary>
    /// False only when both the record and text lookups are empty.
    /// </summary>
    public bool Any => Records.Count > 0 || Text.Count > 0;
}
