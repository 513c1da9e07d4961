namespace Game.Core.Tracks;

/// <summary>Catalog entry of an object type: uniqueness and the allowed anchor modes.</summary>
public readonly struct TrackObjectTypeInfo
{
    /// <summary>
    /// The key in the catalog; a second entry with the same id replaces the first.
    /// </summary>
    public readonly string Id;
    public readonly bool IsUnique;
    public readonly bool AllowsSplineAnchor;
    public readonly bool AllowsWorldAnchor;

    public TrackObjectTypeInfo(string id, bool isUnique, bool allowsSplineAnchor, bool allowsWorldAnchor)
    {
        Id = id;
        IsUnique = isUnique;
        AllowsSplineAnchor = allowsSplineAnchor;
        AllowsWorldAnchor = allowsWorldAnchor;
    }
}
