/*
 * Builds an admin request whose service identification is the name of the chosen AdminService
 * member.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    /// <summary>
    /// Asks the terminal for a maintenance service, named by the service's member name.
    /// </summary>
    public class AdminRequest : EpasRequest<AdminRequestType>
    {
        public enum AdminService
        {
            UpdateParameters,
            ExtractLogFiles,
            LogLevel_0,
            LogLevel_1,
            LogLevel_2,
            LogLevel_3,
            LogLevel_4,
            LogLevel_5,
            LogLevel_6
        }

        public override EpasMessageCategory Category => EpasMessageCategory.Admin;

        public override AdminRequestType Body { get; }

        public AdminRequest(AdminService service)
        {
            // ToString gives the member name, so LogLevel_3 is sent as the text "LogLevel_3".
            // Renaming a member changes what the terminal receives.
            Body = new AdminRequestType
            {
                ServiceIdentification = new ServiceIdentificationType { Value = service.ToString() }
            };
        }
    }
}
