using System.Configuration;
using System.ServiceProcess;
using ZALNEZA.TELNORIA.Server;

namespace ZALNEZA.TELNORIA.Service
{
    /// <summary>
    /// The Windows service "Service TELNORIA Relais". It hosts the Listener, configured by the
    /// listener and dictionary files that SHService.exe.config names.
    /// </summary>
    public class SHService : ServiceBase
    {
        private Listener m_listener;

        public SHService()
        {
            ServiceName = "Service TELNORIA Relais";
        }

        protected override void OnStart(string[] args)
        {
            m_listener = new Listener(ConfigurationManager.AppSettings["configListenerConfig"], ConfigurationManager.AppSettings["configDictionaryConfig"]);
            m_listener.Start();
        }

        protected override void OnStop()
        {
            m_listener.Stop();
        }

        public static void Main()
        {
            ServiceBase.Run(new SHService());
        }
    }
}
