/*
 * Pairs the string entries as they stood before and after one edit; MsnEdit.Combine keeps the
 * first edit's Before and the last edit's After.
 */
namespace DorbeVia.Core.Data.File.Msn;

using System.IO;

internal sealed record TextSides(
    MissionStringFile.StringEntry[] Before,
    MissionStringFile.StringEntry[] After);
