using System;
using System.Linq;
using System.ServiceProcess;

namespace ParentalControl
{
    /// <summary>
    /// Commands for the ProgramProtectorControl Windows service, which is a separate program.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// -A starts the service when it is not running; -D and -K stop it when it runs. Nothing
        /// happens where the service is not installed, and a failed start or stop is ignored.
        /// </summary>
        public static void ServiceOptions(string[] args)
        {
            ServiceController service = ServiceController.GetServices(".").FirstOrDefault(x => x.ServiceName == "ProgramProtectorControl");
            if (service == null)
                return;
            try
            {
                if (args[0] == "-A" && service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                }
                else if ((args[0] == "-D" || args[0] == "-K") && service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
