/*
 * Holds an admin request code and, on each read of Arguments, builds new AdministrationArgs from
 * its int value and a fixed "0000" string.
 */
using BBS.BAXI;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Requests
{
    public class AdminRequest
    {
        public AdminRequestCode RequestCode { get; }

        public AdministrationArgs Arguments =>
            new AdministrationArgs((int) RequestCode, "0000");

        public AdminRequest(AdminRequestCode requestCode)
        {
            RequestCode = requestCode;
        }
    }
}
