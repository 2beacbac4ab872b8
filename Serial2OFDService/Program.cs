/*
 * Starts the service. When run interactively it calls TestStartupAndStop and blocks as a console
 * process; otherwise it passes a new instance to the Service Control Manager.
 */
using System;
using System.ServiceProcess;

namespace Serial2OFDService
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                Serial2OFDService service = new Serial2OFDService();
                service.TestStartupAndStop(args);
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
				{ 
					new Serial2OFDService() 
				};
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
