/*
 * Two-state command outcome; Failure is zero, so it is the default value.
 */
namespace TORMEVEL.Integrations.Nets.Protocols.Baxi
{
    public enum BaxiCommandResult
    {
        Failure,
        Success
    }
}
