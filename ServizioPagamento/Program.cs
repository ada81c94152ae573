/*
 * Entry point that hands a single ServizioPagamento instance to the Windows service control
 * manager to run.
 */
using System.ServiceProcess;

namespace PagamentiMSMQ
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ServizioPagamento()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
