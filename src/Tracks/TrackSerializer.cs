using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Game.Core.Tracks
{
    /// <summary>
    /// Reads and writes track files. This is the only place that knows the on-disk
    /// format; the rest of the game works with <see cref="TrackData"/>.
    /// </summary>
    public static class TrackSerializer
    {
        /// <summary>
        /// JSON.NET settings. Nulls are always written, so the shape of the saved
        /// file never depends on which fields happen to be set. <see cref="MissingMemberHandling.Error"/>
        /// makes unknown members an error rather than silently skipping them.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = CreateSettings();

        /// <summary>
        /// One entry per step from format <c>n</c> to <c>n + 1</c>, keyed by <c>n</c>.
        /// Migrations rewrite the raw JSON tree, not the typed model, so a change to
        /// the model's shape never breaks loading an old file that is not even that
        /// shape any more.
        /// </summary>
        private static readonly Dictionary<int, Action<JObject>> Migrations = CreateMigrations();

        /// <summary>
        /// Writes the track with the shared settings; only the indentation differs between the two
        /// modes. A null track is rejected before any output is produced.
        /// </summary>
        public static string ToJson(TrackData track, bool indented = true)
        {
            if (track == null)
            {
                throw new ArgumentNullException(nameof(track));
            }

            var serializer = JsonSerializer.Create(Settings);
            serializer.Formatting = indented ? Formatting.Indented : Formatting.None;

            // Invariant culture keeps numbers in the text independent of the machine's locale.
            var writer = new StringWriter(CultureInfo.InvariantCulture);
            serializer.Serialize(writer, track);
            return writer.ToString();
        }

        /// <summary>
        /// Parses, upgrades and deserializes a track file. Every parse or shape failure surfaces as
        /// TrackFormatException, so callers need catch only one type.
        /// </summary>
        public static TrackData FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new TrackFormatException("Track file is empty.");
            }

            JObject root;
            try
            {
                // Dates are kept as plain strings so a value such as "created" round-trips exactly
                // instead of being turned into a DateTime.
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    root = JObject.Load(reader);
                    // JObject.Load stops after the root object; this extra read rejects trailing
                    // data such as a second object, while a trailing comment is still accepted.
                    if (reader.Read() && reader.TokenType != JsonToken.Comment)
                    {
                        throw new TrackFormatException("Track file has content after the root object.");
                    }
                }
            }
            catch (JsonException e)
            {
                throw new TrackFormatException("Track file is not valid JSON: " + e.Message, e);
            }

            // Migration runs on the raw tree before typed deserialization, because the strict
            // settings would reject members of an older shape.
            Migrate(root);

            try
            {
                return root.ToObject<TrackData>(JsonSerializer.Create(Settings));
            }
            catch (Exception e) when (e is JsonException || e is OverflowException)
            {
                throw new TrackFormatException("Track file has an invalid structure: " + e.Message, e);
            }
        }

        /// <summary>
        /// Accepts only integer versions 1..2; a missing, non-integer, zero, negative or newer
        /// version throws instead of guessing.
        /// </summary>
        private static void Migrate(JObject root)
        {
            var token = root["formatVersion"];
            if (token == null || token.Type != JTokenType.Integer)
            {
                throw new TrackFormatException("Track file has no integer 'formatVersion'.");
            }

            // Clamped so a version past the integer range is still reported as newer or invalid
            // instead of overflowing; the messages show the number as written.
            var version = (int)Math.Clamp((double)token, 0, TrackData.CurrentFormatVersion + 1);
            if (version > TrackData.CurrentFormatVersion)
            {
                throw new TrackFormatException($"Track format {token} is newer than this game supports ({TrackData.CurrentFormatVersion}).");
            }

            if (version < 1)
            {
                throw new TrackFormatException($"Invalid track format version {token}.");
            }

            // Applying the migrations in order brings any supported version up to the
            // current one, so a file from any past release loads without a cascade
            // of special cases elsewhere.
            while (version < TrackData.CurrentFormatVersion)
            {
                // A gap in the migration table is reported rather than skipped, so a version is
                // never advanced without its step.
                if (!Migrations.TryGetValue(version, out var step))
                {
                    throw new TrackFormatException($"No migration from track format {version}.");
                }
                step(root);
                version++;
                // The version is written back after each step so the typed model reads the current
                // number and a step sees the version it was written for.
                root["formatVersion"] = version;
            }
        }

        /// <summary>
        /// Migration from <c>n</c> to <c>n + 1</c>. The step from format 1 to 2 leaves
        /// the tree unchanged apart from the version number.
        /// </summary>
        private static Dictionary<int, Action<JObject>> CreateMigrations()
        {
            return new Dictionary<int, Action<JObject>>
            {
                { 1, root => { } },
            };
        }

        /// <summary>
        /// Shared by writing and reading so both sides agree on culture, float handling and the
        /// vector converter.
        /// </summary>
        private static JsonSerializerSettings CreateSettings()
        {
            return new JsonSerializerSettings
            {
                Culture = CultureInfo.InvariantCulture,
                FloatFormatHandling = FloatFormatHandling.String,
                MissingMemberHandling = MissingMemberHandling.Error,
                DateParseHandling = DateParseHandling.None,
                Converters =
                {
                    new FloatVectorJsonConverter(),
                },
            };
        }
    }
}
