/*
 * Runs every check over a track document and gathers the findings instead of stopping at the first
 * one. Validate checks the format version, then the metadata, then the splines with their knots
 * and segments, then the objects with their anchors. Each step adds errors or warnings to one
 * shared ValidationResult; errors make IsValid false and warnings do not. The track is only read.
 * Profile and object-type ids are resolved through the supplied catalog, and all numeric bounds
 * come from TrackLimits, using TrackLimits.Default when no limits are passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Tracks
{
    /// <summary>
    /// One problem found in a track. <c>Path</c> points at the offending value,
    /// e.g. <c>objects[finish_1].anchor.spline</c>, so the editor can jump to it.
    /// </summary>
    public readonly struct ValidationIssue
    {
        public readonly ValidationSeverity Severity;
        public readonly ValidationCode Code;
        public readonly string Path;
        public readonly string Message;

        public ValidationIssue(ValidationSeverity severity, ValidationCode code, string path, string message)
        {
            Severity = severity;
            Code = code;
            Path = path;
            Message = message;
        }

        public override string ToString() => $"{Severity} {Code} at {Path}: {Message}";
    }

    public class ValidationResult
    {
        /// <summary>
        /// Issues stay in the order the checks ran, and nothing is deduplicated.
        /// </summary>
        private readonly List<ValidationIssue> _issues = new List<ValidationIssue>();

        public IReadOnlyList<ValidationIssue> Issues => _issues;

        /// <summary>
        /// Errors and Warnings filter the list again on each access instead of caching a copy.
        /// </summary>
        public IEnumerable<ValidationIssue> Errors => _issues.Where(i => i.Severity == ValidationSeverity.Error);

        public IEnumerable<ValidationIssue> Warnings => _issues.Where(i => i.Severity == ValidationSeverity.Warning);

        /// <summary>
        /// Only errors count, so a track with warnings alone is valid.
        /// </summary>
        public bool IsValid => !Errors.Any();

        /// <summary>
        /// Matches issues of any severity.
        /// </summary>
        public bool Has(ValidationCode code) => _issues.Any(i => i.Code == code);

        internal void Error(ValidationCode code, string path, string message)
            => _issues.Add(new ValidationIssue(ValidationSeverity.Error, code, path, message));

        internal void Warning(ValidationCode code, string path, string message)
            => _issues.Add(new ValidationIssue(ValidationSeverity.Warning, code, path, message));
    }

    /// <summary>
    /// Checks a track for validity, completeness and playability: structure,
    /// limits, and profile and object-type ids.
    /// </summary>
    public static class TrackValidator
    {
        /// <summary>
        /// Checks a track document against the given limits. Nothing is changed.
        /// </summary>
        public static ValidationResult Validate(
            TrackData track,
            ITrackContentCatalog catalog,
            TrackLimits limits = null)
        {
            if (track == null)
            {
                throw new ArgumentNullException(nameof(track));
            }

            if (catalog == null)
            {
                throw new ArgumentNullException(nameof(catalog));
            }

            limits = limits ?? TrackLimits.Default;
            var result = new ValidationResult();

            // A version mismatch is reported, but the remaining checks still run.
            if (track.FormatVersion != TrackData.CurrentFormatVersion)
            {
                result.Error(ValidationCode.UnsupportedFormatVersion, "formatVersion",
                    $"Format version {track.FormatVersion} is not {TrackData.CurrentFormatVersion}.");
            }

            ValidateMeta(track, limits, result);
            ValidateSplines(track, catalog, limits, result);
            ValidateObjects(track, catalog, limits, result);

            return result;
        }

        private static void ValidateMeta(TrackData track, TrackLimits limits, ValidationResult result)
        {
            // A null Meta is swapped for an empty TrackMeta so the checks below need no null
            // tests; null texts count as length 0 and pass.
            var meta = track.Meta ?? new TrackMeta();

            // Name and author share the same MaxNameLength.
            if ((meta.Name?.Length ?? 0) > limits.MaxNameLength)
            {
                result.Error(ValidationCode.TextTooLong, "meta.name", $"Name is longer than {limits.MaxNameLength} characters.");
            }

            if ((meta.Author?.Length ?? 0) > limits.MaxNameLength)
            {
                result.Error(ValidationCode.TextTooLong, "meta.author", $"Author is longer than {limits.MaxNameLength} characters.");
            }

            // Both ends are inclusive: 0 and MaxAuthorTimeMs are accepted.
            if (meta.AuthorTimeMs < 0 || meta.AuthorTimeMs > limits.MaxAuthorTimeMs)
            {
                result.Error(ValidationCode.ValueOutOfRange, "meta.authorTimeMs",
                    $"Author time must be between 0 and {limits.MaxAuthorTimeMs} ms.");
            }

            if ((meta.Description?.Length ?? 0) > limits.MaxDescriptionLength)
            {
                result.Error(ValidationCode.TextTooLong, "meta.description", $"Description is longer than {limits.MaxDescriptionLength} characters.");
            }
        }

        private static void ValidateSplines(TrackData track, ITrackContentCatalog catalog, TrackLimits limits, ValidationResult result)
        {
            if (track.Splines.Count > limits.MaxSplines)
            {
                result.Error(ValidationCode.TooManySplines, "splines", $"More than {limits.MaxSplines} splines.");
            }

            // Counts knots over all splines, so three splines of 40 knots each are checked as 120
            // against MaxKnotsTotal. Per-spline checks still run when a count limit is exceeded.
            if (track.Splines.Sum(s => s.Knots.Count) > limits.MaxKnotsTotal)
            {
                result.Error(ValidationCode.TooManyKnots, "splines", $"More than {limits.MaxKnotsTotal} knots in total.");
            }

            // Ordinal comparison makes ids that differ only in case distinct. knotIds is shared by
            // all splines, so a knot id repeated in another spline is also reported.
            var splineIds = new HashSet<string>(StringComparer.Ordinal);
            var knotIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var spline in track.Splines)
            {
                var splinePath = $"splines[{spline.Id}]";

                // An empty id gets EmptyId and is never added, so several empty ids do not also
                // produce duplicate errors. The first use of an id is accepted and each later use
                // is reported.
                if (CheckId(spline.Id, splinePath, limits, result) && !splineIds.Add(spline.Id))
                {
                    result.Error(ValidationCode.DuplicateSplineId, splinePath, $"Spline id '{spline.Id}' is used more than once.");
                }

                // Reported, but the spline's knots are still checked.
                if (spline.Knots.Count < 2)
                {
                    result.Error(ValidationCode.TooFewKnots, splinePath, "A spline needs at least 2 knots.");
                }

                for (var i = 0; i < spline.Knots.Count; i++)
                {
                    var knot = spline.Knots[i];
                    var knotPath = $"{splinePath}.knots[{knot.Id}]";

                    if (CheckId(knot.Id, knotPath, limits, result) && !knotIds.Add(knot.Id))
                    {
                        result.Error(ValidationCode.DuplicateKnotId, knotPath, $"Knot id '{knot.Id}' is used more than once.");
                    }

                    // Position, both tangents and roll are checked separately, so one knot can
                    // produce several errors.
                    CheckPosition(knot.Position, knotPath + ".pos", limits, result);
                    CheckTangent(knot.TangentIn, knotPath + ".tanIn", limits, result);
                    CheckTangent(knot.TangentOut, knotPath + ".tanOut", limits, result);
                    CheckFinite(knot.Roll, knotPath + ".roll", result);

                    // IsFinite comes first because NaN would pass both bound comparisons. The
                    // bounds are inclusive: with limits of 4 to 40, a width of 14 passes and 3.9
                    // fails.
                    if (!IsFinite(knot.Width) || knot.Width < limits.MinWidth || knot.Width > limits.MaxWidth)
                    {
                        result.Error(ValidationCode.WidthOutOfRange, knotPath + ".width", $"Width {knot.Width} is outside {limits.MinWidth}..{limits.MaxWidth} m.");
                    }

                    // The profile is looked up only where a segment starts at the knot, so the
                    // last knot of an open spline may carry any profile.
                    if (spline.HasSegmentAfter(i) && !catalog.HasProfile(knot.Profile))
                    {
                        result.Error(ValidationCode.UnknownProfile, knotPath + ".profile", $"Unknown profile '{knot.Profile}'.");
                    }
                }

                AddSegmentWarnings(spline, splinePath, limits, result);
            }
        }

        private static void AddSegmentWarnings(SplineData spline, string splinePath, TrackLimits limits, ValidationResult result)
        {
            for (var i = 0; i < spline.Knots.Count; i++)
            {
                // A negative result means no segment starts here, as at the end of an open spline.
                var nextIndex = spline.NextKnotIndex(i);
                if (nextIndex < 0)
                {
                    continue;
                }

                var knot = spline.Knots[i];
                var next = spline.Knots[nextIndex];

                // The gap has no road, so its shape is irrelevant and the warnings do not apply.
                if (knot.Profile == TrackIds.ProfileNone)
                {
                    continue;
                }

                var path = $"{splinePath}.knots[{knot.Id}]";
                // Straight-line distance between the knots, not length along the curve: knots at z
                // = 0 and z = 120 give 120 however much the segment bends.
                var length = (next.Position - knot.Position).Length;

                if (length < limits.WarnSegmentLength)
                {
                    result.Warning(ValidationCode.ShortSegment, path, $"Segment is only {length:0.##} m long.");
                }

                // The wider end decides. With widths 10 and 14 and a ratio of 2, any radius under
                // 28 gives a warning.
                var width = Math.Max(knot.Width, next.Width);
                var minRadius = TrackGeometry.MinimumRadius(knot, next, limits.CurvatureSamples);
                if (minRadius < width * limits.WarnRadiusToWidthRatio)
                {
                    result.Warning(ValidationCode.TightCurve, path, $"Curve radius {minRadius:0.#} m is too tight for a {width:0.#} m wide road.");
                }
            }
        }

        private static void ValidateObjects(TrackData track, ITrackContentCatalog catalog, TrackLimits limits, ValidationResult result)
        {
            if (track.Objects.Count > limits.MaxObjects)
            {
                result.Error(ValidationCode.TooManyObjects, "objects", $"More than {limits.MaxObjects} objects.");
            }

            // Only types the catalog marks unique are counted, keyed by type id; checkpoint orders
            // are collected for the contiguity check after the loop.
            var objectIds = new HashSet<string>(StringComparer.Ordinal);
            var uniqueCounts = new Dictionary<string, int>();
            var checkpointOrders = new List<int>();

            for (var i = 0; i < track.Objects.Count; i++)
            {
                var obj = track.Objects[i];
                // Falls back to the list position when the id is empty, giving paths like
                // objects[3].
                var path = $"objects[{(string.IsNullOrEmpty(obj.Id) ? i.ToString() : obj.Id)}]";

                if (CheckId(obj.Id, path, limits, result) && !objectIds.Add(obj.Id))
                {
                    result.Error(ValidationCode.DuplicateObjectId, path, $"Object id '{obj.Id}' is used more than once.");
                }

                // When the type is unknown, info is left at its default; typeKnown is passed on so
                // that ValidateAnchor reads info only when it is meaningful.
                var typeKnown = catalog.TryGetObjectType(obj.Type, out var info);
                if (!typeKnown)
                {
                    result.Error(ValidationCode.UnknownObjectType, path + ".type", $"Unknown object type '{obj.Type}'.");
                }
                else if (info.IsUnique)
                {
                    uniqueCounts.TryGetValue(obj.Type, out var count);
                    uniqueCounts[obj.Type] = count + 1;
                }

                // Checkpoints are recognised by the type id alone, whether or not the catalog
                // knows that type.
                if (obj.Type == TrackIds.ObjectCheckpoint)
                {
                    if (obj.Order == null)
                    {
                        result.Error(ValidationCode.CheckpointOrderMissing, path + ".order", "Checkpoint has no order.");
                    }
                    else
                    {
                        checkpointOrders.Add(obj.Order.Value);
                    }
                }

                // Anchors are checked even for unknown types; only the checks of which anchor
                // modes are allowed are skipped.
                ValidateAnchor(track, obj.Anchor, info, typeKnown, path + ".anchor", limits, result);
            }

            // These counts hold only types the catalog marks unique, so start and finish must be
            // unique in the catalog to be counted at all.
            CheckUniqueCount(uniqueCounts, TrackIds.ObjectStart, ValidationCode.MissingStart, ValidationCode.MultipleStarts, result);
            CheckUniqueCount(uniqueCounts, TrackIds.ObjectFinish, ValidationCode.MissingFinish, ValidationCode.MultipleFinishes, result);

            foreach (var kv in uniqueCounts)
            {
                // Other unique types may be absent, but each type present more than once gets one
                // error.
                if (kv.Key != TrackIds.ObjectStart && kv.Key != TrackIds.ObjectFinish && kv.Value > 1)
                {
                    result.Error(ValidationCode.DuplicateUniqueObject, "objects", $"Only one '{kv.Key}' is allowed.");
                }
            }

            // After sorting, the orders must read 1, 2, 3 and so on. [3, 1, 2] passes; [1, 2, 2]
            // fails at the third entry and [2, 3] at the first. At most one error is added, and a
            // track with no checkpoints passes.
            checkpointOrders.Sort();
            for (var i = 0; i < checkpointOrders.Count; i++)
            {
                if (checkpointOrders[i] != i + 1)
                {
                    result.Error(ValidationCode.CheckpointOrderNotContiguous, "objects",
                        $"Checkpoint orders must be 1..{checkpointOrders.Count} without gaps or duplicates; found [{string.Join(", ", checkpointOrders)}].");
                    break;
                }
            }
        }

        private static void CheckUniqueCount(Dictionary<string, int> counts, string type, ValidationCode missing, ValidationCode multiple, ValidationResult result)
        {
            // TryGetValue leaves count at 0 for a type never seen, which reports it as missing.
            counts.TryGetValue(type, out var count);
            if (count == 0)
            {
                result.Error(missing, "objects", $"The track needs exactly one '{type}'.");
            }
            else if (count > 1)
            {
                result.Error(multiple, "objects", $"The track has {count} '{type}' objects; exactly one is allowed.");
            }
        }

        private static void ValidateAnchor(
            TrackData track,
            AnchorData anchor,
            TrackObjectTypeInfo info,
            bool typeKnown,
            string path,
            TrackLimits limits,
            ValidationResult result)
        {
            // Without an anchor, no other anchor check can run.
            if (anchor == null)
            {
                result.Error(ValidationCode.AnchorMissingField, path, "Object has no anchor.");
                return;
            }

            if (anchor.IsSpline)
            {
                // A mode that is not allowed is reported, but the field checks continue.
                if (typeKnown && !info.AllowsSplineAnchor)
                {
                    result.Error(ValidationCode.AnchorModeNotAllowed, path + ".mode", $"'{info.Id}' cannot be anchored to a spline.");
                }

                // Any missing field gives one error and stops, because the lookups below need all
                // three; the offset is optional.
                if (anchor.Spline == null || anchor.Knot == null || anchor.T == null)
                {
                    result.Error(ValidationCode.AnchorMissingField, path, "Spline anchors need 'spline', 'knot' and 't'.");
                    return;
                }

                var spline = track.FindSpline(anchor.Spline);
                if (spline == null)
                {
                    result.Error(ValidationCode.AnchorSplineNotFound, path + ".spline", $"Spline '{anchor.Spline}' does not exist.");
                    return;
                }

                var knotIndex = spline.IndexOfKnot(anchor.Knot);
                // A missing knot is reported, but t and the offset are still checked, unlike a
                // missing spline, which stops all further checks.
                if (knotIndex < 0)
                {
                    result.Error(ValidationCode.AnchorKnotNotFound, path + ".knot", $"Knot '{anchor.Knot}' does not exist in spline '{anchor.Spline}'.");
                }
                else if (!spline.HasSegmentAfter(knotIndex))
                {
                    result.Error(ValidationCode.AnchorKnotHasNoSegment, path + ".knot", $"Knot '{anchor.Knot}' is the end of an open spline and has no segment.");
                }

                var t = anchor.T.Value;
                // Inclusive range 0 to 1; IsFinite excludes NaN, which would pass both
                // comparisons.
                if (!IsFinite(t) || t < 0f || t > 1f)
                {
                    result.Error(ValidationCode.AnchorTOutOfRange, path + ".t", $"t = {t} is outside 0..1.");
                }

                if (anchor.Offset != null)
                {
                    var o = anchor.Offset.Value;
                    // Each offset component must lie within plus or minus MaxOffset, inclusive.
                    if (!IsFinite(o.X) || !IsFinite(o.Y) || Math.Abs(o.X) > limits.MaxOffset || Math.Abs(o.Y) > limits.MaxOffset)
                    {
                        result.Error(ValidationCode.ValueOutOfRange, path + ".offset", $"Offset exceeds {limits.MaxOffset} m.");
                    }
                }
            }
            else if (anchor.IsWorld)
            {
                // A world anchor requires a position; rotation and scale are optional, and
                // rotation is checked only for finite values.
                if (typeKnown && !info.AllowsWorldAnchor)
                {
                    result.Error(ValidationCode.AnchorModeNotAllowed, path + ".mode", $"'{info.Id}' cannot use a world anchor.");
                }

                if (anchor.Position == null)
                {
                    result.Error(ValidationCode.AnchorMissingField, path, "World anchors need 'pos'.");
                    return;
                }

                CheckPosition(anchor.Position.Value, path + ".pos", limits, result);

                if (anchor.Rotation != null)
                {
                    CheckFinite(anchor.Rotation.Value, path + ".rot", result);
                }

                if (anchor.Scale != null)
                {
                    var s = anchor.Scale.Value;
                    // Every scale component must be finite and in the range above 0 up to
                    // MaxScale, so zero, negative and mirrored scales are rejected.
                    if (!IsFinite(s.X) || !IsFinite(s.Y) || !IsFinite(s.Z) || s.X <= 0 || s.Y <= 0 || s.Z <= 0 ||
                        s.X > limits.MaxScale || s.Y > limits.MaxScale || s.Z > limits.MaxScale)
                    {
                        result.Error(ValidationCode.ValueOutOfRange, path + ".scale", $"Scale must be in (0, {limits.MaxScale}].");
                    }
                }
            }
            else
            {
                // Reached when the anchor is neither a spline anchor nor a world anchor.
                result.Error(ValidationCode.InvalidAnchorMode, path + ".mode", $"Unknown anchor mode '{anchor.Mode}'.");
            }
        }

        /// <summary>
        /// Returns false only for a null or empty id, so an id that is too long is still entered in
        /// the duplicate sets.
        /// </summary>
        private static bool CheckId(string id, string path, TrackLimits limits, ValidationResult result)
        {
            if (string.IsNullOrEmpty(id))
            {
                result.Error(ValidationCode.EmptyId, path, "Id is empty.");
                return false;
            }

            if (id.Length > limits.MaxIdLength)
            {
                result.Error(ValidationCode.IdTooLong, path, $"Id is longer than {limits.MaxIdLength} characters.");
            }

            return true;
        }

        private static void CheckPosition(Float3 p, string path, TrackLimits limits, ValidationResult result)
        {
            // A non-finite value gets only NonFiniteValue, and the range check is skipped, so each
            // value yields at most one error.
            if (!CheckFinite(p, path, result))
            {
                return;
            }

            // Each axis must lie within plus or minus MaxCoordinate, inclusive; y = 0.5 on the
            // default road is well inside.
            if (Math.Abs(p.X) > limits.MaxCoordinate || Math.Abs(p.Y) > limits.MaxCoordinate || Math.Abs(p.Z) > limits.MaxCoordinate)
            {
                result.Error(ValidationCode.CoordinateOutOfRange, path, $"Position is outside ±{limits.MaxCoordinate} m.");
            }
        }

        private static void CheckTangent(Float3 t, string path, TrackLimits limits, ValidationResult result)
        {
            if (!CheckFinite(t, path, result))
            {
                return;
            }

            // Checks the vector's length, not each axis: a tangent of (0, 0, 30) has length 30.
            if (t.Length > limits.MaxTangentLength)
            {
                result.Error(ValidationCode.TangentTooLong, path, $"Tangent is longer than {limits.MaxTangentLength} m.");
            }
        }

        /// <summary>
        /// The bool result lets CheckPosition and CheckTangent skip their range tests for a
        /// non-finite value.
        /// </summary>
        private static bool CheckFinite(Float3 v, string path, ValidationResult result)
        {
            if (IsFinite(v.X) && IsFinite(v.Y) && IsFinite(v.Z))
            {
                return true;
            }

            result.Error(ValidationCode.NonFiniteValue, path, "Value is NaN or infinite.");
            return false;
        }

        private static void CheckFinite(float v, string path, ValidationResult result)
        {
            if (!IsFinite(v))
            {
                result.Error(ValidationCode.NonFiniteValue, path, "Value is NaN or infinite.");
            }
        }

        /// <summary>
        /// NaN and positive or negative infinity are the only floats this rejects.
        /// </summary>
        private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
