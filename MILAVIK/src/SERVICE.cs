/*
 * Wraps Windows service control by name: a ServiceInstaller removes a service, and a
 * ServiceController starts or stops one. Start and Stop both go through ServiceControl with a
 * flag, true to start and false to stop. GetAllServices maps each installed service name to the
 * text of its current status.
 */
using System.Configuration.Install;
using System.Collections.Generic;
using System.ServiceProcess;

namespace MILAVIK
{
     public class SERVICE
    {
        /// <summary>
        /// 卸载服务
        /// </summary>
        /// <param name="ServiceName"></param>
        public static void Uninstall(string ServiceName)
        {
            ServiceInstaller ss = new ServiceInstaller();
            // The installer gets a context with a log file at the root of drive C before Uninstall
            // runs, so it has somewhere to write its log.
            InstallContext Context = new InstallContext("c:\\install.log", null);
            ss.Context = Context;
            ss.ServiceName = ServiceName;
            // Null is passed as the saved state because no install state is kept here.
            ss.Uninstall(null);
        }
        /// <summary>
        ///  启动服务
        /// </summary>
        /// <param name="ServiceName"></param>
        public static void Start(string ServiceName)
        {
            ServiceControl(ServiceName, true);
        }
        /// <summary>
        /// 停止
        /// </summary>
        /// <param name="ServiceName"></param>
        public static void Stop(string ServiceName)
        {
            ServiceControl(ServiceName, false);
        }
        /// <summary>
        /// 获取所有的服务名 
        /// </summary>
        /// <returns></returns>
        private static System.Collections.Generic.Dictionary<string, string> GetAllServices()
        {
            Dictionary<string, string> serviceCollection = new Dictionary<string, string>();
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                // Status.ToString gives the enum name, for example "Running" or "Stopped".
                serviceCollection.Add(service.ServiceName, service.Status.ToString());
            }
            return serviceCollection;
        }
        /// <summary>
        /// 服务操作
        /// </summary>
        /// <param name="servName"></param>
        /// <param name="status"></param>
        private static void ServiceControl(string servName, bool status)
        {
            ServiceController serviceController = new ServiceController(servName);
            if (!status)
            {
                // When the service reports CanStop as false, Stop returns without doing anything
                // or raising an error.
                if (serviceController.CanStop)
                {
                    serviceController.Stop();
                }
            }
            if (status)
            {
                // Start is called without checking the current status, and it returns without
                // waiting for the service to reach Running.
                serviceController.Start();
            }
        }

    }

}
