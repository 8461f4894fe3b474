using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace TalnoRo
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--apply-update")
            {
                using (ServiceController controller = new ServiceController("TalnoRoe"))
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    File.Copy(Assembly.GetExecutingAssembly().Location, args[1], true);
                    controller.Start();
                }
                return;
            }
            ServiceBase.Run(new AgentService());
        }
    }
}
