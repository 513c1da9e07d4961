using System;
using System.Globalization;

namespace Game.Core.Tracks;

/// <summary>
/// Generates track-local ids for the build tools (editor, <c>track import</c>)
/// without a random dependency: the smallest <c>prefix + N</c> not already
/// used within the track (<c>specs/track-format.md</c>, §2, §5.3).
/// </summary>
public static class TrackIdGenerator
{
    /// <summary>Smallest free <c>k&lt;N&gt;</c> id across the whole track (knot ids are track-wide).</summary>
    public static string NewKnotId(TrackData track)
    {
        // Knot ids must be unique across the whole track, so every spline is searched and not only
        // the spline being edited.
        return NewId("k", id =>
        {
            foreach (var spline in track.Splines)
            {
                if (spline.IndexOfKnot(id) >= 0)
                {
                    return true;
                }
            }

            return false;
        });
    }

    /// <summary>Smallest free <c>spline&lt;N&gt;</c> id across the whole track.</summary>
    public static string NewSplineId(TrackData track)
    {
        return NewId("spline", id => track.FindSpline(id) != null);
    }

    /// <summary>Smallest free <c>&lt;type&gt;_&lt;N&gt;</c> id across the whole track.</summary>
    public static string NewObjectId(TrackData track, string type)
    {
        return NewId(type + "_", id => track.FindObject(id) != null);
    }

    /// <summary>
    /// The scan is linear from 1 and fills gaps. For example, with k1 and k3 in use the next id is
    /// k2. The result depends only on the current ids.
    /// </summary>
    private static string NewId(string prefix, Func<string, bool> exists)
    {
        int n = 1;
        while (true)
        {
            string candidate = prefix + n.ToString(CultureInfo.InvariantCulture);
            if (!exists(candidate))
            {
                return candidate;
            }

            n++;
        }
    }
}
