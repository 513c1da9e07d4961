/*
 * Undoable change of one object's nullable order value. Apply records the previous value,
 * including null. Both directions report the object through MarkObjectAdded, which here marks it
 * as changed.
 */
namespace Game.Core.Tracks.Commands;

public class SetObjectOrderCommand : ITrackCommand
{
    private readonly string _objectId;
    private readonly int? _order;
    private int? _old;

    public SetObjectOrderCommand(string objectId, int? order)
    {
        _objectId = objectId;
        _order = order;
    }

    public string Description => $"Set order of {_objectId}";

    public void Apply(TrackData track, TrackChangeSet changes)
    {
        var obj = track.Objects[CommandLookup.ObjectIndex(track, _objectId)];
        _old = obj.Order;
        obj.Order = _order;
        changes.MarkObjectAdded(_objectId);
    }

    public void Revert(TrackData track, TrackChangeSet changes)
    {
        track.Objects[CommandLookup.ObjectIndex(track, _objectId)].Order = _old;
        changes.MarkObjectAdded(_objectId);
    }
}
