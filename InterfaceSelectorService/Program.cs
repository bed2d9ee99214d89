using System.ServiceProcess;

namespace InterfaceSelectorService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the service.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new Service1() });
        }
    }
}
