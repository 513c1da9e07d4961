using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Game.Core.Tracks;

/// <summary>
/// Content hash of a track — the identity behind global/seasonal leaderboards
/// and replay validity (<c>specs/track-format.md</c>, §5). All geometry and
/// gameplay fields count, ids included; metadata (name, author, created,
/// description) does not, so a rename keeps leaderboards intact.
/// </summary>
public static class TrackHasher
{
    /// <summary>Float decimals kept by the canonical serialization.</summary>
    public const int FloatDecimals = 3;

    /// <summary>
    /// SHA-256 of <see cref="ToCanonicalString"/> (encoded to UTF-8) as a
    /// lowercase 64-character hex string.
    /// </summary>
    public static string ComputeHash(TrackData track)
    {
        // The hash covers the canonical string and not the saved file, so whitespace, property
        // order and metadata in the file do not change it.
        string canonical = ToCanonicalString(track);
        using (var sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// The canonical gameplay content: a single-line JSON with alphabetically
    /// sorted fields, floats rounded to 3 decimals with invariant culture, the
    /// environment first and then splines and objects in list order, and no
    /// optional absent field (specs/track-format.md §5). Intended for the
    /// header of replays (<c>recorder</c>/<c>validator</c>) and leaderboards.
    /// </summary>
    public static string ToCanonicalString(TrackData track)
    {
        if (track == null)
        {
            throw new ArgumentNullException(nameof(track));
        }

        var sb = new StringBuilder();
        sb.Append('{');
        // A missing environment is hashed with the defaults, the same as a track that has the
        // default environment object.
        var env = track.Environment ?? new TrackEnvironment();
        sb.Append("\"environment\":{");
        // The keys are written by hand in alphabetical order, seed before theme. A new field must
        // go in its sorted place, or every existing hash changes.
        Key(sb, "seed").Append(env.Seed.ToString(CultureInfo.InvariantCulture)).Append(',');
        Key(sb, "theme");
        Str(sb, env.Theme);
        sb.Append("},");
        sb.Append("\"splines\":[");
        // Splines and objects keep their list order, so reordering them changes the hash even when
        // the content is the same.
        for (int i = 0; i < track.Splines.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            WriteSpline(sb, track.Splines[i]);
        }

        sb.Append("],");
        sb.Append("\"objects\":[");
        for (int i = 0; i < track.Objects.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            WriteObject(sb, track.Objects[i]);
        }

        sb.Append("]}");
        return sb.ToString();
    }

    private static void WriteSpline(StringBuilder sb, SplineData spline)
    {
        sb.Append('{');
        // The knot keys below are also in alphabetical order: id, pos, profile, roll, tanIn,
        // tanOut, width.
        Key(sb, "closed").Append(spline.Closed ? "true" : "false").Append(',');
        Key(sb, "id");
        Str(sb, spline.Id);
        sb.Append(',');
        Key(sb, "knots").Append('[');
        for (int k = 0; k < spline.Knots.Count; k++)
        {
            if (k > 0)
            {
                sb.Append(',');
            }

            var knot = spline.Knots[k];
            sb.Append('{');
            Key(sb, "id");
            Str(sb, knot.Id);
            sb.Append(',');
            Key(sb, "pos");
            Vec(sb, knot.Position);
            sb.Append(',');
            Key(sb, "profile");
            Str(sb, knot.Profile);
            sb.Append(',');
            Key(sb, "roll");
            Num(sb, knot.Roll);
            sb.Append(',');
            Key(sb, "tanIn");
            Vec(sb, knot.TangentIn);
            sb.Append(',');
            Key(sb, "tanOut");
            Vec(sb, knot.TangentOut);
            sb.Append(',');
            Key(sb, "width");
            Num(sb, knot.Width);
            sb.Append('}');
        }

        sb.Append("]}");
    }

    private static void WriteObject(StringBuilder sb, TrackObjectData o)
    {
        // A null anchor is hashed the same as a default spline anchor whose fields are all null.
        var anchor = o.Anchor ?? new AnchorData();
        sb.Append('{');
        Key(sb, "anchor").Append('{');
        // Every anchor key is always written, with null when absent, so a spline anchor and a
        // world anchor share one fixed layout.
        Key(sb, "knot");
        Str(sb, anchor.Knot);
        sb.Append(',');
        Key(sb, "mode");
        Str(sb, anchor.Mode);
        sb.Append(',');
        Key(sb, "offset");
        if (anchor.Offset.HasValue)
        {
            Vec(sb, anchor.Offset.Value);
        }
        else
        {
            sb.Append("null");
        }

        sb.Append(',');
        Key(sb, "pos");
        NullableVec(sb, anchor.Position);
        sb.Append(',');
        Key(sb, "rot");
        NullableVec(sb, anchor.Rotation);
        sb.Append(',');
        Key(sb, "scale");
        NullableVec(sb, anchor.Scale);
        sb.Append(',');
        Key(sb, "spline");
        Str(sb, anchor.Spline);
        sb.Append(',');
        Key(sb, "t");
        if (anchor.T.HasValue)
        {
            Num(sb, anchor.T.Value);
        }
        else
        {
            sb.Append("null");
        }

        sb.Append("},");
        Key(sb, "id");
        Str(sb, o.Id);
        sb.Append(',');
        // A missing order is written as null, so an order of 0 and no order give different hashes.
        Key(sb, "order").Append(o.Order.HasValue
            ? o.Order.Value.ToString(CultureInfo.InvariantCulture)
            : "null").Append(',');
        Key(sb, "type");
        Str(sb, o.Type);
        sb.Append('}');
    }

    /// <summary>Writes <c>"key":</c> and returns the builder for the value.</summary>
    private static StringBuilder Key(StringBuilder sb, string key)
    {
        return sb.Append('"').Append(key).Append("\":");
    }

    /// <summary>A JSON string, with null for null.</summary>
    private static void Str(StringBuilder sb, string value)
    {
        // Null is written as a JSON null, which is different from "", so a null id and an empty id
        // give different hashes.
        if (value == null)
        {
            sb.Append("null");
            return;
        }

        sb.Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                default:
                    if (c < ' ')
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }

                    break;
            }
        }

