using System.ServiceProcess;

namespace Valdano.WiCenterService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Runs the single BelvoNex service, and ServiceBase.Run blocks until it stops.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new BelvoNex() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
