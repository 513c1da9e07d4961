namespace Game.Core.Tracks;

/// <summary>
/// Well-known object and profile ids.
/// </summary>
public static class TrackIds
{
    /// <summary>
    /// These strings are matched exactly, so changing one alters which content a track refers to.
    /// </summary>
    public const string ProfileNone = "none";
    public const string ObjectStart = "start";
    public const string ObjectFinish = "finish";
    public const string ObjectCheckpoint = "checkpoint";
}
