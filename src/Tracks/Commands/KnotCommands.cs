/*
 * Undoable edits to a single knot of a spline, plus insertion of a new knot. KnotPropertyCommand
 * looks up the spline and knot by id through CommandLookup on every Apply and Revert. It reads the
 * current value with the subclass's Get before writing the new one with Set, and keeps that old
 * value for Revert, so Apply has to run before Revert. Each subclass supplies only the getter, the
 * setter, the description and an optional value check. Both operations report the touched segments
 * to the TrackChangeSet, and TryMerge can fold later edits of the same kind on the same knot into
 * one command.
 */
using System;

namespace Game.Core.Tracks.Commands
{
    /// <summary>Sets one value on one knot, so the change can be undone.</summary>
    public abstract class KnotPropertyCommand<T> : IMergeableTrackCommand
    {
        private readonly string _splineId;
        private readonly string _knotId;
        /// <summary>
        /// Not readonly because TryMerge replaces it with the value of a later command.
        /// </summary>
        private T _newValue;
        /// <summary>
        /// Set on each Apply, so Revert restores whatever the knot held just before the latest
        /// Apply; until the first Apply it is default(T).
        /// </summary>
        private T _oldValue;

        protected KnotPropertyCommand(string splineId, string knotId, T newValue)
        {
            _splineId = splineId;
            _knotId = knotId;
            _newValue = newValue;
        }

        public abstract string Description { get; }

        protected string KnotId => _knotId;

        /// <summary>False for settings that belong to the knot itself rather than to the segment ending at it.</summary>
        protected virtual bool AffectsPreviousSegment => true;

        protected abstract T Get(KnotData knot);
        protected abstract void Set(KnotData knot, T value);

        protected virtual void CheckValue(T value)
        {
        }

        /// <summary>
        /// CheckValue runs before any lookup or write, so a rejected value throws
        /// TrackCommandException and leaves both the track and _oldValue untouched.
        /// </summary>
        public void Apply(TrackData track, TrackChangeSet changes)
        {
            CheckValue(_newValue);

            var spline = CommandLookup.Spline(track, _splineId);
            // The index is looked up by id every time instead of being stored, so the command
            // still finds its knot after an insert or removal has shifted positions.
            var index = CommandLookup.KnotIndex(spline, _knotId);
            var knot = spline.Knots[index];

            // Read again on every Apply, so a redo after Revert captures the value the knot has at
            // that moment.
            _oldValue = Get(knot);
            Set(knot, _newValue);

            Mark(spline, index, changes);
        }

        public void Revert(TrackData track, TrackChangeSet changes)
        {
            var spline = CommandLookup.Spline(track, _splineId);
            var index = CommandLookup.KnotIndex(spline, _knotId);
            Set(spline.Knots[index], _oldValue);

            Mark(spline, index, changes);
        }

