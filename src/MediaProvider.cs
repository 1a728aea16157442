using System.Collections.Generic;
using System.Threading;

using CommonLib;
using CommonUtil;

namespace DllStrgSystemMan
{
    partial class MediaProvider
    {
        /// <summary>
        /// Joins the agent of the request's video and stream type, creating it for the first
        /// client.
        /// </summary>
        public int Req_MediaOpen(RequestObj ReqObj)
        {
            MediaReq Req = (MediaReq)ReqObj.m_lstData[0];

            MediaAgent MedAgent = GetMediaAgentWithVideoUID(Req.m_nVideoUID, Req.m_nStreamType);
            if (MedAgent == null)
            {
                MedAgent = CreateMediaAgent(Req, GetNextMediaID());
            }
            return MedAgent.Req_MediaOpen(ReqObj);
        }

        /// <summary>
        /// Finds the agent by agent MID, else by media ID. An agent left with no token is removed.
        /// </summary>
        public int Req_MediaClose(RequestObj ReqObj)
        {
            MediaReq Req = (MediaReq)ReqObj.m_lstData[0];

            MediaAgent MedAgent = GetMediaAgent(Req.m_nAgentMID);
            if (MedAgent == null)
            {
                MedAgent = GetMediaAgentWithMediaID(Req.m_nMediaID);
            }
            if (MedAgent == null)
            {
                ReqObj.m_nResCode = RES_CODE.RES_UNIT_NOT_EXIST;
                return StrgSystemMan.GetInstance().OnResponseEx(ReqObj);
            }

            Req.m_nAgentMID = MedAgent.m_nAgentMID;
            int nRes = MedAgent.Req_MediaClose(ReqObj);

            MedAgent.Lock();
            bool bEmpty = (MedAgent.m_lstToken.Count == 0);
            MedAgent.UnLock();
            if (bEmpty)
            {
                Monitor.Enter(m_lstMediaAgent);
                m_lstMediaAgent.Remove(MedAgent);
                Monitor.Exit(m_lstMediaAgent);
            }
            return nRes;
        }

        public MediaAgent CreateMediaAgent(MediaReq Req, uint nAgentMID)
        {
            MediaAgent MedAgent = new MediaAgent(this, Req, nAgentMID);

            Monitor.Enter(m_lstMediaAgent);
            m_lstMediaAgent.Add(MedAgent);
            Monitor.Exit(m_lstMediaAgent);

            return MedAgent;
        }

        /// <summary>
        /// The one-shot start-up timer: the start-up window ends here.
        /// </summary>
        public void OnTimer(object state)
        {
            m_bFirst = false;
            m_nFirstTick = Win32API.GetTickCount();
        }

        /// <summary>
        /// A frame from the device manager. A pending e-mail of its agent is handed back to
        /// StrgSystemMan as the answer to the SEND_EMAIL request, then the frame goes to the record
        /// thread.
        /// </summary>
        public int OnMedia(MediaObj MedObj)
        {
            RequestObj ReqEmail = null;

            Monitor.Enter(m_dicEmail);
            if (m_dicEmail.TryGetValue(MedObj.m_nAgentMID, out ReqEmail))
            {
                m_dicEmail.Remove(MedObj.m_nAgentMID);
            }
            Monitor.Exit(m_dicEmail);

            if (ReqEmail != null)
            {
                StrgSystemMan.GetInstance().Response(ReqEmail);
            }
            return SendMedia(MedObj);
        }
    }
}
