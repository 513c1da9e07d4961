/*
 * Enumerations for the outcome of track validation: how serious a finding is, and which specific
 * problem it names.
 */
namespace Game.Core.Tracks;

/// <summary>
/// Warning is declared first, so Error has the larger underlying value.
/// </summary>
public enum ValidationSeverity
{
    Warning,
    Error
}

/// <summary>
/// Every finding validation can report.
/// </summary>
public enum ValidationCode
{
    UnsupportedFormatVersion,
    MissingStart,
    MultipleStarts,
    MissingFinish,
    MultipleFinishes,
    DuplicateUniqueObject,
    CheckpointOrderMissing,
    CheckpointOrderNotContiguous,
    EmptyId,
    IdTooLong,
    DuplicateSplineId,
    DuplicateKnotId,
    DuplicateObjectId,
    TooFewKnots,
    UnknownProfile,
    UnknownObjectType,
    InvalidAnchorMode,
    AnchorModeNotAllowed,
    AnchorSplineNotFound,
    AnchorKnotNotFound,
    AnchorKnotHasNoSegment,
    AnchorTOutOfRange,
    AnchorMissingField,
    TooManySplines,
    TooManyKnots,
    TooManyObjects,
    CoordinateOutOfRange,
    TangentTooLong,
    WidthOutOfRange,
    ValueOutOfRange,
    NonFiniteValue,
    TextTooLong,
    ShortSegment,
    TightCurve
}