        sb.Append('"');
    }

    /// <summary>Fixed-decimal number; non-finite values cannot be hashed.</summary>
    internal static string FormatFloat(float value)
    {
        // NaN and infinity have no canonical decimal form, so hashing a track that holds one fails
        // instead of producing a hash.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            throw new ArgumentException("Track values must be finite.");
        }

        // Canonical form (specs/track-format.md §5): away-from-zero rounding,
        // then "0" for zero and otherwise the shortest decimal (up to 3 places)
        // of the rounded value, independent of .NET's fixed-decimal
        // formatting mode.
        var rounded = Math.Round((decimal)value, FloatDecimals, MidpointRounding.AwayFromZero);
        // Values that round to zero, including -0.0004, become "0", so no "-0" is ever written.
        if (rounded == decimal.Zero)
        {
            return "0";
        }

        // Examples: 1.23456 gives "1.235", 2.5 gives "2.5", and 0.0005 rounds up to "0.001".
        return rounded.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static void Num(StringBuilder sb, float value)
    {
        sb.Append(FormatFloat(value));
    }

    private static void Vec(StringBuilder sb, Float3 v)
    {
        sb.Append('[');
        Num(sb, v.X);
        sb.Append(',');
        Num(sb, v.Y);
        sb.Append(',');
        Num(sb, v.Z);
        sb.Append(']');
    }

    private static void Vec(StringBuilder sb, Float2 v)
    {
        sb.Append('[');
        Num(sb, v.X);
        sb.Append(',');
        Num(sb, v.Y);
        sb.Append(']');
    }

    private static void NullableVec(StringBuilder sb, Float3? v)
    {
        if (v.HasValue)
        {
            Vec(sb, v.Value);
        }
        else
        {
            sb.Append("null");
        }
    }
}
