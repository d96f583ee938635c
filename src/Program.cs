/*
 * Entry point that runs the recovery service under the service host.
 */
using System.ServiceProcess;

namespace _DaldaRex
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new CommRecoveryService());
        }
    }
}
