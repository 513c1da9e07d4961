/*
 * Undoable switch of a spline between open and closed. It reports the wrap-around segment as
 * changed in both directions.
 */
namespace Game.Core.Tracks.Commands;

public class SetSplineClosedCommand : ITrackCommand
{
    private readonly string _splineId;
    private readonly bool _closed;
    private bool _old;

    public SetSplineClosedCommand(string splineId, bool closed)
    {
        _splineId = splineId;
        _closed = closed;
    }

    public string Description => _closed ? $"Close spline {_splineId}" : $"Open spline {_splineId}";

    public void Apply(TrackData track, TrackChangeSet changes) => Set(track, _closed, changes, true);

    public void Revert(TrackData track, TrackChangeSet changes) => Set(track, _old, changes, false);

    /// <summary>
    /// store is true only for Apply, so Revert does not overwrite the value it is restoring.
    /// </summary>
    private void Set(TrackData track, bool closed, TrackChangeSet changes, bool store)
    {
        var spline = CommandLookup.Spline(track, _splineId);
        if (store) _old = spline.Closed;
        spline.Closed = closed;

        // An empty spline has no wrap segment, so nothing is marked.
        if (spline.Knots.Count == 0)
            return;

        // The segment that appears or disappears is the one that wraps
        // around: from the last knot back to the first.
        var last = spline.Knots.Count - 1;
        changes.ChangedSegments.Add(spline.Knots[last].Id);
    }
}
