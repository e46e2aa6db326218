/*
 * Motor direction: Halt (0), Forward (1), Backward (2), with Invalid at -1.
 */
namespace CalveRio.Helpers;

public enum MotorState : int
{
    Halt = 0,
    Forward = 1,
    Backward = 2,

    Invalid = -1
}
