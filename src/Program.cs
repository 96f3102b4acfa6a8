/*
 * Hosts one ValnoLinService through ServiceBase.Run, which blocks until the service stops.
 */
using System.ServiceProcess;
using ValnoLin.Services;

namespace ValnoLin
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ValnoLinService() });
        }
    }
}
