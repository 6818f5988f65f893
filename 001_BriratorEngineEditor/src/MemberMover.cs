using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;

namespace Brirator.Engine.Editor;

/// <summary>
/// Moves one object into or out of an existing group. MemberMoves decides
/// the move; everything here is how that decision reaches the mission.
/// </summary>
internal sealed class MemberMover
{
    private readonly MissionDocument _source;
    private readonly MissionIndex _index;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    /// <summary>
    /// Holds only the latest request; a second Request before RunRequest replaces the first.
    /// </summary>
    private Func<string?>? _requested;

    public MemberMover(MissionDocument source, MissionIndex index,
        EditHistory history, SceneSync sync)
    {
        _source = source;
        _index = index;
        _history = history;
        _sync = sync;
    }

    public string? Failure { get; private set; }

    /// <summary>
    /// Why the object cannot be moved to the group, or null where it can.
    /// </summary>
    public string? WhyNoMove(SceneObject placed, short group)
    {
        if (_index.KeyOf(placed) is not ObjectKey key) return "Not found.";

        return MemberMoves.WhyNoMove(
            _source, key.Row, key.Guid, group, BaseObject.IsGroundVehicle);
    }

    /// <summary>
    /// Asks for the object to move, to take effect between frames.
    /// </summary>
    public void Request(SceneObject placed, short group)
        => _requested = () =>
        {
            // The key and the position are read when the request runs, so an object removed
            // meanwhile reports "Not found.".
            if (_index.KeyOf(placed) is not ObjectKey key) return "Not found.";

            // Where the object stands in the scene now
            var at = placed.Object.Position;

            MsnEdit edit;
            try
            {
                edit = _sync.Run(() =>
                    MemberMoves.Move(_source, key.Row, key.Guid, group,
                        BaseObject.IsGroundVehicle, (at.X, at.Y, at.Z)));
            }
            catch (InvalidOperationException e)
            {
                return e.Message;
            }

            // Recorded only after the move succeeds, so a failed move leaves no undo step.
            _history.Record(new RecordsEdit(_sync, edit));
            return null;
        };

    public void RunRequest()
    {
        if (_requested is not { } request) return;
        // Cleared before running, so a request that throws is not retried on the next frame.
        _requested = null;
        // Replaced on every run that has a request, and null after a success.
        Failure = request();
    }
}
