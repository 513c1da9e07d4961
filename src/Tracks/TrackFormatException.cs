using System;

namespace Game.Core.Tracks;

/// <summary>
/// Thrown when a track is parseable but violates the format's rules. Holds the
/// first fatal validation message.
/// </summary>
public class TrackFormatException : Exception
{
    /// <summary>
    /// The inner exception keeps the cause, for example a JSON error, when a load failure is
    /// wrapped.
    /// </summary>
    public TrackFormatException(string message, Exception inner = null)
        : base(message, inner)
    {
    }
}
