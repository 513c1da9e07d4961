/*
 * Shared error type and id lookups for the track commands. CommandLookup turns a missing spline,
 * knot or object into a TrackCommandException, which derives from InvalidOperationException, so
 * each command resolves an id in one line and callers catch one exception type.
 */
using System;

namespace Game.Core.Tracks.Commands
{
    /// <summary>
    /// Thrown when a command is applied to a document in a state it cannot change,
    /// e.g. a knot id that does not exist.
    /// </summary>
    public class TrackCommandException : InvalidOperationException
    {
        public TrackCommandException(string message) : base(message)
        {
        }
    }

    internal static class CommandLookup
    {
        public static SplineData Spline(TrackData track, string splineId)
            => track.FindSpline(splineId) ?? throw new TrackCommandException($"Spline '{splineId}' does not exist.");

        public static int KnotIndex(SplineData spline, string knotId)
        {
            var index = spline.IndexOfKnot(knotId);
            if (index < 0)
            {
                throw new TrackCommandException($"Knot '{knotId}' does not exist in spline '{spline.Id}'.");
            }

            return index;
        }

        public static int ObjectIndex(TrackData track, string objectId)
        {
            var index = track.Objects.FindIndex(o => o.Id == objectId);
            if (index < 0)
            {
                throw new TrackCommandException($"Object '{objectId}' does not exist.");
            }

            return index;
        }

        /// <summary>
        /// Scans every spline, so knot ids are checked for uniqueness across the whole track; a
        /// track with no splines gives false.
        /// </summary>
        public static bool KnotIdExists(TrackData track, string knotId)
        {
            foreach (var spline in track.Splines)
            {
                if (spline.IndexOfKnot(knotId) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
