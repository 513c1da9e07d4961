/*
 * Undoable removal of one object by id. Apply remembers the instance and its index, and Revert
 * reinserts that same instance there, which relies on the list being as Apply left it.
 */
namespace Game.Core.Tracks.Commands;

public class RemoveObjectCommand : ITrackCommand
{
    private readonly string _objectId;

    private TrackObjectData? _removed;
    private int _index;

    public RemoveObjectCommand(string objectId)
    {
        _objectId = objectId;
    }

    public string Description => $"Remove object {_objectId}";

    public void Apply(TrackData track, TrackChangeSet changes)
    {
        _index = CommandLookup.ObjectIndex(track, _objectId);
        _removed = track.Objects[_index];
        track.Objects.RemoveAt(_index);
        changes.MarkObjectRemoved(_objectId);
    }

    public void Revert(TrackData track, TrackChangeSet changes)
    {
        track.Objects.Insert(_index, _removed!);
        changes.MarkObjectAdded(_objectId);
    }
}
