using System.Net.Http;
using System.Runtime.ConstrainedExecution;
using System.ServiceProcess;
using System.Timers;
using Timer = System.Timers.Timer;
using Newtonsoft.Json;
using SYRINEX.Common;
using GarmeMex;
using System.Threading;

namespace GarmeMex
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main()
        {
            // Only one service is registered, built with the flag set to true.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1(true)
            };
            // Blocks until the service stops, and works only when the Windows service control
            // manager starts the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
