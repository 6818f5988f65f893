using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn14;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// One draw, what it may be and how often, read straight off the records that make it.
/// </summary>
/// <param name="Range">The value this option stands for.</param>
/// <param name="Template">The table's record holding <paramref name="Range"/>.</param>
/// <param name="Draws">
/// How many of the table's draws give this one, counted against the table's
/// <see cref="RecordType.DrawsBetweenTwoNumbers"/> bound.
/// </param>
public sealed record RandomTableOption(short Range, MsnRecordId Template, int Draws);

/// <summary>
/// A randomiser, which is what a mission uses where it wants one of several vehicles.
/// </summary>
/// <param name="Bound">The bound the table draws below.</param>
/// <param name="Options">What the draw may be, in the order the records are written.</param>
/// <param name="SameKey">Other records reading this table, which share its chances across vehicles.</param>
/// <param name="WhyFixed">Why <see cref="Options"/> cannot be edited here.</param>
public sealed record RandomTable(short Guid, short Key, short Bound, short Requires, int Row,
    IReadOnlyList<RandomTableOption> Options, IReadOnlyList<short> SameKey, string? WhyFixed)
{
    /// <summary>Draws no option has.</summary>
    public int Leftover => Math.Max(Bound, (short)0) - Options.Sum(option => option.Draws);

    /// <summary>
    /// How often <paramref name="draws"/> turns up, as a percentage of <see cref="Bound"/>.
    /// </summary>
    public double Percent(int draws) => Bound <= 0 ? 0 : draws * 100d / Bound;
}
