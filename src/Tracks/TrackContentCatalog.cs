/*
 * Keeps a set of known profile ids and a map from object type id to its TrackObjectTypeInfo. The
 * catalog is filled through chained Add calls and queried through HasProfile and TryGetObjectType.
 * CreateDefault registers road_standard, road_noborder, tube and TrackIds.ProfileNone as profiles.
 * In the default catalog, start and finish are unique, every object type accepts spline anchors,
 * and only deco_pillar also accepts world anchors.
 */
using System.Collections.Generic;

namespace Game.Core.Tracks;

/// <summary>
/// Minimal in-memory <see cref="ITrackContentCatalog"/>. It fixes this
/// revision's profile and object ids.
/// </summary>
public class TrackContentCatalog : ITrackContentCatalog
{
    private readonly HashSet<string> _profiles = new HashSet<string>();
    private readonly Dictionary<string, TrackObjectTypeInfo> _objects =
        new Dictionary<string, TrackObjectTypeInfo>();

    public TrackContentCatalog AddProfile(string id)
    {
        // The set ignores duplicate ids, and returning this lets the calls chain as in
        // CreateDefault.
        _profiles.Add(id);
        return this;
    }

    public TrackContentCatalog AddObjectType(TrackObjectTypeInfo info)
    {
        // Indexer assignment rather than Add, so a second entry with the same Id replaces the
        // first instead of throwing.
        _objects[info.Id] = info;
        return this;
    }

    public bool HasProfile(string profileId)
    {
        return profileId != null && _profiles.Contains(profileId);
    }

    public bool TryGetObjectType(string typeId, out TrackObjectTypeInfo info)
    {
        // Dictionary.TryGetValue throws on a null key, so a null id is answered here with false
        // and a default info.
        if (typeId == null)
        {
            info = default;
            return false;
        }

        return _objects.TryGetValue(typeId, out info);
    }

    /// <summary>The placeholder content ids of this revision (DESIGN.md §6).</summary>
    public static TrackContentCatalog CreateDefault()
    {
        return new TrackContentCatalog()
            .AddProfile("road_standard")
            .AddProfile("road_noborder")
            .AddProfile("tube")
            .AddProfile(TrackIds.ProfileNone)
            .AddObjectType(new TrackObjectTypeInfo(TrackIds.ObjectStart, isUnique: true, allowsSplineAnchor: true,
                                                   allowsWorldAnchor: false))
            .AddObjectType(new TrackObjectTypeInfo(TrackIds.ObjectFinish, isUnique: true, allowsSplineAnchor: true,
                                                   allowsWorldAnchor: false))
            .AddObjectType(new TrackObjectTypeInfo(TrackIds.ObjectCheckpoint, isUnique: false, allowsSplineAnchor: true,
                                                   allowsWorldAnchor: false))
            .AddObjectType(new TrackObjectTypeInfo("boost_pad", isUnique: false, allowsSplineAnchor: true,
                                                   allowsWorldAnchor: false))
            .AddObjectType(new TrackObjectTypeInfo("deco_pillar", isUnique: false, allowsSplineAnchor: true,
                                                   allowsWorldAnchor: true));
    }
}
