/*
 * Tracks one race through countdown, running and finished phases by counting fixed simulation
 * steps and converting them to milliseconds. Step is called once per simulation step: during
 * countdown it only uses up countdown steps, and while running it advances race time. Checkpoints
 * must be passed in order 1..CheckpointCount, each recording a split, and the finish counts only
 * after all of them. The constructor relies on Restart to set the initial state.
 */
using System;
using System.Collections.Generic;

namespace Game.Core.Racing;

public enum RacePhase
{
    Countdown,
    Running,
    Finished
}

public enum CheckpointResult
{
    Accepted,
    AlreadyPassed,
    WrongOrder,
    NotRunning
}

public enum FinishResult
{
    Finished,
    MissingCheckpoints,
    NotRunning
}

public class RaceSession
{
    /// <summary>
    /// One time in milliseconds per accepted checkpoint, in checkpoint order.
    /// </summary>
    private readonly List<long> _splits = new List<long>();

    public RaceSession(int checkpointCount, int countdownSteps)
    {
        if (checkpointCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(checkpointCount));
        }
        if (countdownSteps < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(countdownSteps));
        }
        CheckpointCount = checkpointCount;
        CountdownSteps = countdownSteps;
        Restart();
    }

    public int CheckpointCount { get; }
    public int CountdownSteps { get; }
    public RacePhase Phase { get; private set; }
    public int CountdownStepsRemaining { get; private set; }
    public long RaceSteps { get; private set; }
    public long TimeMs => SimulationTime.StepsToMilliseconds(RaceSteps);
    public int LastCheckpoint { get; private set; }
    public int NextCheckpoint => LastCheckpoint + 1;
    /// <summary>
    /// With zero checkpoints this is true from the start, so the finish is accepted at once.
    /// </summary>
    public bool AllCheckpointsPassed => LastCheckpoint >= CheckpointCount;
    public IReadOnlyList<long> SplitTimesMs => _splits;
    public long? FinalTimeMs => Phase == RacePhase.Finished ? TimeMs : null;

    /// <summary>Seconds to display during countdown.</summary>
    public int CountdownSecondsShown =>
        Phase == RacePhase.Countdown
            ? (int)Math.Ceiling(SimulationTime.StepsToMilliseconds(CountdownStepsRemaining) / 1000.0)
            : 0;

    public void Restart()
    {
        _splits.Clear();
        RaceSteps = 0;
        LastCheckpoint = 0;
        CountdownStepsRemaining = CountdownSteps;
        // A countdown of zero steps starts the race running immediately.
        Phase = CountdownSteps > 0 ? RacePhase.Countdown : RacePhase.Running;
    }

    public void Step()
    {
        switch (Phase)
        {
            case RacePhase.Countdown:
                CountdownStepsRemaining--;
                // The step that ends the countdown does not count as race time; RaceSteps first
                // advances on the next call.
                if (CountdownStepsRemaining <= 0)
                {
                    CountdownStepsRemaining = 0;
                    Phase = RacePhase.Running;
                }
                break;
            // A finished session has no case here, so further steps leave its time frozen.
            case RacePhase.Running:
                RaceSteps++;
                break;
        }
    }

    public CheckpointResult PassCheckpoint(int order)
    {
        if (Phase != RacePhase.Running)
        {
            return CheckpointResult.NotRunning;
        }
        // For example, with checkpoint 2 last passed, passing 1 or 2 gives AlreadyPassed, passing
        // 4 gives WrongOrder and only 3 is accepted.
        if (order <= LastCheckpoint)
        {
            return CheckpointResult.AlreadyPassed;
        }
        if (order != NextCheckpoint)
        {
            return CheckpointResult.WrongOrder;
        }
        LastCheckpoint = order;
        _splits.Add(TimeMs);
        return CheckpointResult.Accepted;
    }

    public FinishResult PassFinish()
    {
        if (Phase != RacePhase.Running)
        {
            return FinishResult.NotRunning;
        }
        if (!AllCheckpointsPassed)
        {
            return FinishResult.MissingCheckpoints;
        }
        Phase = RacePhase.Finished;
        return FinishResult.Finished;
    }
}
