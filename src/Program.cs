/*
 * Entry point that hands a single TransformService instance to the Windows service dispatcher.
 */
using System.ServiceProcess;

namespace TransformService {
    static class Program {
        static void Main() {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new TransformService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
