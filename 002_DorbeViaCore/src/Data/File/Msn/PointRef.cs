using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// A pointer into a record in a change file.
/// </summary>
public readonly record struct PointRef(
    MsnRecordId Record,
    int Field
);  // struct PointRef
