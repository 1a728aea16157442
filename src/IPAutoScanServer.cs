using CommonLib;

namespace DllStrgSystemMan
{
    /// <summary>
    /// IP Auto Scan Thread(IP자동할당 Thread). Only its life cycle is part of this module: it follows
    /// the manager's start, pause, continue and stop.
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