        public bool TryMerge(ITrackCommand next)
        {
            // The runtime types must match exactly, not just T, so a roll edit never absorbs a
            // width edit even though both are float; spline and knot ids must match too. This
            // command keeps its own _oldValue and takes only the later new value, so undoing the
            // merged command goes back to the value from before the first edit.
            if (next is KnotPropertyCommand<T> other && other.GetType() == GetType() && other._splineId == _splineId && other._knotId == _knotId)
            {
                _newValue = other._newValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks which segments to invalidate: by default the knot and the segment ending at it,
        /// because the change bends both segments meeting there; otherwise only the segment that
        /// starts at this index.
        /// </summary>
        private void Mark(SplineData spline, int index, TrackChangeSet changes)
        {
            if (AffectsPreviousSegment)
            {
                changes.MarkKnotAndPrevious(spline, index);
            }
            else
            {
                changes.MarkSegment(spline, index);
            }
        }
    }

    /// <summary>Moves a knot; the segments on both sides follow.</summary>
    public class MoveKnotCommand : KnotPropertyCommand<Float3>
    {
        public MoveKnotCommand(string splineId, string knotId, Float3 position)
            : base(splineId, knotId, position)
        {
        }

        public override string Description => $"Move knot {KnotId}";
        protected override Float3 Get(KnotData knot) => knot.Position;
        protected override void Set(KnotData knot, Float3 value) => knot.Position = value;
    }

    /// <summary>
    /// Both tangents travel as one tuple, so they are read, written and restored together as a
    /// single undo step.
    /// </summary>
    public class SetKnotTangentsCommand : KnotPropertyCommand<(Float3 In, Float3 Out)>
    {
        public SetKnotTangentsCommand(string splineId, string knotId, Float3 tangentIn, Float3 tangentOut)
            : base(splineId, knotId, (tangentIn, tangentOut))
        {
        }

        public override string Description => $"Edit tangents of knot {KnotId}";
        protected override (Float3 In, Float3 Out) Get(KnotData knot) => (knot.TangentIn, knot.TangentOut);
        protected override void Set(KnotData knot, (Float3 In, Float3 Out) value)
        {
            knot.TangentIn = value.In;
            knot.TangentOut = value.Out;
        }
    }

    public class SetKnotRollCommand : KnotPropertyCommand<float>
    {
        public SetKnotRollCommand(string splineId, string knotId, float roll)
            : base(splineId, knotId, roll)
        {
        }

        public override string Description => $"Set roll of knot {KnotId}";
        protected override float Get(KnotData knot) => knot.Roll;
        protected override void Set(KnotData knot, float value) => knot.Roll = value;
    }

    public class SetKnotWidthCommand : KnotPropertyCommand<float>
    {
        public SetKnotWidthCommand(string splineId, string knotId, float width)
            : base(splineId, knotId, width)
        {
        }

        public override string Description => $"Set width of knot {KnotId}";
        protected override float Get(KnotData knot) => knot.Width;
        protected override void Set(KnotData knot, float value) => knot.Width = value;

        protected override void CheckValue(float value)
        {
            // Written as !(value > 0) so that NaN is rejected along with zero and negatives,
            // because every comparison with NaN is false.
            if (!(value > 0))
            {
                throw new TrackCommandException("Width must be positive.");
            }
        }
    }

    public class SetProfileCommand : KnotPropertyCommand<string>
    {
        public SetProfileCommand(string splineId, string knotId, string profileId)
            : base(splineId, knotId, profileId)
        {
        }

        public override string Description => $"Set profile of segment {KnotId}";

        // The profile belongs to the segment starting at the knot, which ends at the
        // next one: no shape follows the last knot of an open spline.
        protected override bool AffectsPreviousSegment => false;
        protected override string Get(KnotData knot) => knot.Profile;
        protected override void Set(KnotData knot, string value) => knot.Profile = value;

        protected override void CheckValue(string value)
        {
            // Null or empty ids get through the constructor and are rejected only on Apply.
            if (string.IsNullOrEmpty(value))
            {
                throw new TrackCommandException("Profile id is empty.");
            }
        }
    }

    /// <summary>
    /// Inserts a copy of a knot into a spline at a given index.
    /// </summary>
    public class InsertKnotCommand : ITrackCommand
    {
        private readonly string _splineId;
        private readonly int _index;
        private readonly KnotData _knot;

        public InsertKnotCommand(string splineId, int index, KnotData knot)
        {
            _splineId = splineId;
            _index = index;
            // The command keeps its own result of Clone rather than the caller's knot instance.
            _knot = knot.Clone();
        }

        public string Description => $"Insert knot {_knot.Id}";

        public void Apply(TrackData track, TrackChangeSet changes)
        {
            var spline = CommandLookup.Spline(track, _splineId);
            // Count itself is allowed and appends: for a spline of 3 knots, indexes 0 to 3 are
            // accepted.
            if (_index < 0 || _index > spline.Knots.Count)
            {
                throw new TrackCommandException($"Index {_index} is outside spline '{_splineId}'.");
            }

            // The id must be unused across every spline in the track, not just this one, because
            // commands and Revert find knots by id alone.
            if (string.IsNullOrEmpty(_knot.Id) || CommandLookup.KnotIdExists(track, _knot.Id))
            {
                throw new TrackCommandException($"Knot id '{_knot.Id}' is empty or already used.");
            }

            // Inserts the result of a new Clone call instead of _knot, so the stored knot stays
            // the template for every later re-apply.
            spline.Knots.Insert(_index, _knot.Clone());

            changes.MarkKnotAdded(_knot.Id);
            changes.MarkKnotAndPrevious(spline, _index);
        }

        public void Revert(TrackData track, TrackChangeSet changes)
        {
            var spline = CommandLookup.Spline(track, _splineId);
            // Found by id rather than by _index, because other edits may have moved the knot since
            // Apply.
            var index = CommandLookup.KnotIndex(spline, _knot.Id);
            spline.Knots.RemoveAt(index);

            changes.MarkKnotRemoved(_knot.Id);

            // Called with the removal index on the shortened list. Example: removing k2 at 1 from
            // k1,k2,k3 gives index 0 (k1), whose segment now runs to k3. A negative result skips
            // the marking.
            var previous = TrackChangeSet.PreviousKnotIndex(spline, index);
            if (previous >= 0)
            {
                changes.MarkSegmentMaybeGone(spline, previous);
            }
        }
    }
}
