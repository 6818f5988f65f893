using System.Collections.Generic;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>
/// One planned (not yet planted) map object, addressed by its stable identity. The display
/// fields (<c>TypeName</c>/<c>WeaponRefs</c>/<c>StartingCondition</c>/<c>AiCruiseSpeed</c>)
/// duplicate the resolver's snapshot so the page builder stays pure.
/// </summary>
internal sealed record PlannedObject(
    ObjectKey Key,
    MissionUnitKind Kind,
    int TypeIndex,
    string TypeName,
    IReadOnlyList<short> WeaponRefs,
    IReadOnlyList<short> WeaponSecondary,
    short StartingCondition,
    short AiCruiseSpeed,
    bool AiRadarActive,
    short Group,
    int MemberIndex,
    bool Squad,
    MissionSide Side,
    MissionMemberPlace Place);
