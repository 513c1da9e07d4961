/*
 * Undoable command that inserts a copy of a spline and reports its knots and segments as changed.
 * Apply checks ids and the index before touching the track, so a rejected Apply leaves the track
 * unchanged. Revert finds the spline by id and removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Tracks.Commands;

public class AddSplineCommand : ITrackCommand
{
    private readonly SplineData _spline;
    private readonly int? _index;

    public AddSplineCommand(SplineData spline, int? index = null)
    {
        // The spline is copied here and again on each Apply, so later edits to the caller's spline
        // or to the inserted one never reach the stored template.
        _spline = spline.Clone();
        _index = index;
    }

    public string Description => $"Add spline {_spline.Id}";

    public void Apply(TrackData track, TrackChangeSet changes)
    {
        if (string.IsNullOrEmpty(_spline.Id) || track.FindSpline(_spline.Id) != null)
            throw new TrackCommandException($"Spline id '{_spline.Id}' is empty or already used.");

        var ids = new HashSet<string>();
        foreach (var knot in _spline.Knots)
        {
            if (string.IsNullOrEmpty(knot.Id) || !ids.Add(knot.Id) || CommandLookup.KnotIdExists(track, knot.Id))
                throw new TrackCommandException($"Knot id '{knot.Id}' is empty or already used.");
        }

        // A null index appends, and Count itself is a valid insert position.
        var index = _index ?? track.Splines.Count;
        if (index < 0 || index > track.Splines.Count)
            throw new TrackCommandException($"Index {index} is outside the spline list.");

        var clone = _spline.Clone();
        track.Splines.Insert(index, clone);

        // MarkSegment skips a knot that starts no segment, such as the last knot of an open
        // spline.
        for (var i = 0; i < clone.Knots.Count; i++)
        {
            changes.MarkKnotAdded(clone.Knots[i].Id);
            changes.MarkSegment(clone, i);
        }
    }

    public void Revert(TrackData track, TrackChangeSet changes)
    {
        var spline = CommandLookup.Spline(track, _spline.Id);
        track.Splines.Remove(spline);

        foreach (var knot in spline.Knots)
            changes.MarkKnotRemoved(knot.Id);
    }
}
