/*
 * Hosts UnionMallSyncService as the single Windows service in this process, handing control to the
 * service control manager.
 */
using System.ServiceProcess;

namespace UnionMallService
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new UnionMallSyncService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
