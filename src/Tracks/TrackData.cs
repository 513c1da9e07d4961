using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Game.Core.Tracks;

/// <summary>
/// The complete track description: splines plus objects nailed onto them
/// (DESIGN.md §3-§5). A plain mutable data structure; validity is checked by
/// <see cref="TrackValidator"/>.
/// </summary>
public class TrackData
{
    /// <summary>Current format revision (<c>specs/track-format.md</c>, §2).</summary>
    public const int CurrentFormatVersion = 2;

    /// <summary>
    /// The Order values fix the property order in the saved JSON. The hash does not depend on this
    /// order, because TrackHasher writes its own sorted form.
    /// </summary>
    [JsonProperty("formatVersion", Order = 0)]
    public int FormatVersion = CurrentFormatVersion;

    [JsonProperty("meta", Order = 1)]
    public TrackMeta Meta = new TrackMeta();

    [JsonProperty("environment", Order = 2)]
    public TrackEnvironment Environment = new TrackEnvironment();

    /// <summary>All splines in a multi-spline track; the first is the main spline (DESIGN.md §6.2).</summary>
    [JsonProperty("splines", Order = 3)]
    public List<SplineData> Splines = new List<SplineData>();

    [JsonProperty("objects", Order = 4)]
    public List<TrackObjectData> Objects = new List<TrackObjectData>();

    /// <summary>Spline by id, or null when nothing has that id.</summary>
    public SplineData FindSpline(string splineId)
    {
        // The first match is returned, so when ids are duplicated the later entries cannot be
        // reached through this lookup.
        return Splines.FirstOrDefault(s => s.Id == splineId);
    }

    /// <summary>Object by id, or null when nothing has that id.</summary>
    public TrackObjectData FindObject(string objectId)
    {
        return Objects.FirstOrDefault(o => o.Id == objectId);
    }

    /// <summary>Deep copy — used by the editor for its undo history.</summary>
    public TrackData Clone()
    {
        // Meta and Environment may be null after loading a file, so they are copied with ?.
        // instead of being replaced by defaults.
        return new TrackData
        {
            FormatVersion = FormatVersion,
            Meta = Meta?.Clone(),
            Environment = Environment?.Clone(),
            Splines = Splines.Select(s => s.Clone()).ToList(),
            Objects = Objects.Select(o => o.Clone()).ToList()
        };
    }
}

/// <summary>Track metadata (DESIGN.md §3.1). Display-oriented; not part of the hash.</summary>
public class TrackMeta
{
    [JsonProperty("name", Order = 0)]
    public string Name = "";

    [JsonProperty("author", Order = 1)]
    public string Author = "";

    /// <summary>Creation date, ISO 8601 <c>YYYY-MM-DD</c>.</summary>
    [JsonProperty("created", Order = 2)]
    public string Created = "";

    [JsonProperty("description", Order = 3)]
    public string Description = "";

    /// <summary>Author target time; 0 = not set.</summary>
    [JsonProperty("authorTimeMs", Order = 4)]
    public int AuthorTimeMs;

    public TrackMeta Clone()
    {
        // A shallow copy is enough because every field is a string or a value type.
        return (TrackMeta)MemberwiseClone();
    }
}

/// <summary>
/// Environment/theme of a whole track (DESIGN.md R4). All environment values
/// that can influence the simulation are part of the track hash.
/// </summary>
public class TrackEnvironment
{
    /// <summary>Theme id from the theme catalog (<c>Content/theme.md</c>).</summary>
    [JsonProperty("theme", Order = 0)]
    public string Theme = "city_night";

    /// <summary>Seed for the deterministic procedural scenery.</summary>
    [JsonProperty("seed", Order = 1)]
    public int Seed;

    public TrackEnvironment Clone()
    {
        return (TrackEnvironment)MemberwiseClone();
    }
}

/// <summary>One Catmull-Rom spline (DESIGN.md §4.1).</summary>
public class SplineData
{
    [JsonProperty("id", Order = 0)]
    public string Id = "";

