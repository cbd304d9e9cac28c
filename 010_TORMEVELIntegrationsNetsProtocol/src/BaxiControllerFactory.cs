/*
 * Abstract factory that hands out a Baxi controller and later scraps it.
 */
using TORMEVEL.Integrations.Nets.Protocols.Baxi;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    public abstract class BaxiControllerFactory
    {
        public abstract IBaxiController GetBaxiController();
        public abstract void ScrapBaxiController();
    }
}
