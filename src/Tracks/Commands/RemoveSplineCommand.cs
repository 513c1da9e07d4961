/*
 * Undoable removal of a whole spline along with every object anchored to it. Revert restores the
 * spline at its old list position and each object at its old index.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Tracks.Commands;

public class RemoveSplineCommand : ITrackCommand
{
    private readonly string _splineId;

    private SplineData? _removed;
    private int _index;
    private readonly List<(int Index, TrackObjectData Object)> _removedObjects = new();

    public RemoveSplineCommand(string splineId) => _splineId = splineId;

    public string Description => $"Remove spline {_splineId}";

    public void Apply(TrackData track, TrackChangeSet changes)
    {
        _removed = CommandLookup.Spline(track, _splineId);
        _index = track.Splines.IndexOf(_removed);

        _removedObjects.Clear();
        for (var i = 0; i < track.Objects.Count; i++)
        {
            var anchor = track.Objects[i].Anchor;
            // Matches an anchor on any knot of this spline, not only on a single knot.
            if (anchor != null && anchor.IsSpline && anchor.Spline == _splineId)
                _removedObjects.Add((i, track.Objects[i]));
        }

        // Descending removal keeps the lower recorded indices valid.
        for (var i = _removedObjects.Count - 1; i >= 0; i--)
        {
            track.Objects.RemoveAt(_removedObjects[i].Index);
            changes.MarkObjectRemoved(_removedObjects[i].Object.Id);
        }

        track.Splines.RemoveAt(_index);

        foreach (var knot in _removed.Knots)
            changes.MarkKnotRemoved(knot.Id);
    }

    public void Revert(TrackData track, TrackChangeSet changes)
    {
        // The spline goes back before the objects, so their anchors refer to an existing spline
        // again. Every knot is re-announced, and each segment it starts is marked changed.
        track.Splines.Insert(_index, _removed!);

        for (var i = 0; i < _removed!.Knots.Count; i++)
        {
            changes.MarkKnotAdded(_removed.Knots[i].Id);
            changes.MarkSegment(_removed, i);
        }

        foreach (var removed in _removedObjects.OrderBy(o => o.Index))
        {
            track.Objects.Insert(removed.Index, removed.Object);
            changes.MarkObjectAdded(removed.Object.Id);
        }
    }
}
