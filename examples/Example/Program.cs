/*
 * Reads a track from the JSON file named by the first argument, or builds a template track when no
 * argument is given. It validates the track against the default content catalog and returns exit
 * code 1 on a format error or on any validation error. The track's hash is printed and later
 * stored in the replay header. A race is then driven by hand: the loop steps a RaceSession, passes
 * checkpoints and the finish at fixed running steps, and records the car's position on the first
 * segment each running step. Finally the code prints the time, splits and medal, round-trips the
 * replay through the codec, samples it at mid race and reports the engine loop's length.
 */
using System;
using System.IO;
using System.Linq;
using Game.Core;
using Game.Core.Audio;
using Game.Core.Racing;
using Game.Core.Replays;
using Game.Core.Tracks;
using Game.Core.Tracks.Commands;

// Loads a track (or makes a new one), validates it, makes one edit, races it and plays the replay back.
TrackData track;
try
{
    // With no argument the template track is used, so only the file branch can raise a
    // TrackFormatException.
    track = args.Length > 0 ? TrackSerializer.FromJson(File.ReadAllText(args[0])) : TrackTemplates.NewTrack("example");
}
catch (TrackFormatException e)
{
    Console.WriteLine($"Cannot load {args[0]}: {e.Message}");
    // A non-zero exit code tells the caller the track could not be used.
    return 1;
}

// The result holds both errors and warnings; IsValid turns false only for errors.
var validation = TrackValidator.Validate(track, TrackContentCatalog.CreateDefault());
foreach (var issue in validation.Issues)
    Console.WriteLine(issue);
// "valid" is printed only when there are no issues at all, not even warnings.
if (validation.Issues.Count == 0)
    Console.WriteLine("Track is valid.");
// Warnings alone do not stop the example; only errors do.
if (!validation.IsValid)
    return 1;
// The hash is taken before the edit below and goes into the replay header. The edit is undone, so
// the hash still matches the raced track.
var hash = TrackHasher.ComputeHash(track);
Console.WriteLine($"Hash: {hash}");

// One edit through the editor's session: place the next checkpoint on the first segment, then undo it.
var spline = track.Splines[0];
// The count serves twice: the new checkpoint gets Order count + 1 so checkpoint orders stay
// contiguous, and the race expects this many checkpoints.
var checkpoints = track.Objects.Count(o => o.Type == TrackIds.ObjectCheckpoint);
// The session edits this same TrackData instance in place, so Execute and Undo change `track`
// itself.
var session = new TrackEditSession(track);
// The new id comes from the generator so it does not collide with any object id already in the
// track.
var changes = session.Execute(new PlaceObjectCommand(new TrackObjectData
{
    Id = TrackIdGenerator.NewObjectId(track, TrackIds.ObjectCheckpoint),
    Type = TrackIds.ObjectCheckpoint,
    Order = checkpoints + 1,
    Anchor = AnchorData.OnSpline(spline.Id, spline.Knots[0].Id, 0.5f),
}));
// After Execute, UndoDescription names the step that Undo would revert, which is the placement
// just made.
Console.WriteLine($"Edit '{session.UndoDescription}' changed objects: {string.Join(", ", changes.ChangedObjects)}");
// Undoing restores the original checkpoint count, which the race below relies on.
session.Undo();

// A race along the first segment: the checkpoints in order, then the finish after 40 s.
const int raceSteps = 4000;
// 300 countdown steps precede the running phase. At 10 ms per step this is the 3 s countdown the
// tests show.
var race = new RaceSession(checkpoints, 300);
var recording = new ReplayRecording(hash, "example", "car_1");
// Finishing moves the race to Finished, which ends the loop right after the finish step is
// recorded.
while (race.Phase != RacePhase.Finished)
{
    race.Step();
    // Countdown steps are skipped, so nothing is passed or recorded before the race runs.
    if (race.Phase != RacePhase.Running)
        continue;
    var step = race.RaceSteps;
    // Checkpoint n is passed at step n * 4000 / (count + 1). With 2 checkpoints this is steps 1333
    // and 2666. The guard matters because a next-checkpoint number of count + 1 would make the
    // formula land exactly on step 4000.
    if (!race.AllCheckpointsPassed && step == race.NextCheckpoint * raceSteps / (checkpoints + 1))
        race.PassCheckpoint(race.NextCheckpoint);
    // 4000 running steps at 10 ms each give a final time of 40000 ms.
    if (step == raceSteps)
        race.PassFinish();
    // The cast to float comes before the division so that t moves smoothly from 0 to 1. Integer
    // division would give 0 until the last step.
    var t = (float)step / raceSteps;
    // Evaluate returns the first knot's position at t 0 and the second knot's at t 1.
    var position = TrackGeometry.Evaluate(spline.Knots[0], spline.Knots[1], t);
    recording.Record(step, position, Quat.Identity, ReplayFlags.Grounded, 0f, t);
}

// FinalTimeMs is only set once the race has finished, which the loop guarantees here.
var finalTimeMs = race.FinalTimeMs.Value;
var authorTimeMs = track.Meta?.AuthorTimeMs ?? 0;
// Medals.For gives no medal when the author time is 0, so a fallback author time is used when the
// track has none.
if (authorTimeMs == 0)
    authorTimeMs = 38000;
var medal = Medals.For(finalTimeMs, authorTimeMs);
Console.WriteLine($"Final time: {SimulationTime.FormatMilliseconds(finalTimeMs)}");
Console.WriteLine($"Splits: [{string.Join(", ", race.SplitTimesMs.Select(SimulationTime.FormatMilliseconds))}]");
Console.WriteLine($"Medal against {SimulationTime.FormatMilliseconds(authorTimeMs)}: {Medals.Name(medal)}");

// Finish seals the recording with the final time and split times. Encode produces gzip-compressed
// bytes.
var bytes = ReplayCodec.Encode(recording.Finish(finalTimeMs, race.SplitTimesMs));
var replay = ReplayCodec.Decode(bytes);
// Playback interpolates between the recorded frames, so the mid-race time need not fall on a
// frame.
var pose = ReplayPlayback.Sample(replay, finalTimeMs / 2);
Console.WriteLine($"Replay: {bytes.Length} bytes, {replay.Frames.Count} frames; at mid race the car is at " +
                  $"({pose.Position.X:0.00}, {pose.Position.Y:0.00}, {pose.Position.Z:0.00}), heat {pose.Heat:0.00}");
Console.WriteLine($"Engine loop: {ProceduralAudio.EngineLoop().Length} samples at {ProceduralAudio.SampleRate} Hz");
return 0;
