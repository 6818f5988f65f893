using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Setting a mission group's team, as an edit recorded in the history.
/// </summary>
internal sealed class SideChanger
{
    private readonly MissionDocument _source;
    private readonly MissionIndex _index;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;

    public SideChanger(MissionDocument source, MissionIndex index, EditHistory history, SceneSync sync)
    {
        _source = source;
        _index = index;
        _history = history;
        _sync = sync;
    }

    /// <summary>
    /// Why a group's side cannot be changed, or null. The editor leaves the player's squad's
    /// team alone.
    /// </summary>
    public string? WhyFixed(short group)
    {
        var planned = _index.Group(group);
        if (planned is null)
        {
            return "Not found.";
        }

        return planned.IsSquad ? "The editor leaves the player's squad's team alone." : null;
    }

    /// <summary>
    /// Sets a group's team, records it as an edit, and brings the scene to agree with the new
    /// sides.
    /// </summary>
    public void Set(short group, MissionSide side)
    {
        // An unknown or fixed group, or one already on that side, makes no edit, so nothing empty
        // enters the history.
        if (WhyFixed(group) is not null || _index.Group(group)?.Side == side)
        {
            return;
        }

        MsnEdit change;
        try
        {
            // The sync sets each object's side from its new placement, so the scene follows the
            // edit.
            change = _sync.Run(() => _source.SetField(MsnField.GroupSide, group, (short)side));
        }
        catch (InvalidOperationException exception)
        {
            // A mission that fails validation stays as it is; the complaint says why.
            Console.Error.WriteLine($"Cannot change group {group}'s side: {exception.Message}");
            // Run throws before it syncs, so the scene is untouched and nothing is recorded.
            return;
        }

        // Recorded only after the edit and the sync have both succeeded.
        _history.Record(new RecordsEdit(_sync, change));
    }
}
