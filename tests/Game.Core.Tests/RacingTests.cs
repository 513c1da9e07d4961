/*
 * Tests RaceSession's phases: a countdown in steps, then running, with checkpoints passed in order
 * and a finish that freezes the final time. Restart returns the session to the countdown with
 * cleared times. The tests also check argument validation, Medals thresholds and the next-target
 * ladder, and the m:ss.fff formatting of times.
 */
using System;
using Game.Core.Racing;
using Xunit;

namespace Game.Core.Tests;

public class RacingTests
{
    private static void Steps(RaceSession race, int count)
    {
        for (var i = 0; i < count; i++)
        {
            race.Step();
        }
    }

    [Fact]
    public void RaceCountsDownRunsThroughCheckpointsAndFinishes()
    {
        // A 300-step countdown shows 3 seconds.
        var race = new RaceSession(2, 300);
        Assert.Equal(RacePhase.Countdown, race.Phase);
        Assert.Equal(3, race.CountdownSecondsShown);

        Steps(race, 300);
        Assert.Equal(RacePhase.Running, race.Phase);
        Steps(race, 2000);
        // Checkpoint results report the order problem, so an out-of-turn pass changes no state.
        Assert.Equal(CheckpointResult.Accepted, race.PassCheckpoint(1));
        Steps(race, 3000);
        Assert.Equal(CheckpointResult.Accepted, race.PassCheckpoint(2));
        Steps(race, 3345);
        Assert.Equal(FinishResult.Finished, race.PassFinish());
        // Steps after the finish leave the final time unchanged.
        Steps(race, 10);

        // The running phase lasts 2000 + 3000 + 3345 = 8345 steps, which at 10 ms per step gives
        // 83450 ms.
        Assert.Equal(83450, race.FinalTimeMs);
        // Splits are times since the start, not gaps between checkpoints: 2000 steps gives 20000
        // ms, and 5000 steps gives 50000 ms.
        Assert.Equal(new long[] { 20000, 50000 }, race.SplitTimesMs);
        Assert.Equal("1:23.450", SimulationTime.FormatMilliseconds(race.FinalTimeMs.Value));
        // A negative time keeps its sign in front of the minutes.
        Assert.Equal("-1:23.456", SimulationTime.FormatMilliseconds(-83456));
    }

    [Fact]
    public void RaceRejectsOutOfTurnPassesAndRestarts()
    {
        var race = new RaceSession(2, 150);
        // 150 steps shows 2, so the countdown display rounds up.
        Assert.Equal(2, race.CountdownSecondsShown);
        Assert.Equal(CheckpointResult.NotRunning, race.PassCheckpoint(1));
        Assert.Equal(FinishResult.NotRunning, race.PassFinish());

        // 160 steps covers the 150-step countdown, so the race is now running.
        Steps(race, 160);
        Assert.Equal(0, race.CountdownSecondsShown);
        Assert.Equal(CheckpointResult.WrongOrder, race.PassCheckpoint(2));
        Assert.Equal(CheckpointResult.Accepted, race.PassCheckpoint(1));
        Assert.Equal(CheckpointResult.AlreadyPassed, race.PassCheckpoint(1));
        // The finish is refused while checkpoint 2 is still open.
        Assert.Equal(FinishResult.MissingCheckpoints, race.PassFinish());

        race.Restart();
        Assert.Equal(RacePhase.Countdown, race.Phase);
        Assert.Equal(0, race.TimeMs);
        Assert.Empty(race.SplitTimesMs);
        // After a restart the next expected checkpoint is 1 again.
        Assert.Equal(1, race.NextCheckpoint);
    }

    [Fact]
    public void ZeroCountdownRunsAtOnceAndNegativeArgumentsThrow()
    {
        // With no countdown the race runs immediately. With no checkpoints the finish is accepted
        // at once.
        var race = new RaceSession(0, 0);

        Assert.Equal(RacePhase.Running, race.Phase);
        Assert.Equal(FinishResult.Finished, race.PassFinish());
        Assert.Throws<ArgumentOutOfRangeException>(() => new RaceSession(-1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new RaceSession(0, -1));
    }

    [Fact]
    public void MedalsFollowTheAuthorTime()
    {
        Assert.Equal(64290, Medals.TimeFor(Medal.Gold, 61234));
        // 64290 is the slowest time that still earns gold against 61234; 10 ms more gives only
        // silver.
        Assert.Equal(Medal.Gold, Medals.For(64290, 61234));
        Assert.Equal(Medal.Silver, Medals.For(64300, 61234));
        Assert.Equal(Medal.Author, Medals.NextTarget(Medal.Gold));
        Assert.Equal(Medal.Bronze, Medals.NextTarget(Medal.None));
        // The ladder of targets ends at Author, after which there is no next target.
        Assert.Equal(Medal.None, Medals.NextTarget(Medal.Author));
        Assert.Equal("GOLD", Medals.Name(Medal.Gold));
    }

    [Theory]
    [InlineData(0, 61234, Medal.None)]
    [InlineData(64290, 0, Medal.None)]
    [InlineData(61234, 61234, Medal.Author)]
    [InlineData(91850, 61234, Medal.Bronze)]
    [InlineData(91860, 61234, Medal.None)]
    public void MedalRules(long timeMs, long authorTimeMs, Medal expected)
    {
        Assert.Equal(expected, Medals.For(timeMs, authorTimeMs));
    }

    [Fact]
    public void NoMedalHasNoPercent()
    {
        // Medal.None has no percentage, so asking for one throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => Medals.PercentOf(Medal.None));
    }
}
