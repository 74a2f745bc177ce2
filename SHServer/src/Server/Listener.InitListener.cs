using PelroRen;
using ZALNEZA.TELNORIA.Setting;

namespace ZALNEZA.TELNORIA.Server
{
    public partial class Listener
    {
        /// <summary>
        /// Loads the main component dictionary, reads the trace flag and the synchronous mode from
        /// Configuration_Principale, and joins the TCP component's events to the handlers.
        /// </summary>
        private void InitListener(string strMainDictionnaryPath)
        {
            m_mainConfigDictionary = new ConfigDictionary(strMainDictionnaryPath);

            m_blnTraceEnable = (m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_ENABLETRACING).ToUpper() == "TRUE");
            m_modeSynchronous = (m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_MODESYNCHRONOUS).ToUpper() == "TRUE");

            m_ConnFac.NewConnection += new _IConnectionFactoryEvents_NewConnectionEventHandler(OnNewConnection);
            m_ConnFac.NewMessage += new _IConnectionFactoryEvents_NewMessageEventHandler(OnNewMessage);
            m_ConnFac.ConnectionClosed += new _IConnectionFactoryEvents_ConnectionClosedEventHandler(OnCloseConnection);
        }
    }
}