    [JsonProperty("closed", Order = 1)]
    public bool Closed;

    [JsonProperty("knots", Order = 2)]
    public List<KnotData> Knots = new List<KnotData>();

    /// <summary>Index of the knot with that id, or <c>-1</c>.</summary>
    public int IndexOfKnot(string knotId)
    {
        return Knots.FindIndex(k => k.Id == knotId);
    }

    /// <summary>Knot with that id, or null.</summary>
    public KnotData FindKnot(string knotId)
    {
        return Knots.FirstOrDefault(k => k.Id == knotId);
    }

    /// <summary>
    /// Whether <paramref name="knotIndex"/> has a segment going forward
    /// (to <c>idx+1</c>, or from the last knot of a closed spline to knot 0).
    /// </summary>
    public bool HasSegmentAfter(int knotIndex)
    {
        if (knotIndex < 0 || knotIndex >= Knots.Count)
        {
            return false;
        }

        // A closed spline with a single knot has no segment, because it would end at itself. For
        // example, a closed spline of 4 knots has 4 segments and an open one has 3.
        return Closed ? Knots.Count > 1 : knotIndex < Knots.Count - 1;
    }

    /// <summary>
    /// Index of the knot a forward segment of <paramref name="knotIndex"/> ends
    /// at (wraps to 0 on a closed spline); -1 when there is none.
    /// </summary>
    public int NextKnotIndex(int knotIndex)
    {
        if (!HasSegmentAfter(knotIndex))
        {
            return -1;
        }

        // The modulo wraps only the last knot of a closed spline back to 0; the open case has
        // already returned -1 above.
        return (knotIndex + 1) % Knots.Count;
    }

    public SplineData Clone()
    {
        return new SplineData
        {
            Id = Id,
            Closed = Closed,
            Knots = Knots.Select(k => k.Clone()).ToList()
        };
    }
}

/// <summary>One knot of a spline (DESIGN.md §4.2).</summary>
public class KnotData
{
    [JsonProperty("id", Order = 0)]
    public string Id = "";

    /// <summary>Position in TransformUnity.</summary>
    [JsonProperty("pos", Order = 1)]
    public Float3 Position;

    /// <summary>In-tangent as a vector <b>relative</b> to <see cref="Position"/>.</summary>
    [JsonProperty("tanIn", Order = 2)]
    public Float3 TangentIn;

    /// <summary>Out-tangent as a vector relative to <see cref="Position"/>; -TangentIn gives a smooth joint.</summary>
    [JsonProperty("tanOut", Order = 3)]
    public Float3 TangentOut;

    /// <summary>Twist around the tangent direction, degrees; linear over the segment.</summary>
    [JsonProperty("roll", Order = 4)]
    public float Roll;

    /// <summary>
    /// Profile of the segment going <b>forward</b> from this knot (DESIGN.md
    /// §5.1). A segment has a single profile: both its knots name it, one after
    /// the other (<c>road_standard</c> then <c>tube</c>), or both name the
    /// same. A forward profile change therefore implicitly starts at the next
    /// knot — a corner knot is the <c>tube</c> knot between two
    /// <c>road_standard</c> knots. Knots with no outgoing segment ignore it.
    /// </summary>
    [JsonProperty("profile", Order = 5)]
    public string Profile = TrackIds.ProfileNone;

    /// <summary>Road width in meters; unused for closed profiles.</summary>
    [JsonProperty("width", Order = 6)]
    public float Width;

    public KnotData Clone()
    {
        // A shallow copy is enough because the Float3 fields are value types and the strings
        // cannot be changed.
        return (KnotData)MemberwiseClone();
    }
}

/// <summary>Any object on the track: <c>start</c>/<c>finish</c>/<c>checkpoint</c>/<c>boost_pad</c>/<c>deco_pillar</c> (DESIGN.md §6-§7).</summary>
public class TrackObjectData
{
    [JsonProperty("id", Order = 0)]
    public string Id = "";

