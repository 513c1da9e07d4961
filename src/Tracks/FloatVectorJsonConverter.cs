/*
 * Reads and writes Float3 and Float2 values, nullable or not, as bare JSON arrays of three or two
 * numbers. ReadJson accepts a JSON null only for the nullable forms. Otherwise it passes the array
 * to FloatArrayReader, which reads tokens up to the closing bracket and requires exactly the
 * expected count of numbers.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Game.Core.Tracks;

/// <summary>
/// Compact JSON form for float vectors: <c>[x, y, z]</c> / <c>[x, y]</c>.
/// It throws instead of returning defaults because malformed track files
/// must become controlled load errors.
/// </summary>
internal class FloatVectorJsonConverter : JsonConverter
{
    /// <summary>
    /// The nullable forms are listed so that Float3? and Float2? fields use this converter too.
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(Float3) || objectType == typeof(Float3?) ||
               objectType == typeof(Float2) || objectType == typeof(Float2?);
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        if (value is Float3 f3)
        {
            writer.WriteStartArray();
            writer.WriteValue(f3.X);
            writer.WriteValue(f3.Y);
            writer.WriteValue(f3.Z);
            writer.WriteEndArray();
        }
        else if (value is Float2 f2)
        {
            writer.WriteStartArray();
            writer.WriteValue(f2.X);
            writer.WriteValue(f2.Y);
            writer.WriteEndArray();
        }
        else
        {
            throw new JsonSerializationException($"Unexpected type {value.GetType()}.");
        }
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                    JsonSerializer serializer)
    {
        // True only for Float3? and Float2?, the only targets that may read a JSON null, which is
        // returned as null.
        var nullable = Nullable.GetUnderlyingType(objectType) != null;
        if (reader.TokenType == JsonToken.Null)
        {
            if (nullable)
            {
                return null;
            }

            throw new JsonSerializationException($"Null is not allowed at '{reader.Path}'.");
        }

        // Every other type is read as a Float2, because CanConvert admits only the four vector
        // types.
        if (objectType == typeof(Float3) || objectType == typeof(Float3?))
        {
            var parts = FloatArrayReader.Read(reader, 3, "Float3");
            return new Float3(parts[0], parts[1], parts[2]);
        }

        var two = FloatArrayReader.Read(reader, 2, "Float2");
        return new Float2(two[0], two[1]);
    }
}

internal static class FloatArrayReader
{
    public static float[] Read(JsonReader reader, int count, string typeName)
    {
        if (reader.TokenType != JsonToken.StartArray)
        {
            throw new JsonSerializationException(
                $"Expected an array of {count} numbers for {typeName} at '{reader.Path}'.");
        }

        var values = new float[count];
        var index = 0;
        // The loop ends on the closing bracket and leaves the reader on EndArray. If Read returns
        // false first, only the count check below applies.
        while (reader.Read() && reader.TokenType != JsonToken.EndArray)
        {
            if (reader.TokenType != JsonToken.Integer && reader.TokenType != JsonToken.Float)
            {
                throw new JsonSerializationException(
                    $"Expected a number in {typeName} at '{reader.Path}'.");
            }

            // The number test comes first, so [1,2,3,"x"] for a Float3 fails as a non-number.
            // [1,2,3,4] fails here at the fourth value instead of writing past the array.
            if (index >= count)
            {
                throw new JsonSerializationException($"Too many values for {typeName} at '{reader.Path}'.");
            }

            // Integer and Float token values are converted alike, so [1, 2.5] yields 1f and 2.5f.
            values[index++] = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
        }

        // Too few values stop here; for example, [1, 2] read as a Float3 reports "got 2".
        if (index != count)
        {
            throw new JsonSerializationException(
                $"Expected {count} values for {typeName} at '{reader.Path}', got {index}.");
        }

        return values;
    }
}
