using System;
using System.Collections.Generic;
using System.Threading;

using CommonLib;
using CommonUtil;

namespace DllStrgSystemMan
{
    /// <summary>
    /// One open video stream (video UID and stream type) and a token for each client that watches
    /// it. The stream is opened at the device manager for the first client of a profile and
    /// closed there when the last client leaves. The token list is guarded by Lock/UnLock.
    /// </summary>
    class MediaAgent
    {
        public uint m_nAgentMID;
        public uint m_nMulticastMID;
        public uint m_nDeviceUID;
        public uint m_nUID;
        public uint m_nVideoUID;
        public STREAM_TYPE m_nStreamType;
        public bool m_bMediaOpened;
        public uint m_tLastMediaReceived;
        public bool m_bCovert;
        public bool m_bSWUpload;
        public List<MediaToken> m_lstToken;

        protected MediaProvider m_MedProvider;

        public MediaAgent(MediaProvider MedProvider, MediaReq Req, uint nAgentMID)
        {
            m_MedProvider = MedProvider;
            m_nAgentMID = nAgentMID;
            m_nMulticastMID = 0;
            m_nDeviceUID = Req.m_nParentUID;
            m_nUID = Req.m_nUID;
            m_nVideoUID = Req.m_nVideoUID;
            m_nStreamType = Req.m_nStreamType;
            m_bMediaOpened = false;
            m_tLastMediaReceived = 0;
            m_bCovert = false;
            m_bSWUpload = false;
            m_lstToken = new List<MediaToken>();
        }

        public void Lock()
        {
            Monitor.Enter(m_lstToken);
        }

        public void UnLock()
        {
            Monitor.Exit(m_lstToken);
        }

        public MediaToken GetMediaToken(uint nMediaID)
        {
            Lock();
            foreach (MediaToken MedToken in m_lstToken)
            {
                if (MedToken.m_nMediaID == nMediaID)
                {
                    UnLock();
                    return MedToken;
                }
            }
            UnLock();
            return null;
        }

        public void DeleteMediaToken(uint nMediaID)
        {
            Lock();
            for (int i = m_lstToken.Count - 1; i >= 0; i--)
            {
                if (m_lstToken[i].m_nMediaID == nMediaID)
                    m_lstToken.RemoveAt(i);
            }
            UnLock();
        }

        public void DeleteAllMediaToken()
        {
            Lock();
            m_lstToken.Clear();
            UnLock();
        }

        /// <summary>
        /// Adds a token for the requester and writes the agent MID and media ID back into the
        /// request. The device manager is asked only when no client has the stream open with this
        /// profile yet; otherwise the client is answered at once.
        /// </summary>
        public int Req_MediaOpen(RequestObj ReqObj)
        {
            MediaReq Req = (MediaReq)ReqObj.m_lstData[0];

            // The ID is taken before the token lock, since GetNextMediaID locks the agent list and
            // then each agent's tokens.
            uint nMediaID = (Req.m_nMediaID != 0) ? Req.m_nMediaID : m_MedProvider.GetNextMediaID();

            // The first multicast open takes the agent's multicast ID, from the same ID space and
            // for the same reason before the token lock; later multicast opens share it.
            if (Req.m_nPtclType == CLIENT_PROTOCOL_TYPE.PROTOCOL_UDP_MULTI)
            {
                if (m_nMulticastMID == 0)
                    m_nMulticastMID = m_MedProvider.GetNextMediaID();
                Req.m_nMulticastMID = m_nMulticastMID;
            }

            MediaToken MedToken = new MediaToken();
            MedToken.m_nDeviceUID = Req.m_nParentUID;
            MedToken.m_nCameraUID = Req.m_nUID;
            MedToken.m_nVideoUID = Req.m_nVideoUID;
            MedToken.m_nMediaID = nMediaID;
            MedToken.m_nMulticastMID = m_nMulticastMID;
            MedToken.m_nPtclType = Req.m_nPtclType;
            MedToken.m_nStreamType = Req.m_nStreamType;
            MedToken.m_nProfileID = Req.m_nProfileID;
            // The provider puts the requester in m_nParam when it opens on a client's behalf.
            MedToken.m_nReqMan = (ReqObj.m_nParam != 0) ? (MAN_TYPE)ReqObj.m_nParam : ReqObj.PeekLastManType();

            Req.m_nAgentMID = m_nAgentMID;
            Req.m_nMediaID = nMediaID;

            Lock();
            bool bOpened = m_MedProvider.IsAlreadyOpenSameProfileAndVideo(this, Req.m_nProfileID);
            m_lstToken.Add(MedToken);
            UnLock();

            if (bOpened == false)
            {
                m_bMediaOpened = true;
                m_tLastMediaReceived = Win32API.GetTickCount();
                return StrgSystemMan.GetInstance().RequestEx(ReqObj, MAN_TYPE.MAN_STORAGE);
            }
            return StrgSystemMan.GetInstance().OnResponseEx(ReqObj);
        }

        /// <summary>
        /// Removes the token with the request's media ID. The device manager closes the stream
        /// only when the last token is gone; otherwise the client is answered at once.
        /// </summary>
        public int Req_MediaClose(RequestObj ReqObj)
        {
            MediaReq Req = (MediaReq)ReqObj.m_lstData[0];

            // The lock is re-entrant: the token goes and the count is read in one locked step.
            Lock();
            DeleteMediaToken(Req.m_nMediaID);
            bool bLast = (m_lstToken.Count == 0);
            UnLock();

            if (bLast && m_bMediaOpened)
            {
                m_bMediaOpened = false;
                return StrgSystemMan.GetInstance().RequestEx(ReqObj, MAN_TYPE.MAN_STORAGE);
            }
            return StrgSystemMan.GetInstance().OnResponseEx(ReqObj);
        }

        /// <summary>
        /// The device manager knows the stream by this agent's ID, so the request goes on under
        /// that ID and its answer finds the agent again.
        /// </summary>
        public int Req_MediaControl(RequestObj ReqObj)
        {
            ((MediaCtrl)ReqObj.m_lstData[0]).m_lstMediaID[0] = m_nAgentMID;
            return StrgSystemMan.GetInstance().RequestEx(ReqObj, MAN_TYPE.MAN_STORAGE);
        }

        public int Res_MediaClose(RequestObj ResObj)
        {
            return StrgSystemMan.GetInstance().OnResponseEx(ResObj);
        }

        public int Res_MediaControl(RequestObj ResObj)
        {
            return StrgSystemMan.GetInstance().OnResponseEx(ResObj);
        }

        /// <summary>
        /// Sends the event, for this agent's camera, to every manager that holds a token.
        /// </summary>
        public int Evt_MediaEvent(EVENT_TYPE nEvtType)
        {
            EventObj EvtObj = new EventObj();
            EvtObj.m_nCommand = nEvtType;
            EvtObj.m_nUID = m_nUID;

            List<MAN_TYPE> lstManType = new List<MAN_TYPE>();
            Lock();
            foreach (MediaToken MedToken in m_lstToken)
            {
                if (!lstManType.Contains(MedToken.m_nReqMan))
                    lstManType.Add(MedToken.m_nReqMan);
            }
            UnLock();

            return StrgSystemMan.GetInstance().OnEventEx(EvtObj, lstManType);
        }
    }
}
