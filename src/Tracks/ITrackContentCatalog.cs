namespace Game.Core.Tracks;

/// <summary>
/// The slice of content information the track layer needs: which vehicle
/// profiles exist and what each object type means.
/// </summary>
public interface ITrackContentCatalog
{
    /// <summary>
    /// Ids unknown to the catalog are reported as validation findings rather than thrown.
    /// </summary>
    bool HasProfile(string profileId);
    bool TryGetObjectType(string typeId, out TrackObjectTypeInfo info);
}
