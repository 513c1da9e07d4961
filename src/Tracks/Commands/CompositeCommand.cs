using System.Collections.Generic;

namespace Game.Core.Tracks.Commands
{
    /// <summary>
    /// Several commands that undo as one. Used when an action has to change more
    /// than one thing.
    /// </summary>
    public class CompositeCommand : ITrackCommand
    {
        private readonly List<ITrackCommand> _commands;

        public CompositeCommand(string description, params ITrackCommand[] commands)
        {
            Description = description;
            _commands = new List<ITrackCommand>(commands);
        }

        public string Description { get; }

        /// <summary>
        /// Each sub-command gets the same change set, so the marks of all of them are combined.
        /// </summary>
        public void Apply(TrackData track, TrackChangeSet changes)
        {
            // Applied in order; if one fails, the ones already applied are
            // reverted before the error is re-thrown, so the track is never
            // left half-changed.
            for (var i = 0; i < _commands.Count; i++)
            {
                try
                {
                    _commands[i].Apply(track, changes);
                }
                catch
                {
                    // Only commands before i are reverted; the failing one is assumed to have
                    // changed nothing.
                    for (var j = i - 1; j >= 0; j--)
                    {
                        _commands[j].Revert(track, changes);
                    }

                    throw;
                }
            }
        }

        public void Revert(TrackData track, TrackChangeSet changes)
        {
            // Reverted in reverse order so each command sees the state it left behind.
            for (var i = _commands.Count - 1; i >= 0; i--)
            {
                _commands[i].Revert(track, changes);
            }
        }
    }
}
