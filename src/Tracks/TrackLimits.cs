namespace Game.Core.Tracks;

/// <summary>
/// Numeric limits of the track format (<c>specs/track-format.md</c>, §9),
/// overridable per instance (e.g., <c>clampRoadWidths</c> derives its interval
/// from <see cref="MinWidth"/>/<see cref="MaxWidth"/>).
/// </summary>
public class TrackLimits
{
    /// <summary>
    /// A new instance is made on every access, so changing the returned limits does not affect
    /// other callers.
    /// </summary>
    public static TrackLimits Default => new TrackLimits();

    /// <summary>Maximum number of splines per track; 16.</summary>
    public int MaxSplines = 16;

    /// <summary>Maximum total number of knots across all splines; 512.</summary>
    public int MaxKnotsTotal = 512;

    /// <summary>Maximum number of objects per track; 1024.</summary>
    public int MaxObjects = 1024;

    /// <summary>Maximum length of a track-local id; 64.</summary>
    public int MaxIdLength = 64;

    /// <summary>Maximum length of a track name; 64.</summary>
    public int MaxNameLength = 64;

    /// <summary>Maximum length of a track description; 1000.</summary>
    public int MaxDescriptionLength = 1000;

    /// <summary>Maximum author target time, ms; 3,600,000 (1 hour).</summary>
    public int MaxAuthorTimeMs = 3600000;

    /// <summary>Maximum absolute world coordinate, m; 5000.</summary>
    public float MaxCoordinate = 5000f;

    /// <summary>Maximum tangent length, m; 500.</summary>
    public float MaxTangentLength = 500f;

    /// <summary>Minimum road width, m; 4.0 (aligned with lane width, DESIGN.md §5.1).</summary>
    public float MinWidth = 4f;

    /// <summary>Maximum road width, m; 60.</summary>
    public float MaxWidth = 60f;

    /// <summary>Maximum object uniform scale; 100.</summary>
    public float MaxScale = 100f;

    /// <summary>Maximum magnitude of spline-mode offset components; 100.</summary>
    public float MaxOffset = 100f;

    /// <summary>Warning threshold for the knot spacing, unscaled arc length in manifold units, m; 5.0.</summary>
    public float WarnSegmentLength = 5f;

    /// <summary>Warning threshold: segment radius below this multiple of the segment's maximum road width (<c>tube</c> profiles and <c>none</c> corners are excluded).</summary>
    public float WarnRadiusToWidthRatio = 0.6f;

    /// <summary>Curvature-sample count for both the radius warning and the physical corner check (DESIGN.md §4.3, §5.18).</summary>
    public int CurvatureSamples = 24;
}
