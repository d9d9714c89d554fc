/*
 * Entry point that hands a single Service1 instance to the service control manager.
 */
using System.ServiceProcess;

namespace VPNCtrl
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new Service1() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
