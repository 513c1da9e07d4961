using System;
using System.Collections.Generic;

namespace Game.Core.Tracks.Commands;

/// <summary>
/// Holds an edited track together with its undo/redo history and notifies
/// whoever cares when it changes.
///
/// A history entry stores the command itself rather than a copy of the whole
/// track: a knot delete that also removed objects puts those objects back on
/// undo.
///
/// The save state is tracked with state ids rather than a depth, so a
/// different edit made at the saved depth still counts as unsaved.
/// </summary>
public class TrackEditSession
{
    /// <summary>
    /// OtherState is the state id to switch to when this entry moves to the other stack.
    /// </summary>
    private readonly struct Entry
    {
        public readonly ITrackCommand Command;
        public readonly int OtherState;
        public readonly string? MergeKey;

        public Entry(ITrackCommand command, int otherState, string? mergeKey = null)
        {
            Command = command;
            OtherState = otherState;
            MergeKey = mergeKey;
        }
    }

    /// <summary>
    /// Oldest undo steps are dropped past this count; values below 1 are raised to 1.
    /// </summary>
    public const int DefaultHistoryLimit = 200;

    private readonly int _historyLimit;
    private readonly LinkedList<Entry> _undo = new();
    private readonly Stack<Entry> _redo = new();
    private int _currentState;
    private int _lastStateId;
    private int _savedState;

    public TrackEditSession(TrackData track, int historyLimit = DefaultHistoryLimit)
    {
        Track = track ?? throw new ArgumentNullException(nameof(track));
        _historyLimit = Math.Max(1, historyLimit);
    }

    public TrackData Track { get; }

    public event Action<TrackChangeSet>? Changed;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public string? UndoDescription => CanUndo ? _undo.Last!.Value.Command.Description : null;

    public string? RedoDescription => CanRedo ? _redo.Peek().Command.Description : null;

    /// <summary>
    /// Dirty means the current state id differs from the saved one, even at the same history depth.
    /// </summary>
    public bool IsDirty => _currentState != _savedState;

    /// <summary>Marks the current state as saved, e.g. after writing the file to disk.</summary>
    public void MarkSaved() => _savedState = _currentState;

    public TrackChangeSet Execute(ITrackCommand command) => Execute(command, null);

    /// <summary>
    /// Runs a command. If the previous step shares <paramref name="mergeKey"/>
    /// and can absorb this command, the two are folded into a single undo
    /// step: otherwise moving a ring by dragging would take one undo per mouse
    /// move. Any redo states are discarded.
    /// </summary>
    public TrackChangeSet Execute(ITrackCommand command, string? mergeKey)
    {
        if (command == null)
            throw new ArgumentNullException(nameof(command));

        var changes = new TrackChangeSet();
        // Applied before recording, so a throwing command leaves history untouched.
        command.Apply(Track, changes);

        // Merging is allowed only with no redo and a matching key on the last undo entry; the
        // command must have already merged its own state.
        var merged = mergeKey != null
            && _redo.Count == 0
            && _undo.Count > 0
            && _undo.Last!.Value.MergeKey == mergeKey
            && _undo.Last!.Value.Command is IMergeableTrackCommand m
            && m.TryMerge(command);

        if (!merged)
        {
            // Stores the state before this command, the one Undo returns to.
            _undo.AddLast(new Entry(command, _currentState, mergeKey));
            if (_undo.Count > _historyLimit)
                _undo.RemoveFirst();
        }

        _redo.Clear();

        // Every execution, merged or not, gets a new state id, so a merged drag after saving still
        // reads as dirty.
        _currentState = ++_lastStateId;
        Changed?.Invoke(changes);
        return changes;
    }

    public TrackChangeSet? Undo()
    {
        if (!CanUndo)
            return null;

        var entry = _undo.Last!.Value;
        _undo.RemoveLast();

        var changes = new TrackChangeSet();
        entry.Command.Revert(Track, changes);

        // Redo pushes the state we are LEAVING (the current state id), not the
        // state the command came from.
        _redo.Push(new Entry(entry.Command, _currentState));
        _currentState = entry.OtherState;

        Changed?.Invoke(changes);
        return changes;
    }

    public TrackChangeSet? Redo()
    {
        if (!CanRedo)
            return null;

        var entry = _redo.Pop();

        var changes = new TrackChangeSet();
        entry.Command.Apply(Track, changes);
        // The undo entry records the state before redo, which is the state undo must return to.
        _undo.AddLast(new Entry(entry.Command, _currentState));

        _currentState = entry.OtherState;

        Changed?.Invoke(changes);
        return changes;
    }
}
