/*
 * Undoable change of one object's anchor that can absorb later moves of the same object into a
 * single undo step.
 */
namespace Game.Core.Tracks.Commands;

public class MoveObjectCommand : IMergeableTrackCommand
{
    private readonly string _objectId;
    private AnchorData _newAnchor;
    private AnchorData _oldAnchor = null!;

    public MoveObjectCommand(string objectId, AnchorData newAnchor)
    {
        _objectId = objectId;
        _newAnchor = newAnchor?.Clone() ?? throw new TrackCommandException("Anchor is null.");
    }

    public string Description => $"Move object {_objectId}";

    public void Apply(TrackData track, TrackChangeSet changes)
    {
        var obj = track.Objects[CommandLookup.ObjectIndex(track, _objectId)];
        // Keeps the replaced anchor instance, and Revert puts that same instance back.
        _oldAnchor = obj.Anchor;
        obj.Anchor = _newAnchor.Clone();
        changes.MarkObjectAdded(_objectId);
    }

    public void Revert(TrackData track, TrackChangeSet changes)
    {
        track.Objects[CommandLookup.ObjectIndex(track, _objectId)].Anchor = _oldAnchor;
        changes.MarkObjectAdded(_objectId);
    }

    /// <summary>
    /// Takes over only the next command's target anchor. _oldAnchor stays as this command's Apply
    /// captured it, so one Revert returns to the anchor from before the whole drag.
    /// </summary>
    public bool TryMerge(ITrackCommand next)
    {
        if (next is MoveObjectCommand m && m._objectId == _objectId)
        {
            _newAnchor = m._newAnchor.Clone();
            return true;
        }

        return false;
    }
}
