/*
 * Tests the track format end to end. Serialization must round-trip exactly, and format 1 files
 * must migrate to the current version. The loader must reject malformed JSON with
 * TrackFormatException. The validator reports each problem with a code and a dotted path; the
 * Breaks table drives one case per error code, and segment warnings leave a track valid. The
 * canonical hash, the knot id generator and the spline geometry helpers are also covered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Core.Tracks;
using Xunit;

namespace Game.Core.Tests;

public class TrackTests
{
    /// <summary>
    /// A fixed UTC instant makes the creation timestamp predictable in the assertions.
    /// </summary>
    private static readonly DateTime Now = new DateTime(2026, 5, 1, 9, 30, 0, DateTimeKind.Utc);

    private static TrackData NewTrack() => TrackTemplates.NewTrack("ann", Now);

    /// <summary>
    /// Knot places a knot on the z axis with a profile and width that pass validation.
    /// </summary>
    private static KnotData Knot(string id, float z) => new KnotData
    {
        Id = id, Position = new Float3(0, 0, z), Profile = "road_standard", Width = 14,
    };

    private static TrackObjectData Pillar(string id, AnchorData anchor) => new TrackObjectData
    {
        Id = id, Type = "deco_pillar", Anchor = anchor,
    };

    private static AnchorData World() => AnchorData.InWorld(new Float3(1, 2, 3), new Float3(0, 90, 0), new Float3(1, 1, 1));

    [Fact]
    public void SavedTrackLoadsBackAndFormat1IsMigrated()
    {
        var track = NewTrack();
        track.Meta.AuthorTimeMs = 42000;
        track.Objects.Add(Pillar("deco_pillar_1", World()));

        var json = TrackSerializer.ToJson(track);
        var loaded = TrackSerializer.FromJson(json);
        // The replace relies on the serializer's exact spacing; the rewritten file exercises the
        // migration path from format 1.
        var old = TrackSerializer.FromJson(json.Replace("\"formatVersion\": 2", "\"formatVersion\": 1"));

        // The canonical hash of the loaded track and of the migrated track both match the
        // original.
        Assert.Equal(TrackHasher.ComputeHash(track), TrackHasher.ComputeHash(loaded));
        // Saving a loaded track must reproduce the same JSON text.
        Assert.Equal(json, TrackSerializer.ToJson(loaded));
        // Created is stored as an ISO 8601 UTC string ending in Z.
        Assert.Equal("2026-05-01T09:30:00Z", loaded.Meta.Created);
        Assert.Equal(42000, loaded.Meta.AuthorTimeMs);
        Assert.Equal(TrackData.CurrentFormatVersion, old.FormatVersion);
        Assert.Equal(TrackHasher.ComputeHash(track), TrackHasher.ComputeHash(old));
    }

    /// <summary>
    /// The malformed cases are: empty text, truncated JSON, trailing content, a missing version, a
    /// string version, the unsupported versions 0 and 3, an unknown property, a pos array with two
    /// or four elements, a non-number element and a null pos.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{\"formatVersion\":2,")]
    [InlineData("{\"formatVersion\":2} {}")]
    [InlineData("{}")]
    [InlineData("{\"formatVersion\":\"2\"}")]
    [InlineData("{\"formatVersion\":0}")]
    [InlineData("{\"formatVersion\":3}")]
    [InlineData("{\"formatVersion\":2,\"colour\":1}")]
    [InlineData("{\"formatVersion\":2,\"splines\":[{\"knots\":[{\"pos\":[1,2]}]}]}")]
    [InlineData("{\"formatVersion\":2,\"splines\":[{\"knots\":[{\"pos\":[1,2,3,4]}]}]}")]
    [InlineData("{\"formatVersion\":2,\"splines\":[{\"knots\":[{\"pos\":[1,\"2\",3]}]}]}")]
    [InlineData("{\"formatVersion\":2,\"splines\":[{\"knots\":[{\"pos\":null}]}]}")]
    public void LoadingRejectsMalformedFiles(string json)
    {
        Assert.Throws<TrackFormatException>(() => TrackSerializer.FromJson(json));
    }

    [Fact]
    public void NewTrackIsValidAndDated()
    {
        var track = NewTrack();

        var result = TrackValidator.Validate(track, TrackContentCatalog.CreateDefault());

        // A fresh template produces no issues, not even warnings.
        Assert.Empty(result.Issues);
        Assert.Equal("2026-05-01T09:30:00Z", track.Meta.Created);
        Assert.Equal("ann", track.Meta.Author);
    }

    [Fact]
    public void BrokenTrackReportsEachProblemAtItsPath()
    {
        var track = NewTrack();
        // Each of the three breaks is independent. The issues come out in track order: knots
        // first, then objects.
        track.Splines[0].Knots[0].Width = 2;
        track.Splines[0].Knots[1].Profile = "lava";
        // A checkpoint without an Order is reported at its order field.
        track.Objects.Add(new TrackObjectData
        {
            Id = "checkpoint_1", Type = "checkpoint", Anchor = AnchorData.OnSpline("main", "k1", 0.5f),
        });

        var result = TrackValidator.Validate(track, TrackContentCatalog.CreateDefault());

        Assert.False(result.IsValid);
        Assert.Equal(
            new[]
            {
                (ValidationCode.WidthOutOfRange, "splines[main].knots[k1].width"),
                (ValidationCode.UnknownProfile, "splines[main].knots[k2].profile"),
                (ValidationCode.CheckpointOrderMissing, "objects[checkpoint_1].order"),
            },
            result.Issues.Select(i => (i.Code, i.Path)));
    }

    /// <summary>Each case breaks the new track (or tightens its limits) in one way.</summary>
    private static readonly Dictionary<string, Action<TrackData, TrackLimits>> Breaks = new()
    {
        ["version"] = (t, l) => t.FormatVersion = 1,
        ["no start"] = (t, l) => t.Objects.RemoveAt(0),
        ["two starts"] = (t, l) => t.Objects.Add(new TrackObjectData
        {
            Id = "start_2", Type = "start", Anchor = AnchorData.OnSpline("main", "k2", 0.5f),
        }),
        ["two suns"] = (t, l) =>
        {
            // A sun passes the type check only because this test's catalog adds it as a unique,
            // world-anchored type. Two of them break uniqueness.
            t.Objects.Add(new TrackObjectData { Id = "sun_1", Type = "sun", Anchor = World() });
            t.Objects.Add(new TrackObjectData { Id = "sun_2", Type = "sun", Anchor = World() });
        },
        ["order gap"] = (t, l) => t.Objects.Add(new TrackObjectData
        {
            Id = "checkpoint_1", Type = "checkpoint", Order = 2, Anchor = AnchorData.OnSpline("main", "k1", 0.5f),
        }),
        ["empty id"] = (t, l) => t.Splines[0].Knots[2].Id = "",
        ["long id"] = (t, l) => l.MaxIdLength = 7,
        ["same spline id"] = (t, l) => t.Splines.Add(new SplineData { Id = "main", Knots = { Knot("k8", 0), Knot("k9", 50) } }),
        ["same knot id"] = (t, l) => t.Splines.Add(new SplineData { Id = "side", Knots = { Knot("k9", 0), Knot("k1", 50) } }),
        ["same object id"] = (t, l) => t.Objects.Add(Pillar("start_1", World())),
        ["one knot"] = (t, l) => t.Splines.Add(new SplineData { Id = "side", Knots = { Knot("k9", 0) } }),
        ["unknown type"] = (t, l) => t.Objects[0].Type = "ufo",
        ["orbit"] = (t, l) => t.Objects[0].Anchor.Mode = "orbit",
        ["start in world"] = (t, l) => t.Objects[0].Anchor = World(),
        ["no spline"] = (t, l) => t.Objects[0].Anchor.Spline = "side",
        ["no knot"] = (t, l) => t.Objects[0].Anchor.Knot = "k9",
        ["end knot"] = (t, l) => t.Objects[0].Anchor.Knot = "k3",
        ["t"] = (t, l) => t.Objects[0].Anchor.T = 1.5f,
        ["no t"] = (t, l) => t.Objects[0].Anchor.T = null,
        ["no pos"] = (t, l) => t.Objects.Add(Pillar("deco_pillar_1", new AnchorData { Mode = AnchorData.ModeWorld })),
        ["offset"] = (t, l) => t.Objects[0].Anchor.Offset = new Float2(0, 101),
        ["scale"] = (t, l) => t.Objects.Add(Pillar("deco_pillar_1",
            AnchorData.InWorld(new Float3(0, 0, 0), new Float3(0, 0, 0), new Float3(1, 0, 1)))),
        ["splines"] = (t, l) => l.MaxSplines = 0,
        ["knots"] = (t, l) => l.MaxKnotsTotal = 2,
        ["objects"] = (t, l) => l.MaxObjects = 1,
        ["coordinate"] = (t, l) => t.Splines[0].Knots[0].Position = new Float3(0, -5001, 0),
        ["tangent"] = (t, l) => t.Splines[0].Knots[0].TangentOut = new Float3(300, 0, 450),
        ["nan"] = (t, l) => t.Splines[0].Knots[0].Roll = float.NaN,
        ["name"] = (t, l) => l.MaxNameLength = 8,
        ["author time"] = (t, l) => t.Meta.AuthorTimeMs = 3600001,
    };

    /// <summary>
    /// The paths name elements by id in brackets. An empty id gives "knots[]". With MaxIdLength 7,
    /// start_1 (7 characters) passes and finish_1 (8) fails. A knot id repeated across splines is
    /// reported at its later spline.
    /// </summary>
    [Theory]
    [InlineData("version", ValidationCode.UnsupportedFormatVersion, "formatVersion")]
    [InlineData("no start", ValidationCode.MissingStart, "objects")]
    [InlineData("two starts", ValidationCode.MultipleStarts, "objects")]
    [InlineData("two suns", ValidationCode.DuplicateUniqueObject, "objects")]
    [InlineData("order gap", ValidationCode.CheckpointOrderNotContiguous, "objects")]
    [InlineData("empty id", ValidationCode.EmptyId, "splines[main].knots[]")]
    [InlineData("long id", ValidationCode.IdTooLong, "objects[finish_1]")]
    [InlineData("same spline id", ValidationCode.DuplicateSplineId, "splines[main]")]
    [InlineData("same knot id", ValidationCode.DuplicateKnotId, "splines[side].knots[k1]")]
    [InlineData("same object id", ValidationCode.DuplicateObjectId, "objects[start_1]")]
    [InlineData("one knot", ValidationCode.TooFewKnots, "splines[side]")]
    [InlineData("unknown type", ValidationCode.UnknownObjectType, "objects[start_1].type")]
    [InlineData("orbit", ValidationCode.InvalidAnchorMode, "objects[start_1].anchor.mode")]
    [InlineData("start in world", ValidationCode.AnchorModeNotAllowed, "objects[start_1].anchor.mode")]
    [InlineData("no spline", ValidationCode.AnchorSplineNotFound, "objects[start_1].anchor.spline")]
    [InlineData("no knot", ValidationCode.AnchorKnotNotFound, "objects[start_1].anchor.knot")]
    [InlineData("end knot", ValidationCode.AnchorKnotHasNoSegment, "objects[start_1].anchor.knot")]
    [InlineData("t", ValidationCode.AnchorTOutOfRange, "objects[start_1].anchor.t")]
    [InlineData("no t", ValidationCode.AnchorMissingField, "objects[start_1].anchor")]
    [InlineData("no pos", ValidationCode.AnchorMissingField, "objects[deco_pillar_1].anchor")]
    [InlineData("offset", ValidationCode.ValueOutOfRange, "objects[start_1].anchor.offset")]
    [InlineData("scale", ValidationCode.ValueOutOfRange, "objects[deco_pillar_1].anchor.scale")]
    [InlineData("splines", ValidationCode.TooManySplines, "splines")]
    [InlineData("knots", ValidationCode.TooManyKnots, "splines")]
    [InlineData("objects", ValidationCode.TooManyObjects, "objects")]
    [InlineData("coordinate", ValidationCode.CoordinateOutOfRange, "splines[main].knots[k1].pos")]
    [InlineData("tangent", ValidationCode.TangentTooLong, "splines[main].knots[k1].tanOut")]
    [InlineData("nan", ValidationCode.NonFiniteValue, "splines[main].knots[k1].roll")]
    [InlineData("name", ValidationCode.TextTooLong, "meta.name")]
    [InlineData("author time", ValidationCode.ValueOutOfRange, "meta.authorTimeMs")]
    public void ValidationReportsEachError(string name, ValidationCode code, string path)
    {
        var track = NewTrack();
        var limits = new TrackLimits();
        // Each break mutates either the fresh track or a fresh set of limits.
        Breaks[name](track, limits);
        // The catalog gains a unique, world-only "sun" type for the "two suns" case.
        var catalog = TrackContentCatalog.CreateDefault()
            .AddObjectType(new TrackObjectTypeInfo("sun", isUnique: true, allowsSplineAnchor: false, allowsWorldAnchor: true));

        var result = TrackValidator.Validate(track, catalog, limits);

        Assert.False(result.IsValid);
        // Contains allows other issues caused by the same break, as long as the expected code
        // appears at the expected path.
        Assert.Contains(result.Errors, i => i.Code == code && i.Path == path);
    }

    [Fact]
    public void SegmentWarningsLeaveTrackValidAndSkipGaps()
    {
        var track = NewTrack();
        var knots = track.Splines[0].Knots;
        // k2 is moved to z 3, so the segment k1→k2 becomes short.
        knots[1].Position = new Float3(0, 0.5f, 3);
        // k3 is set off to the side and turns the track sharply at k2.
        knots[2].Position = new Float3(20, 0.5f, 23);
        // The last knot of an open spline starts no segment, so its profile is not checked.
        knots[2].Profile = "lava";
        var catalog = TrackContentCatalog.CreateDefault();

        var result = TrackValidator.Validate(track, catalog);

        // Short segments and tight curves are warnings and do not make the track invalid.
        Assert.True(result.IsValid);
        Assert.Equal(
            new[]
            {
                (ValidationCode.ShortSegment, "splines[main].knots[k1]"),
                (ValidationCode.TightCurve, "splines[main].knots[k2]"),
            },
            result.Issues.Select(i => (i.Code, i.Path)));

        knots[0].Profile = TrackIds.ProfileNone;
        knots[1].Profile = TrackIds.ProfileNone;
        // Segments with the none profile are gaps, and segment checks skip them.
        Assert.Empty(TrackValidator.Validate(track, catalog).Issues);
    }

    [Fact]
    public void HashIgnoresMetaButFollowsGeometry()
    {
        var track = NewTrack();
        var hash = TrackHasher.ComputeHash(track);

        track.Meta.Name = "Renamed";
        var renamed = TrackHasher.ComputeHash(track);
        track.Splines[0].Knots[1].Position = new Float3(0, 0.5f, 121);

        // The hash is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", hash);
        // Meta fields such as the name are excluded from the hash, while knot geometry is
        // included.
        Assert.Equal(hash, renamed);
        Assert.NotEqual(hash, TrackHasher.ComputeHash(track));
    }

    [Theory]
    [InlineData(1.23456f, "1.235")]
    [InlineData(0.0005f, "0.001")]
    [InlineData(-0.0004f, "0")]
    public void HashWritesFloatsWithThreeDecimalsAwayFromZero(float roll, string expected)
    {
        var track = NewTrack();
        track.Splines[0].Knots[0].Roll = roll;

        Assert.Contains($"\"roll\":{expected},", TrackHasher.ToCanonicalString(track));
    }

    [Fact]
    public void HashTellsNullFromEmptyAndKeepsListOrder()
    {
        var track = NewTrack();
        // The second, empty spline makes reversing the spline list change the order.
        track.Splines.Add(new SplineData { Id = "side" });
        var hashes = new HashSet<string> { TrackHasher.ComputeHash(track) };

        // Each mutation must produce a hash not seen before. Null and empty text differ, Order 0
        // differs from no order, and the order of both lists counts.
        track.Environment.Theme = null;
        Assert.True(hashes.Add(TrackHasher.ComputeHash(track)));
        track.Environment.Theme = "";
        Assert.True(hashes.Add(TrackHasher.ComputeHash(track)));
        track.Objects[0].Order = 0;
        Assert.True(hashes.Add(TrackHasher.ComputeHash(track)));
        track.Objects.Reverse();
        Assert.True(hashes.Add(TrackHasher.ComputeHash(track)));
        track.Splines.Reverse();
        Assert.True(hashes.Add(TrackHasher.ComputeHash(track)));

        // The spline is looked up by id because the list was just reversed.
        track.FindSpline("main").Knots[0].Width = float.NaN;
        // A NaN width has no canonical form, so hashing throws.
        Assert.Throws<ArgumentException>(() => TrackHasher.ComputeHash(track));
    }

    [Fact]
    public void KnotIdsTakeTheSmallestNumberFreeInEverySpline()
    {
        var track = new TrackData();
        track.Splines.Add(new SplineData { Id = "a", Knots = { Knot("k1", 0), Knot("k3", 10) } });
        // k1 and k3 are taken, so the smallest free number is 2.
        Assert.Equal("k2", TrackIdGenerator.NewKnotId(track));

        track.Splines.Add(new SplineData { Id = "b", Knots = { Knot("k2", 0) } });
        // Ids count across all splines: k1, k2 and k3 are now taken, which leaves k4.
        Assert.Equal("k4", TrackIdGenerator.NewKnotId(track));
    }

    [Fact]
    public void GeometryEvaluatesSegmentsAndMeasuresCurves()
    {
        var a = new KnotData { Position = new Float3(0, 0, 0), TangentOut = new Float3(0, 0, 30) };
        var b = new KnotData { Position = new Float3(0, 0, 100), TangentIn = new Float3(0, 0, -30) };

        Assert.Equal((0f, 0f, 0f), Tuple(TrackGeometry.Evaluate(a, b, 0)));
        Assert.Equal((0f, 0f, 100f), Tuple(TrackGeometry.Evaluate(a, b, 1)));
        // Straight tangents along a straight segment give an infinite radius.
        Assert.Equal(float.PositiveInfinity, TrackGeometry.MinimumRadius(a, b, 24));

        b.Position = new Float3(50, 0, 100);
        // Moving the end sideways bends the segment, which gives a finite radius.
        Assert.InRange(TrackGeometry.MinimumRadius(a, b, 24), 1f, 1000f);
        // The right triangle with unit legs has a circumradius of half its hypotenuse, √2 / 2 ≈
        // 0.7071.
        Assert.Equal(0.7071f,
            TrackGeometry.CircumRadius(new Float3(0, 0, 0), new Float3(1, 0, 0), new Float3(0, 1, 0)), 3);
    }

    /// <summary>
    /// The helper converts a vector to a tuple so that Assert.Equal can compare positions.
    /// </summary>
    private static (float, float, float) Tuple(Float3 v) => (v.X, v.Y, v.Z);
}
