// Stand-in for Windows' service control manager, which Mono does not implement on Linux.
// The service counts as running while the file "<name>.running" is in the working directory.
using System;
using System.IO;
using System.ServiceProcess;

namespace VPNCtrl
{
    public class ServiceController : IDisposable
    {
        private readonly string runningFilePath;

        public ServiceController(string name)
        {
            runningFilePath = name + ".running";
        }

        public ServiceControllerStatus Status =>
            File.Exists(runningFilePath) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public void Start()
        {
            File.WriteAllText(runningFilePath, "");
        }

        public void Stop()
        {
            File.Delete(runningFilePath);
        }

        public void Dispose()
        {
        }
    }
}
