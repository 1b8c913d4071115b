/*
 * Reports whether the Windows service named "Bonjour Service" is installed and whether it is
 * running. Both static methods look it up by the shared name constant.
 */
namespace ZalroRia.SwitchUtils
{
    using System;
    using System.ServiceProcess;

    public class BonjourCheckService
    {
        private const string _serviceName = "Bonjour Service";

        public static bool IsBonjourInstalled()
        {
            // Scans every installed service, matching the name without regard to case.
            foreach (var service in ServiceController.GetServices())
            {
                if (service.ServiceName.Equals(_serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsBonjourServiceStarted()
        {
            try
            {
                using (var serviceController = new ServiceController(_serviceName))
                {
                    return serviceController.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
