using System;

namespace Game.Core.Tracks;

/// <summary>Three-component float vector of the track format: positions and tangents in meters.</summary>
public readonly struct Float3
{
    public readonly float X, Y, Z;

    public Float3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

    public static Float3 operator +(Float3 a, Float3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Float3 operator -(Float3 a, Float3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Float3 operator *(Float3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);

    /// <summary>Right-handed cross product; its length is twice the area of the triangle a, b span.</summary>
    public static Float3 Cross(Float3 a, Float3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}

/// <summary>Two-component float vector: the lateral and vertical offset of a spline anchor.</summary>
public readonly struct Float2
{
    public readonly float X, Y;

    public Float2(float x, float y) { X = x; Y = y; }
}
