/*
 * Undoable removal of one knot together with every object anchored to that knot. It remembers
 * enough to put both back at their old positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Tracks.Commands;

public class DeleteKnotCommand : ITrackCommand
{
    private readonly string _splineId;
    private readonly string _knotId;

    private KnotData? _removedKnot;
    private int _removedIndex;

    /// <summary>
    /// Apply fills this in ascending order. Each index is the object's position in the list before
    /// any removal.
    /// </summary>
    private readonly List<(int Index, TrackObjectData Object)> _removedObjects = new();

    public DeleteKnotCommand(string splineId, string knotId)
    {
        _splineId = splineId;
        _knotId = knotId;
    }

    public string Description => $"Delete knot {_knotId}";

    public void Apply(TrackData track, TrackChangeSet changes)
    {
        var spline = CommandLookup.Spline(track, _splineId);
        var index = CommandLookup.KnotIndex(spline, _knotId);

        _removedIndex = index;
        _removedKnot = spline.Knots[index];
        _removedObjects.Clear();

        for (var i = 0; i < track.Objects.Count; i++)
        {
            var anchor = track.Objects[i].Anchor;
            if (anchor != null && anchor.IsSpline && anchor.Spline == _splineId && anchor.Knot == _knotId)
                _removedObjects.Add((i, track.Objects[i]));
        }

        // Removing from the highest index down keeps the lower stored indices valid.
        for (var i = _removedObjects.Count - 1; i >= 0; i--)
        {
            track.Objects.RemoveAt(_removedObjects[i].Index);
            changes.MarkObjectRemoved(_removedObjects[i].Object.Id);
        }

        spline.Knots.RemoveAt(index);
        changes.MarkKnotRemoved(_knotId);

        if (spline.Knots.Count > 0)
        {
            // This runs after the removal, so it names the knot whose segment now reaches the
            // deleted knot's old neighbour. With open A, B, C, deleting B marks A and deleting A
            // marks nothing. With closed A, B, C, deleting A marks C.
            var previousIndex = TrackChangeSet.PreviousKnotIndex(spline, index);
            if (previousIndex >= 0)
                changes.MarkSegmentMaybeGone(spline, previousIndex);
        }
    }

    public void Revert(TrackData track, TrackChangeSet changes)
    {
        var spline = CommandLookup.Spline(track, _splineId);

        spline.Knots.Insert(_removedIndex, _removedKnot!);
        changes.MarkKnotAdded(_knotId);
        changes.MarkKnotAndPrevious(spline, _removedIndex);

        // Reinserting in ascending order puts each object back at its original index.
        foreach (var removed in _removedObjects.OrderBy(o => o.Index))
        {
            track.Objects.Insert(removed.Index, removed.Object);
            changes.MarkObjectAdded(removed.Object.Id);
        }
    }
}
