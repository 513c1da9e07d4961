using System;
using System.Globalization;

namespace Game.Core.Tracks
{
    /// <summary>
    /// Builders for tracks that do not come from a file.
    /// </summary>
    public static class TrackTemplates
    {
        /// <summary>Default road width of a new track.</summary>
        public const float DefaultWidth = 14f;

        /// <summary>
        /// Profile id given to every segment of a new track.
        /// </summary>
        public const string DefaultProfile = "road_standard";

        /// <summary>Default elevation of the new road, above the ground plane.</summary>
        public const float DefaultRoadHeight = 0.5f;

        /// <summary>
        /// Length of each straight segment of a new track.
        /// </summary>
        public const float DefaultSegmentLength = 120f;

        /// <summary>
        /// A minimal playable track: three nodes 120 m apart on a straight line, a
        /// start on the first segment and a finish near the end of the last segment.
        /// </summary>
        public static TrackData NewTrack(string author, DateTime? now = null)
        {
            var forward = new Float3(0, 0, 30);
            // Timestamp is formatted as UTC with a literal Z in invariant culture, e.g.
            // 2024-05-01T09:30:00Z; a supplied "now" lets the output be fixed.
            var created = (now ?? DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

            var track = new TrackData
            {
                Meta =
                {
                    Name = "New Track",
                    Author = author ?? "",
                    Created = created,
                },
            };

            var spline = new SplineData { Id = "main" };
            spline.Knots.Add(new KnotData
            {
                Id = "k1",
                Position = new Float3(0, DefaultRoadHeight, 0),
                TangentIn = forward * -1, TangentOut = forward,
                Profile = DefaultProfile, Width = DefaultWidth,
            });
            spline.Knots.Add(new KnotData
            {
                Id = "k2",
                Position = new Float3(0, DefaultRoadHeight, DefaultSegmentLength),
                TangentIn = forward * -1, TangentOut = forward,
                Profile = DefaultProfile, Width = DefaultWidth,
            });
            spline.Knots.Add(new KnotData
            {
                Id = "k3",
                Position = new Float3(0, DefaultRoadHeight, 2 * DefaultSegmentLength),
                TangentIn = forward * -1, TangentOut = forward,
                Profile = DefaultProfile, Width = DefaultWidth,
            });
            track.Splines.Add(spline);

            track.Objects.Add(new TrackObjectData
            {
                Id = "start_1",
                Type = TrackIds.ObjectStart,
                Anchor = AnchorData.OnSpline("main", "k1", 0.15f, new Float2(0, 0)),
            });
            track.Objects.Add(new TrackObjectData
            {
                Id = "finish_1",
                Type = TrackIds.ObjectFinish,
                Anchor = AnchorData.OnSpline("main", "k2", 0.85f, new Float2(0, 0)),
            });
            return track;
        }
    }
}
