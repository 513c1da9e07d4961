/*
 * Undoable swap of the track info. Apply keeps the replaced instance and installs a copy of the
 * new one, Revert restores it, and neither records anything in the change set.
 */
namespace Game.Core.Tracks.Commands;

public class SetMetaCommand : ITrackCommand
{
    private readonly TrackMeta _newMeta;
    private TrackMeta? _oldMeta;

    public SetMetaCommand(TrackMeta meta) => _newMeta = meta.Clone();

    public string Description => "Edit track info";

    public void Apply(TrackData track, TrackChangeSet changes)
    {
        _oldMeta = track.Meta;
        track.Meta = _newMeta.Clone();
    }

    public void Revert(TrackData track, TrackChangeSet changes)
    {
        track.Meta = _oldMeta!;
    }
}
