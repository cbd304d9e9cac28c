/*
 * Names the controller's event kinds, one per IBaxiController event, nine in all.
 */
namespace TORMEVEL.Integrations.Nets.Protocols
{
    public enum BaxiEventTypes
    {
        ON_DISPLAY_TEXT,
        ON_LOCAL_MODE,
        ON_PRINT_TEXT,
        ON_ERROR,
        ON_TERMINAL_READY,
        ON_STD_RSP,
        ON_TLD_RECEIVED,
        ON_LAST_FINANCIAL_RESULT,
        ON_JSON_RECEIVED
    }
}
