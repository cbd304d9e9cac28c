/*
 * The result of a switch probe; UNKNOWN is the zero default.
 */
namespace TORMEVEL.Integrations.BoxSwitch
{
    public enum SwitchState
    {
        UNKNOWN = 0,
        CLOSED = 1,
        OPEN = 2
    }
}
