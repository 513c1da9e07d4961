using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Tracks.Commands;

/// <summary>
/// What a command changed. Built by every command and handed to the game,
/// so the world rebuilds only what is actually needed.
///
/// Segments are named by id of the knot that STARTS them, matching
/// SplineData and the baked mesh. The last knot of an open spline starts
/// nothing.
/// </summary>
public class TrackChangeSet
{
    /// <summary>
    /// Knot ids whose outgoing segment must be rebuilt.
    /// </summary>
    public readonly HashSet<string> ChangedSegments = new();

    /// <summary>Knot ids that no longer exist.</summary>
    public readonly HashSet<string> RemovedKnots = new();

    /// <summary>Ids of objects that were added or changed.</summary>
    public readonly HashSet<string> ChangedObjects = new();

    /// <summary>Ids of objects that no longer exist.</summary>
    public readonly HashSet<string> RemovedObjects = new();

    public bool IsEmpty =>
        ChangedSegments.Count == 0 &&
        RemovedKnots.Count == 0 &&
        ChangedObjects.Count == 0 &&
        RemovedObjects.Count == 0;

    /// <summary>
    /// Marks both segments touching a knot: the one it starts and the one ending at it. On a closed
    /// spline knot 0's previous is the last knot.
    /// </summary>
    public void MarkKnotAndPrevious(SplineData spline, int knotIndex)
    {
        if (spline.HasSegmentAfter(knotIndex))
            ChangedSegments.Add(spline.Knots[knotIndex].Id);

        var previous = PreviousKnotIndex(spline, knotIndex);
        if (previous >= 0)
            ChangedSegments.Add(spline.Knots[previous].Id);
    }

    /// <summary>
    /// No-op for the last knot of an open spline, which starts no segment.
    /// </summary>
    public void MarkSegment(SplineData spline, int knotIndex)
    {
        if (spline.HasSegmentAfter(knotIndex))
            ChangedSegments.Add(spline.Knots[knotIndex].Id);
    }

    /// <summary>
    /// Skips the HasSegmentAfter check, so this still marks a knot that may now be the last of an
    /// open spline and start nothing.
    /// </summary>
    public void MarkSegmentMaybeGone(SplineData spline, int knotIndex)
    {
        if (knotIndex >= 0 && knotIndex < spline.Knots.Count)
            ChangedSegments.Add(spline.Knots[knotIndex].Id);
    }

    /// <summary>
    /// Marks an object as added. Cancels a previous removal: a set that both
    /// removes and adds the same id would wrongly tell the game to delete an
    /// object that is, in fact, there.
    /// </summary>
    public void MarkObjectAdded(string objectId)
    {
        RemovedObjects.Remove(objectId);
        ChangedObjects.Add(objectId);
    }

    /// <summary>Marks an object as removed. Cancels a previous add.</summary>
    public void MarkObjectRemoved(string objectId)
    {
        ChangedObjects.Remove(objectId);
        RemovedObjects.Add(objectId);
    }

    public void MarkKnotRemoved(string knotId)
    {
        // A removed knot starts no segment, so any pending rebuild for it is dropped.
        ChangedSegments.Remove(knotId);
        RemovedKnots.Add(knotId);
    }

    /// <summary>Cancels a previous removal of the same knot (undo).</summary>
    public void MarkKnotAdded(string knotId)
    {
        RemovedKnots.Remove(knotId);
    }

    /// <summary>
    /// Returns -1 when there is no previous knot: index 0 on an open spline, or a closed spline
    /// with at most one knot. Example: closed, 5 knots, index 0 gives 4.
    /// </summary>
    internal static int PreviousKnotIndex(SplineData spline, int knotIndex)
    {
        if (knotIndex > 0)
            return knotIndex - 1;

        if (!spline.Closed || spline.Knots.Count <= 1)
            return -1;

        return spline.Knots.Count - 1;
    }
}
