/*
 * Entry point that hands a single Service1 to ServiceBase.Run, which blocks while the service
 * control manager drives it.
 */
using System.ServiceProcess;

namespace WindowsService1
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
