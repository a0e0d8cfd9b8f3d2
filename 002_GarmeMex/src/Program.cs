/*
 * Runs the process as a Windows service by passing one Service1 instance, built with true, to
 * ServiceBase.Run.
 */
using System.ServiceProcess;

namespace GarmeMex
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1(true)
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
