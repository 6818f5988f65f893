/*
 * Holds a mission file's order record, row 15. MissionFileTransformer reads its eleven words in
 * declaration order, after MapObject's GUID, and writes them back the same way.
 */
namespace DorbeVia.Core.Data.File.Msn;

/// <summary>An order (row 15): 11 words, the verb at word 4.</summary>
public class MissionOrder22 : MapObject
{
    public short ConditionRef { get; set; }
    public short RandomTableKey { get; set; }
    public short CompoundConditionPartner { get; set; }
    public short Verb { get; set; }
    public short FormationId { get; set; }
    public short PointRef { get; set; }
    public short RouteRef { get; set; }
    public short SubjectKind { get; set; }
    public short SubjectRef { get; set; }
    public short ActionRef { get; set; }
}
