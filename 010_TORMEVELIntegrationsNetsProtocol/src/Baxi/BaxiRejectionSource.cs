/*
 * Where a rejection came from; None through BbsHost are 0 to 5, and Unknown is 99.
 */
namespace TORMEVEL.Integrations.Nets.Protocols.Baxi
{
    public enum BaxiRejectionSource
    {
        None,
        Terminal,
        BbsMsgRouter,
        Itu,
        ChipCard,
        BbsHost,
        Unknown = 99
    }
}
