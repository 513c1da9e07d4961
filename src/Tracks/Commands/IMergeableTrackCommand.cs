namespace Game.Core.Tracks.Commands;

/// <summary>
/// A command that may fold a following command into itself instead
/// of stacking a new entry.
/// </summary>
public interface IMergeableTrackCommand : ITrackCommand
{
    /// <summary>True when the following command has been folded into this command.</summary>
    bool TryMerge(ITrackCommand next);
}
