using System;
using CommonLib;

namespace DllStrgSystemMan
{
    /// <summary>
    /// A pending video-list request or device-connect event, waiting for the video infos of its
    /// videos. m_tReq is the time it was made; ProcVideoList drops it after 100 seconds.
    /// </summary>
    class VideoListTimeInfo
    {
        public BASE_OBJ_TYPE m_nObjType;
        public RequestObj m_ReqObj;
        public EventObj m_EvtObj;
        public DateTime m_tReq;

        public VideoListTimeInfo()
        {
            m_tReq = DateTime.UtcNow;
        }
    }
}
