namespace Game.Core.Tracks.Commands;

/// <summary>A reversible editor edit.</summary>
public interface ITrackCommand
{
    /// <summary>Human-readable action name, e.g. "Move knot".</summary>
    string Description
    {
        get;
    }

    /// <summary>
    /// Apply and Revert must be exact inverses so undo and redo return the track to the same state;
    /// both record what they touched into changes.
    /// </summary>
    void Apply(TrackData track, TrackChangeSet changes);
    void Revert(TrackData track, TrackChangeSet changes);
}
