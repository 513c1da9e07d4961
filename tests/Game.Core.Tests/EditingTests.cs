/*
 * Exercises TrackEditSession, which applies commands to the track it wraps and keeps undo and redo
 * history. Commands executed with the same merge key can fold into one undo step, but not while a
 * redo is pending. The dirty flag compares the current history position with the one marked saved.
 * A history limit drops the oldest steps. Rejected commands must leave both the track and the
 * history untouched. Each Execute, Undo and Redo returns a TrackChangeSet naming the segments,
 * knots and objects it touched, and that set is also raised through the Changed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Core.Tracks;
using Game.Core.Tracks.Commands;
using Xunit;

namespace Game.Core.Tests;

public class EditingTests
{
    /// <summary>
    /// The template has spline main with knots k1, k2 and k3, where k2 sits at z 120. Its first two
    /// objects are start_1 and finish_1, with start_1 anchored on k1.
    /// </summary>
    private static TrackData NewTrack() => TrackTemplates.NewTrack("ann", new DateTime(2026, 5, 1));

    private static float KnotZ(TrackData track, int index) => track.Splines[0].Knots[index].Position.Z;

    /// <summary>
    /// Only z varies, so KnotZ(track, 1) shows which move is currently applied.
    /// </summary>
    private static MoveKnotCommand MoveK2(float z) => new MoveKnotCommand("main", "k2", new Float3(0, 0.5f, z));

    private static IEnumerable<string> ObjectIds(TrackData track) => track.Objects.Select(o => o.Id);

    [Fact]
    public void SessionExecutesUndoesAndRedoesAKnotMove()
    {
        var session = new TrackEditSession(NewTrack());
        var seen = new List<TrackChangeSet>();
        // Changed fires once for Execute, once for Undo and once for Redo, which makes three
        // change sets.
        session.Changed += seen.Add;

        session.Execute(MoveK2(130));
        Assert.Equal(130, KnotZ(session.Track, 1));
        Assert.Equal("Move knot k2", session.UndoDescription);
        session.Undo();
        Assert.Equal(120, KnotZ(session.Track, 1));
        session.Redo();
        Assert.Equal(130, KnotZ(session.Track, 1));

        Assert.Equal(3, seen.Count);
        // Moving k2 changes both segments that touch it. A segment is named by its starting knot,
        // so these are k1 (k1→k2) and k2 (k2→k3).
        Assert.All(seen, c => Assert.Equal(new[] { "k1", "k2" }, c.ChangedSegments.OrderBy(id => id)));
    }

    [Fact]
    public void DragsWithOneKeyFoldIntoOneUndoStep()
    {
        var session = new TrackEditSession(NewTrack());
        var start = session.Track.Objects[0].Anchor;

        // Both knot moves share the key "drag" and fold into one step.
        session.Execute(MoveK2(121), "drag");
        session.Execute(MoveK2(122), "drag");
        // This object move also uses "drag", yet it becomes its own undo step, as the three undos
        // below show.
        session.Execute(new MoveObjectCommand("start_1", AnchorData.OnSpline("main", "k1", 0.2f)), "drag");
        // The two "move" executions fold together, so one undo returns T to 0.2.
        session.Execute(new MoveObjectCommand("start_1", AnchorData.OnSpline("main", "k1", 0.3f)), "move");
        session.Execute(new MoveObjectCommand("start_1", AnchorData.OnSpline("main", "k1", 0.4f)), "move");

        session.Undo();
        Assert.Equal(0.2f, session.Track.Objects[0].Anchor.T);
        session.Undo();
        // Undo puts back the original anchor instance, not an equal copy.
        Assert.Same(start, session.Track.Objects[0].Anchor);
        session.Undo();
        // A single undo reverts both 121 and 122, back to the template's 120.
        Assert.Equal(120, KnotZ(session.Track, 1));
        Assert.False(session.CanUndo);
    }

    [Fact]
    public void NoMergeIntoAStepWhileRedoIsPending()
    {
        var session = new TrackEditSession(NewTrack());
        session.Execute(MoveK2(121), "drag");
        session.Execute(new SetKnotRollCommand("main", "k2", 5), "roll");
        // Undoing the roll leaves a redo pending.
        session.Undo();

        // Even though its key matches the step below, this move becomes a new step and discards
        // the redo.
        session.Execute(MoveK2(125), "drag");

        Assert.False(session.CanRedo);
        session.Undo();
        // The earlier drag step is intact, so it was not merged with the new drag.
        Assert.Equal(121, KnotZ(session.Track, 1));
    }

    [Fact]
    public void DirtyFollowsTheSavedStateNotTheDepth()
    {
        var session = new TrackEditSession(NewTrack());
        session.Execute(MoveK2(121));
        // The dirty flag follows the position relative to the saved state, not how many steps
        // exist.
        Assert.True(session.IsDirty);
        session.Undo();
        Assert.False(session.IsDirty);
        session.Redo();
        session.MarkSaved();
        Assert.False(session.IsDirty);

        session.Undo();
        // Stepping below the saved point makes the track dirty again, and redo returns it to
        // clean.
        Assert.True(session.IsDirty);
        session.Redo();
        Assert.False(session.IsDirty);
        session.Undo();
        // Executing after an undo drops the saved step from the redo list. The track stays dirty
        // even at the saved depth.
        session.Execute(MoveK2(130));
        Assert.True(session.IsDirty);
    }

    [Fact]
    public void HistoryLimitDropsTheOldestStep()
    {
        // With a limit of 2, three steps (121, 122, 123) lose the oldest. Undo can then only go
        // 123 → 122 → 121.
        var session = new TrackEditSession(NewTrack(), historyLimit: 2);
        session.Execute(MoveK2(121));
        session.Execute(MoveK2(122));
        session.Execute(MoveK2(123));

        session.Undo();
        session.Undo();

        Assert.False(session.CanUndo);
        Assert.Equal(121, KnotZ(session.Track, 1));
    }

    [Fact]
    public void DeletingAKnotOrSplineTakesItsObjectsAndUndoRestoresThem()
    {
        var track = NewTrack();
        // The pillar anchored on k1 is inserted at index 1 to check that undo restores list
        // positions, not just membership.
        track.Objects.Insert(1, new TrackObjectData
        {
            Id = "deco_pillar_1", Type = "deco_pillar", Anchor = AnchorData.OnSpline("main", "k1", 0.5f),
        });
        // A world-anchored object depends on no spline and survives both deletions.
        track.Objects.Add(new TrackObjectData
        {
            Id = "deco_pillar_2", Type = "deco_pillar",
            Anchor = AnchorData.InWorld(new Float3(0, 0, 0), new Float3(0, 0, 0), new Float3(1, 1, 1)),
        });
        var ids = ObjectIds(track).ToList();
        var session = new TrackEditSession(track);

        // Deleting k1 also removes every object anchored on its segment: start_1 and
        // deco_pillar_1.
        var changes = session.Execute(new DeleteKnotCommand("main", "k1"));
        Assert.Equal(new[] { "finish_1", "deco_pillar_2" }, ObjectIds(track));
        // The order of removed ids is not fixed, so the ids are sorted before comparing.
        Assert.Equal(new[] { "deco_pillar_1", "start_1" }, changes.RemovedObjects.OrderBy(id => id));
        Assert.Equal(new[] { "k1" }, changes.RemovedKnots);
        session.Undo();
        // Undo reinserts the objects at their original indices.
        Assert.Equal(ids, ObjectIds(track));
        Assert.Equal("k1", track.Splines[0].Knots[0].Id);

        // Removing the spline takes all of its anchored objects, including finish_1 on a later
        // knot.
        session.Execute(new RemoveSplineCommand("main"));
        Assert.Equal(new[] { "deco_pillar_2" }, ObjectIds(track));
        Assert.Empty(track.Splines);
        session.Undo();
        Assert.Equal(ids, ObjectIds(track));
        Assert.Equal("main", track.Splines[0].Id);
    }

    /// <summary>
    /// The rejected commands are, in order: an empty knot id; knot id k3, which already exists;
    /// spline id main, which already exists; a new spline reusing k2 from main (knot ids are unique
    /// across the track); an empty object id; the existing object id finish_1; width 0; a NaN
    /// width; and a composite whose second part names the unknown knot k9.
    /// </summary>
    public static TheoryData<ITrackCommand> RejectedCommands => new()
    {
        new InsertKnotCommand("main", 1, new KnotData { Id = "" }),
        new InsertKnotCommand("main", 1, new KnotData { Id = "k3" }),
        new AddSplineCommand(new SplineData { Id = "main" }),
        new AddSplineCommand(new SplineData { Id = "side", Knots = { new KnotData { Id = "k9" }, new KnotData { Id = "k2" } } }),
        new PlaceObjectCommand(new TrackObjectData { Id = "", Type = "checkpoint" }),
        new PlaceObjectCommand(new TrackObjectData { Id = "finish_1", Type = "finish" }),
        new SetKnotWidthCommand("main", "k1", 0),
        new SetKnotWidthCommand("main", "k1", float.NaN),
        new CompositeCommand("Move two", MoveK2(200), new MoveKnotCommand("main", "k9", new Float3(0, 0, 0))),
    };

    [Theory]
    [MemberData(nameof(RejectedCommands))]
    public void RejectedCommandsLeaveTrackAndHistoryUnchanged(ITrackCommand command)
    {
        var session = new TrackEditSession(NewTrack());
        // Comparing serialized JSON catches any field change, including a first composite part
        // that was applied and not rolled back.
        var before = TrackSerializer.ToJson(session.Track);

        Assert.Throws<TrackCommandException>(() => session.Execute(command));

        Assert.Equal(before, TrackSerializer.ToJson(session.Track));
        // A rejected command adds no undo step.
        Assert.False(session.CanUndo);
    }

    [Fact]
    public void ProfileAndClosingMarkOnlyTheirSegment()
    {
        var session = new TrackEditSession(NewTrack());

        // A profile belongs to the segment its knot starts, so only k2 changes.
        Assert.Equal(new[] { "k2" }, session.Execute(new SetProfileCommand("main", "k2", "tube")).ChangedSegments);
        // Closing the spline adds the segment from the last knot back to the first, named k3.
        Assert.Equal(new[] { "k3" }, session.Execute(new SetSplineClosedCommand("main", true)).ChangedSegments);
        // Undo returns the change set of the step it reverted.
        Assert.Equal(new[] { "k3" }, session.Undo().ChangedSegments);
        Assert.False(session.Track.Splines[0].Closed);
    }

    [Fact]
    public void ChangeSetAddAndRemoveCancelEachOther()
    {
        var changes = new TrackChangeSet();
        changes.MarkObjectAdded("a");
        // An add followed by a remove of the same id leaves only a removal.
        changes.MarkObjectRemoved("a");
        Assert.Empty(changes.ChangedObjects);
        Assert.Equal(new[] { "a" }, changes.RemovedObjects);

        changes.MarkObjectAdded("a");
        changes.MarkKnotRemoved("k1");
        // A removal followed by an add of the same id leaves the object reported as changed and
        // cancels the knot removal.
        changes.MarkKnotAdded("k1");
        Assert.Equal(new[] { "a" }, changes.ChangedObjects);
        Assert.Empty(changes.RemovedObjects);
        Assert.Empty(changes.RemovedKnots);
    }
}
