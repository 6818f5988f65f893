
/*
 * Two move-target records with value equality: one wraps an ObjectKey, the other a short Guid plus
 * Detach and Carry flags that default to false.
 */
namespace Brirator.Engine.Editor;

internal sealed record ObjectTarget(ObjectKey Key) : MoveTarget;

internal sealed record GroupTarget(short Guid, bool Detach = false, bool Carry = false) : MoveTarget;
