/*
 * Immutable record pairing a label and editor target with table-usage details.
 */
namespace Brirator.Engine.Editor;

internal sealed record RandomTableUser(
    string Label,
    EditorSelection Target,
    int? Shown,
    bool OtherTable,
    RandomTableUnused? Unused);
