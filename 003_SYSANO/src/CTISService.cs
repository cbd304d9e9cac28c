using System.ServiceProcess;
using CommSvr;

namespace SYSANO
{
    /// <summary>
    /// "CMS Terminal Integration Service": opens the till-facing server and arms the data-receiving
    /// watchdog. The terminal links open later, on the till's Init, OpenCOM or OpenTerm.
    /// </summary>
    public class CTISService : ServiceBase
    {
        private WindowsEventLog WinLog = new WindowsEventLog();

        public CTISService()
        {
            this.ServiceName = "CMS Terminal Integration Service";
        }

        /// <summary>
        /// Path is the install folder with a trailing separator; config.xml and chipdna.config.xml
        /// sit in it. A missing or bad till server setting fails the start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            CTISFunctions.Path = System.IO.Path.GetDirectoryName(typeof(CTISService).Assembly.Location) + System.IO.Path.DirectorySeparatorChar;
            CTISFunctions.ConfigFile = CTISFunctions.Path + "config.xml";
            CTISFunctions.ServerConfigFile = CTISFunctions.Path + "chipdna.config.xml";

            string ip = CTISFunctions.GetServiceConfigNodeValue("WebSocketServerIP");
            string port = CTISFunctions.GetServiceConfigNodeValue("WebSocketServerPort");
            TillServer.Start(ip, int.Parse(port));
            CTISFunctions.ResetDataReceivingTimer();
            WinLog.WriteInfo("CMS Terminal Integration Service started, till server at ws://" + ip + ":" + port + "/");
        }

        protected override void OnStop()
        {
            TillServer.Stop();
            WinLog.WriteInfo("CMS Terminal Integration Service stopped");
        }
    }
}