    /// <summary>Type id — fixed in this revision.</summary>
    [JsonProperty("type", Order = 1)]
    public string Type = "";

    /// <summary>Mandatory pass-through order; null on <c>start</c>/<c>finish</c> and <c>none</c>-profile checkpoints.</summary>
    [JsonProperty("order", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
    public int? Order;

    [JsonProperty("anchor", Order = 3)]
    public AnchorData Anchor = new AnchorData();

    public TrackObjectData Clone()
    {
        // The anchor is copied with its own Clone, so an edit to the copy does not reach the
        // original's anchor.
        return new TrackObjectData
        {
            Id = Id,
            Type = Type,
            Order = Order,
            Anchor = Anchor?.Clone()
        };
    }
}

/// <summary>Anchor of an object: spline mode or world mode (DESIGN.md §7).</summary>
public class AnchorData
{
    /// <summary>
    /// These mode strings are stored as they are in the file and written into the hash; renaming
    /// them changes every track hash.
    /// </summary>
    public const string ModeSpline = "spline";
    public const string ModeWorld = "world";

    /// <summary><c>"spline"</c> or <c>"world"</c>.</summary>
    [JsonProperty("mode", Order = 0)]
    public string Mode = ModeSpline;

    /// <summary>Spline-mode field.</summary>
    [JsonProperty("spline", Order = 1, NullValueHandling = NullValueHandling.Ignore)]
    public string Spline;

    /// <summary>Spline-mode field: knot at which the arc-length coordinate is measured.</summary>
    [JsonProperty("knot", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
    public string Knot;

    /// <summary>Spline-mode field: arc-length parameter of the segment after <see cref="Knot"/>, <c>[0,1]</c>.</summary>
    [JsonProperty("t", Order = 3, NullValueHandling = NullValueHandling.Ignore)]
    public float? T;

    /// <summary>Spline-mode field: lateral (x, road-width direction) / vertical (y) offset.</summary>
    [JsonProperty("offset", Order = 4, NullValueHandling = NullValueHandling.Ignore)]
    public Float2? Offset;

    /// <summary>World-mode field.</summary>
    [JsonProperty("pos", Order = 5, NullValueHandling = NullValueHandling.Ignore)]
    public Float3? Position;

    /// <summary>World-mode field: Euler angles in Unity LH order — x pitch about right, y heading about up, z roll about forward.</summary>
    [JsonProperty("rot", Order = 6, NullValueHandling = NullValueHandling.Ignore)]
    public Float3? Rotation;

    /// <summary>World-mode field: single uniform scale, typical range <c>[0.5, 8]</c>.</summary>
    [JsonProperty("scale", Order = 7, NullValueHandling = NullValueHandling.Ignore)]
    public Float3? Scale;

    /// <summary>
    /// A mode string that is neither constant makes IsSpline and IsWorld both false.
    /// </summary>
    [JsonIgnore]
    public bool IsSpline => Mode == ModeSpline;

    [JsonIgnore]
    public bool IsWorld => Mode == ModeWorld;

    /// <summary>Spline-mode anchor constructor.</summary>
    public static AnchorData OnSpline(string spline, string knot, float t, Float2 offset = default)
    {
        // Offset defaults to (0,0) and is always set, so a spline anchor built here writes an
        // offset and never writes null.
        return new AnchorData
        {
            Mode = ModeSpline,
            Spline = spline,
            Knot = knot,
            T = t,
            Offset = offset
        };
    }

    /// <summary>World-mode anchor constructor.</summary>
    public static AnchorData InWorld(Float3 position, Float3 rotation, Float3 scale)
    {
        // The spline fields stay null, so they are left out of the saved JSON.
        return new AnchorData
        {
            Mode = ModeWorld,
            Position = position,
            Rotation = rotation,
            Scale = scale
        };
    }

    public AnchorData Clone()
    {
        return (AnchorData)MemberwiseClone();
    }
}
