using System.ServiceProcess;

namespace MacDriveService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new Service() 
            };
            // Blocks until the service control manager has stopped every listed service.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
