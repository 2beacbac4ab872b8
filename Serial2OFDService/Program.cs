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
                Serial2OFDService service1 = new Serial2OFDService();
                service1.TestStartupAndStop(args);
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
