/*
 * Marker base type for the places an editor move can be sent.
 */
namespace Brirator.Engine.Editor;

internal abstract record MoveTarget;
