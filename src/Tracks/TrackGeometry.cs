using System;

namespace Game.Core.Tracks;

/// <summary>
/// Segment geometry of the track format: the cubic Bézier behind a Catmull-Rom
/// spline and its minimum curve radius (DESIGN.md §4.3). Pure manifold
/// geometry — no Unity dependency, independent of the world transform.
/// </summary>
public static class TrackGeometry
{
    /// <summary>Position on the Bézier of the segment between two knots at the parameter <c>t</c> (DESIGN.md §4.3).</summary>
    public static Float3 Evaluate(KnotData a, KnotData b, float t)
    {
        // The tangents are relative, so the inner Bézier control points are the knot position plus
        // the tangent. A tangent of zero gives a control point on the knot.
        var p0 = a.Position;
        var p1 = a.Position + a.TangentOut;
        var p2 = b.Position + b.TangentIn;
        var p3 = b.Position;
        var u = 1f - t;
        return p0 * (u * u * u) + p1 * (3f * u * u * t) + p2 * (3f * u * t * t) + p3 * (t * t * t);
    }

    /// <summary>
    /// The minimum, over the segment between two knots, of the curve radius in
    /// manifold units — the smallest circumradius over consecutive samples of
    /// the Bézier. Straight segments yield <c>float.PositiveInfinity</c>.
    /// </summary>
    public static float MinimumRadius(KnotData a, KnotData b, int samples)
    {
        // At least 3 samples are needed to get a single triangle. With samples = 24 there are 25
        // points and 23 consecutive triples.
        samples = Math.Max(samples, 3);
        // When every triple is collinear the result stays infinite, so a straight segment reports
        // no radius limit.
        float minimum = float.PositiveInfinity;
        Float3 previous = Evaluate(a, b, 0f);
        var current = Evaluate(a, b, 1f / samples);
        for (int i = 2; i <= samples; i++)
        {
            var next = Evaluate(a, b, (float)i / samples);
            float radius = CircumRadius(previous, current, next);
            if (radius < minimum)
            {
                minimum = radius;
            }

            previous = current;
            current = next;
        }

        return minimum;
    }

    /// <summary>
    /// Circumradius of the triangle through three points: <c>|ab|·|bc|·|ca| /
    /// (2·area)</c>. Infinite for collinear points.
    /// </summary>
    public static float CircumRadius(Float3 a, Float3 b, Float3 c)
    {
        float lengthAb = (b - a).Length;
        float lengthBc = (c - b).Length;
        float lengthCa = (a - c).Length;
        float doubleArea = Float3.Cross(b - a, c - a).Length;
        // Near-collinear or repeated points would divide by almost zero. A doubled area below 1e-6
        // counts as straight.
        if (doubleArea < 1e-6f)
        {
            return float.PositiveInfinity;
        }

        // Worked example: the points (0,0), (1,0), (0,1) give sides 1, 1 and √2 and a doubled area
        // of 1, so r = √2/2 ≈ 0.707.
        return lengthAb * lengthBc * lengthCa / (2f * doubleArea);
    }
}
