/*
 * Undoable swap of the track environment. Apply keeps the replaced instance and installs a fresh
 * copy of the new one, and Revert reinstalls the kept instance. Neither step records anything in
 * the change set.
 */
namespace Game.Core.Tracks.Commands;

public class SetEnvironmentCommand : ITrackCommand
{
    private readonly TrackEnvironment _newEnvironment;
    private TrackEnvironment? _oldEnvironment;

    public SetEnvironmentCommand(TrackEnvironment environment) => _newEnvironment = environment.Clone();

    public string Description => "Edit environment";

    public void Apply(TrackData track, TrackChangeSet changes)
    {
        _oldEnvironment = track.Environment;
        track.Environment = _newEnvironment.Clone();
    }

    public void Revert(TrackData track, TrackChangeSet changes)
    {
        track.Environment = _oldEnvironment!;
    }
}
