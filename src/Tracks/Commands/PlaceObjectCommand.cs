/*
 * Undoable insertion of a copy of an object into the track's object list, at a given index or at
 * the end.
 */
using System;

namespace Game.Core.Tracks.Commands;

public class PlaceObjectCommand : ITrackCommand
{
    private readonly TrackObjectData _object;
    private readonly int? _index;

    public PlaceObjectCommand(TrackObjectData obj, int? index = null)
    {
        _object = obj.Clone();
        _index = index;
    }

    public string Description => $"Place {_object.Type}";

    public void Apply(TrackData track, TrackChangeSet changes)
    {
        // Checked before any change, so a rejected placement leaves the track as it was.
        if (string.IsNullOrEmpty(_object.Id) || track.FindObject(_object.Id) != null)
            throw new TrackCommandException($"Object id '{_object.Id}' is empty or already used.");

        var index = _index ?? track.Objects.Count;
        if (index < 0 || index > track.Objects.Count)
            throw new TrackCommandException($"Index {index} is outside the object list.");

        // A fresh copy is inserted each time, so the stored object is never the instance living in
        // the track.
        track.Objects.Insert(index, _object.Clone());
        changes.MarkObjectAdded(_object.Id);
    }

    public void Revert(TrackData track, TrackChangeSet changes)
    {
        track.Objects.RemoveAt(CommandLookup.ObjectIndex(track, _object.Id));
        changes.MarkObjectRemoved(_object.Id);
    }
}
