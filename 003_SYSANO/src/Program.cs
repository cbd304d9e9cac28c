using System.ServiceProcess;

namespace SYSANO
{
    static class Program
    {
        /// <summary>
        /// Runs the service; it must be launched by the service control manager (mono-service here).
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new CTISService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
