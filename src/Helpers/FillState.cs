/*
 * Fill levels from Unknown (0) to Full (7), with Invalid at -1.
 */
namespace CalveRio.Helpers;

public enum FillState : int
{
    Unknown = 0,
    Empty = 1,
    Filled = 2,
    Quarter = 3,
    Half = 4,
    ThreeQuarter = 5,
    AlmostFull = 6,
    Full = 7,

    Invalid = -1
}
