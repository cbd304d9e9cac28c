/*
 * Builds the login body that identifies this sale system to the terminal. It sends the two host
 * addresses, the machine name as operator, the operator language, and company, name and version
 * read from this assembly.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;
using System;
using System.Globalization;
using System.Reflection;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    public class LoginRequest : EpasRequest<LoginRequestType>
    {
        /// <summary>
        /// GetExecutingAssembly returns the assembly holding this code, so the software fields
        /// describe this library and not the host application.
        /// </summary>
        private static readonly Assembly AssemblyInfo = Assembly.GetExecutingAssembly();

        public override EpasMessageCategory Category => EpasMessageCategory.Login;

        public override LoginRequestType Body { get; }

        /// <summary>
        /// Only the language part of cultureCode is sent, so "sv-SE" becomes "sv", and an unknown
        /// code makes CultureInfo throw. The assembly must carry an AssemblyCompanyAttribute,
        /// because reading Company on a null cast result throws.
        /// </summary>
        public LoginRequest(string ppl, string sphd, string cultureCode, string certificationCode = "ECTS2PS001")
        {
            // ShiftNumber is always "1", and DateTime is taken in UTC when the request is
            // constructed.
            Body = new LoginRequestType
            {
                ConfigData = new ConfigDataType
                {
                    ConfigFile = string.Empty,
                    ConfigHostAddress = ppl,
                    TxnHostAddress = sphd
                },
                OperatorID = Environment.MachineName,
                OperatorLanguage = new CultureInfo(cultureCode).TwoLetterISOLanguageName,
                SaleSoftware = new SaleSoftwareType()
                {
                    ManufacturerID = ((AssemblyCompanyAttribute) Attribute.GetCustomAttribute(AssemblyInfo, typeof(AssemblyCompanyAttribute), false)).Company,
                    ApplicationName = AssemblyInfo.GetName().Name,
                    SoftwareVersion = AssemblyInfo.GetName().Version.ToString(),
                    CertificationCode = certificationCode
                },
                ShiftNumber = "1",
                DateTime = DateTime.UtcNow
            };
        }
    }
}
