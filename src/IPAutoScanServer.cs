// A plain stand-in for the IP auto-assignment service, which is not part of this module: it only
// follows the manager's life cycle (start, pause, continue, stop) and assigns no addresses.
using CommonLib;

namespace DllStrgSystemMan
{
    /// <summary>
    /// IP Auto Scan Thread(IP자동할당 Thread).
    /// </summary>
    class IPAutoScanServer
    {
        protected SERVICE_STATUS m_nStatus;

        public IPAutoScanServer()
        {
            m_nStatus = SERVICE_STATUS.STOPPED;
        }

        public int StartService()
        {
            m_nStatus = SERVICE_STATUS.RUNNING;
            return 0;
        }

        public int PauseService()
        {
            m_nStatus = SERVICE_STATUS.PAUSED;
            return 0;
        }

        public int ContinueService()
        {
            m_nStatus = SERVICE_STATUS.RUNNING;
            return 0;
        }

        public int StopService()
        {
            m_nStatus = SERVICE_STATUS.STOPPED;
            return 0;
        }
    }
}
