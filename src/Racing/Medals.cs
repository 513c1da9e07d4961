/*
 * Maps a race time to a medal using thresholds that are fixed percentages of an author time.
 * TimeFor turns a medal's percentage into a millisecond limit. For tries limits from strictest
 * (Author) to loosest (Bronze) and returns the first one met, and NextTarget steps up the enum
 * order.
 */
using System;

namespace Game.Core.Racing;

/// <summary>
/// NextTarget adds one to the underlying value, so this order from None up to Author must be kept.
/// </summary>
public enum Medal
{
    None,
    Bronze,
    Silver,
    Gold,
    Author
}

public static class Medals
{
    public const int AuthorPercent = 100;
    public const int GoldPercent = 105;
    public const int SilverPercent = 120;
    public const int BronzePercent = 150;

    public static int PercentOf(Medal medal)
    {
        switch (medal)
        {
            case Medal.Author:
                return AuthorPercent;
            case Medal.Gold:
                return GoldPercent;
            case Medal.Silver:
                return SilverPercent;
            case Medal.Bronze:
                return BronzePercent;
            default:
                // None has no threshold, so it throws.
                throw new ArgumentOutOfRangeException(nameof(medal));
        }
    }

    public static long TimeFor(Medal medal, long authorTimeMs)
    {
        // Example: author 61,234 ms and Gold 105% gives 64,295, trimmed to 64,290 ms by dropping
        // the last digit. The Author threshold is the author time itself, so an exact match earns it.
        long raw = authorTimeMs * PercentOf(medal) / 100;
        return medal == Medal.Author ? raw : raw - raw % 10;
    }

    public static Medal For(long timeMs, long authorTimeMs)
    {
        // A non-positive author or race time earns nothing.
        if (authorTimeMs <= 0 || timeMs <= 0)
        {
            return Medal.None;
        }
        foreach (var medal in new[] { Medal.Author, Medal.Gold, Medal.Silver, Medal.Bronze })
        {
            if (timeMs <= TimeFor(medal, authorTimeMs))
            {
                return medal;
            }
        }
        return Medal.None;
    }

    public static Medal NextTarget(Medal current)
    {
        // Bronze leads to Silver, then Gold, then Author, then None; None leads to Bronze.
        return current == Medal.Author ? Medal.None : (Medal)((int)current + 1);
    }

    public static string Name(Medal medal)
    {
        switch (medal)
        {
            case Medal.Author:
                return "AUTHOR";
            case Medal.Gold:
                return "GOLD";
            case Medal.Silver:
                return "SILVER";
            case Medal.Bronze:
                return "BRONZE";
            default:
                // None, or any other value, gives an empty string.
                return "";
        }
    }
}
