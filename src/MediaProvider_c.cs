/*
 * Tracks the media agents of a storage service and routes media requests, responses and device
 * events to the agent that matches an agent ID, media ID or video UID. SendMedia copies incoming
 * media into a bounded queue, and a background thread started by the constructor drains it into
 * the realtime manager's input sink. Each access to the agent list locks the list itself, and each
 * agent has its own Lock/UnLock for its token list. Deletion takes an agent out of the list under
 * the list lock, then sends a close request for each of its tokens if its stream is open, then
 * clears the tokens. Disposal stops the one-shot timer, waits for a running callback to finish,
 * deletes all agents and ends the sender loop.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

using System.Runtime.Remoting;


using CommonLib;

using CommonUtil;

using CommonLib.Control;

using CommonLib.Units;
using CommonLib.IManager;
using MSLib;

namespace DllStrgSystemMan
{
    partial class MediaProvider : IDisposable
    {
        #region properties
        /// <summary>
        /// Runs SendMediaProc; started once in the constructor.
        /// </summary>
        public Thread m_OnMediaThread;
        /// <summary>
        /// Loop condition for SendMediaProc. It is checked once per pass, so clearing it
        /// (ReleaseService, DisposeManaged) ends the loop after the current item.
        /// </summary>
        public bool m_bMediaThread;
        /// <summary>
        /// Copies of media objects waiting for delivery. The queue object is also the lock shared
        /// by SendMedia (producer) and SendMediaProc (consumer), and SendMedia holds it to at most
        /// 640 entries.
        /// </summary>
        public Queue<MediaObj> m_lstMediaObj;
        public int m_nMediaObjSize;

        public Thread m_OnMediaThreadClient;
        public Queue<SendMediaObj> m_lstMediaObjClient;

        public object m_objLock;

        /// <summary>
        /// Set from the constructor argument and used for unit lookups by UID.
        /// </summary>
        protected ObjectCenter m_ObjCenter;

        /// <summary>
        /// Every agent; all reads and removals lock this list object with Monitor.
        /// </summary>
        protected List<MediaAgent> m_lstMediaAgent;

        /// <summary>
        /// Last media ID handed out; GetNextMediaID keeps it within 1..0xFFFF.
        /// </summary>
        protected uint m_nNextMediaID;

        /// <summary>
        /// One-shot timer that drives OnTimer; stopped and disposed in DisposeManaged.
        /// </summary>
        protected Timer m_Timer;
        protected bool m_bFirst;
        protected uint m_nFirstTick;

        protected List<string> m_lstReqMediaOpen;

        /// <summary>
        /// At most one pending email request per agent ID, keyed by m_nAgentMID; access locks the
        /// dictionary itself.
        /// </summary>
        protected Dictionary<uint, RequestObj> m_dicEmail;
        #endregion

        public MediaProvider(ObjectCenter ObjCen)
        {
            m_nNextMediaID = 0;
            m_lstMediaAgent = new List<MediaAgent>();

            m_ObjCenter = ObjCen;

            // A due time of 10000 ms with period 0 fires OnTimer once, ten seconds after
            // construction, and passes this instance as the state.
            m_Timer = new Timer(new TimerCallback(OnTimer), this, 10000, 0);
            m_bFirst = true;

            m_lstReqMediaOpen = new List<string>();

            // The flag and the queue must both exist before the thread starts, because the loop
            // tests the flag and locks the queue on its first pass.
            m_bMediaThread = true;
            m_nMediaObjSize = 0;

            m_objLock = new object();

            m_lstMediaObj = new Queue<MediaObj>();

            m_OnMediaThread = new Thread(new ThreadStart(SendMediaProc));
            m_OnMediaThread.Start();

            m_dicEmail = new Dictionary<uint, RequestObj>();

            
        }


        /// <summary>
        /// The timer is stopped and fully drained before the agents are deleted, so OnTimer cannot
        /// run against a list that is being emptied.
        /// </summary>
        private void DisposeManaged()
        {
            try
            {
                if (m_Timer != null)
                {
                    // Setting both due time and period to Infinite stops further callbacks before
                    // the timer is disposed.
                    m_Timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    WaitHandle waitHandle = new AutoResetEvent(false);
                    // Dispose(WaitHandle) signals the handle once all queued callbacks have
                    // completed, so the WaitOne below blocks until any running OnTimer has
                    // returned.
                    m_Timer.Dispose(waitHandle);
                    waitHandle.WaitOne(System.Threading.Timeout.Infinite, false);
                    waitHandle.Close();

                    m_Timer = null;
                }
            }
            catch (Exception exception)
            {
                NVRUtil.OutputDebugString(2, this, Utility.NiwFormat("[EXCEPTION] MediaProvider::~MediaProvider[ErrCode(-1)] : {0}", exception.Message));
            }
            finally
            {
                // The finally block deletes the agents even when stopping the timer threw. Once
                // m_lstMediaAgent is null, methods that lock the list must no longer be called,
                // because Monitor.Enter throws on null.
                this.m_Timer = null;
                this.DeleteMediaAgentAll();
                this.m_lstMediaAgent = null;
            }

            //-----------------------------
            m_bMediaThread = false;
            // Items still queued are dropped instead of delivered.
            m_lstMediaObj.Clear();
        }

        //-------接口
        public int StopService()
        {
            // Closes every agent's open stream and empties the agent list, but the sender thread
            // and the timer keep running. Returns 0 in every case.
            DeleteMediaAgentAll();                       
            return 0;
        }

        /// <summary>
        /// Only stops the sender loop; agents and the timer are left as they are.
        /// </summary>
        public int ReleaseService()
        {
            m_bMediaThread = false;
            return 0;
        }

        /// <summary>
        /// Only the first data item and its first media ID are used. The owner is found by
        /// searching tokens, and the method returns -1 when there is no data or no owner, otherwise
        /// the agent's own result.
        /// </summary>
        public int Req_MediaControl(RequestObj ReqObj)
        {
            if (ReqObj.m_lstData.Count == 0)
            {
                return -1;
            }

            MediaCtrl MedCtrl = (MediaCtrl)ReqObj.m_lstData[0];
            MediaAgent MedAgent;
            MedAgent = GetMediaAgentWithMediaID(MedCtrl.m_lstMediaID[0]);
            if (MedAgent == null)
            {
                return -1;
            }
            return MedAgent.Req_MediaControl(ReqObj);

        }

        /// <summary>
        /// Looks up the agent by agent ID. When the agent is gone, the response is still forwarded
        /// to StrgSystemMan.OnResponseEx, so the requester receives an answer.
        /// </summary>
        public int Res_MediaClose(RequestObj ResObj)
        {
            if (ResObj.m_lstData.Count == 0)
            {
                return -1;
            }

            MediaReq MedReq = (MediaReq)ResObj.m_lstData[0];
            MediaAgent MedAgent = GetMediaAgent(MedReq.m_nAgentMID);
            if (MedAgent == null)
            {
                return StrgSystemMan.GetInstance().OnResponseEx(ResObj);
            }
            // For multicast closes, the agent's multicast ID is copied into the request before the
            // agent handles it.
            if (MedReq.m_nPtclType == CLIENT_PROTOCOL_TYPE.PROTOCOL_UDP_MULTI)
            {
                MedReq.m_nMulticastMID = MedAgent.m_nMulticastMID;
            }
            return MedAgent.Res_MediaClose(ResObj);
        }

        public int Res_MediaControl(RequestObj ResObj)
        {
            if (ResObj.m_lstData.Count == 0)
            {
                return -1;
            }

            // Unlike Req_MediaControl, the first media ID is matched against agent IDs through
            // GetMediaAgent, not against token media IDs.
            MediaCtrl MedCtrl = (MediaCtrl)ResObj.m_lstData[0];
            MediaAgent MedAgent = GetMediaAgent(MedCtrl.m_lstMediaID[0]);
            if (MedAgent == null)
            {
                return -1;
            }
            // The agent's result is discarded; 0 means only that an agent was found.
            MedAgent.Res_MediaControl(ResObj);
            return 0;
        }

        /// <summary>
        /// Returns 0 on every path, so the caller cannot tell whether the request was stored.
        /// </summary>
        public int Req_SendEmail(RequestObj ReqObj)
        {
            if (ReqObj.m_lstData.Count > 0)
            {
                Email MedEmail = (Email)ReqObj.m_lstData[0];
                Camera Cam = MedEmail.m_Camera;

                if (Cam != null)
                {
                    // The lookup uses the camera's record video source UID, or the camera's own
                    // UID when that is 0. For example, UID 12 with record source 0 looks up 12,
                    // and with record source 30 it looks up 30. Only a live-stream agent matches.
                    MediaAgent MedAgent = GetMediaAgentWithVideoUID((Cam.m_nRecordVideoSourceUID == 0) ? Cam.m_nUID : Cam.m_nRecordVideoSourceUID, STREAM_TYPE.STREAM_LIVE);

                    if (MedAgent != null)
                    {
                        Monitor.Enter(m_dicEmail);
                        // The first request for an agent is kept; later ones are ignored until the
                        // entry is removed.
                        if (m_dicEmail.ContainsKey(MedAgent.m_nAgentMID) == false)
                        {
                            m_dicEmail[MedAgent.m_nAgentMID] = ReqObj;
                        }
                        Monitor.Exit(m_dicEmail);
                        return 0;
                    }
                }
            }

            return 0;
        }

        public int Evt_DeviceConnect(EventObj EvtObj)
        {
            // The event's data list is scanned for cameras, whose live agents are reopened.
            ChangeMediaStatus(EvtObj.m_lstData, EVENT_TYPE.EVENT_DEVICE_CONNECT);
            return 0;
        }

        public int Evt_DeviceDisConnect(EventObj EvtObj)
        {
            // Same scan as on connect, but open live agents are closed.
            ChangeMediaStatus(EvtObj.m_lstData, EVENT_TYPE.EVENT_DEVICE_DISCONNECT);
            return 0;
        }

        //--------內部

        public void SendMediaProc()
        {
            // The sink is fetched the first time there is queued work and then cached for the life
            // of the thread. While it is unavailable, the loop retries at once without sleeping.
            IManInputSink InputSink = null;
            try
            {
                while(m_bMediaThread)
                {
                    try
                    {
                        // The queue lock is held only long enough to dequeue and is released
                        // before OnMedia, so producers are not blocked while a slow delivery runs.
                        Monitor.Enter(m_lstMediaObj);
                        if (m_lstMediaObj.Count > 0)
                        {
                            if (null == InputSink)
                            {
                                InputSink = StrgSystemMan.GetInstance().GetInputSink(MAN_TYPE.MAN_REALTIME);
                                if (null == InputSink)
                                {
                                    // The lock must be released before continue; otherwise it
                                    // would stay held across the retry.
                                    Monitor.Exit(m_lstMediaObj);
                                    continue;
                                }
                            }
                            MediaObj MedObj = m_lstMediaObj.Dequeue();
                            Monitor.Exit(m_lstMediaObj);

                            uint seqtick = Win32API.GetTickCount();
                            InputSink.OnMedia(MedObj);
                            // The unsigned subtraction gives the right interval even when the tick
                            // count wraps. For example, a start of 0xFFFFFFF0 and an end of
                            // 0x00000010 give a gap of 32 ms.
                            uint gap = Win32API.GetTickCount() - seqtick;
                            // Only deliveries that took longer than 100 ms are logged.
                            if (gap > 100)
                            {
                                NVRUtil.OutputDebugString("##################### Rocord Delay 100 over : " + gap);
                            }
                        }
                        else
                        {
                            Monitor.Exit(m_lstMediaObj);
                            // Sleeping 1 ms while the queue is empty keeps the loop from spinning
                            // on the lock.
                            Thread.Sleep(1);
                        }
                    }
                    catch (Exception exception)
                    {
                        
                        // Exceptions are logged per pass and the loop goes on with the next item.
                        NVRUtil.OutputDebugString("[ERROR]  __RECORD_THREAD : "+exception.ToString() );
                    }

                }
            }
            finally{
            }
        }

        public int SendMedia(MediaObj MedObj)
        {
            // g_nCount counts every call and g_nUpperCount counts only the objects accepted into
            // the queue; their difference is the number dropped.
            MediaProvider.g_nCount++;
            Monitor.Enter(m_lstMediaObj);
            // When 640 objects are already waiting, the new one is silently discarded and 0 is
            // still returned.
            if (m_lstMediaObj.Count < 640)
            {
                MediaProvider.g_nUpperCount++;
                // A copy is queued, so the caller's object is not handed to the sender thread.
                m_lstMediaObj.Enqueue(MedObj.Copy());
            }
            Monitor.Exit(m_lstMediaObj);
            return 0;
        }

        public void SendMediaClientProc()
        {
        }

        public int SendMediaClient(MediaObj MedObj, IManInputSink InputSink)
        {
            return 0;
        }

        //-------서브

        public MediaAgent GetMediaAgent(uint nMediaAgentID)
        {
            // Linear search by agent ID under the list lock, which is released on both the found
            // and not-found paths. Returns null when no agent matches.
            Monitor.Enter(m_lstMediaAgent);
            foreach (MediaAgent MedAgent in m_lstMediaAgent)
            {
                if (MedAgent.m_nAgentMID == nMediaAgentID)
                {
                    Monitor.Exit(m_lstMediaAgent);
                    return MedAgent;
                }
            }
            Monitor.Exit(m_lstMediaAgent);
            return null;
        }

        /// <summary>
        /// The list is copied first, so no agent's Lock is taken while the list lock is held. Each
        /// agent's tokens are then scanned under that agent's own lock, and the first agent holding
        /// a token with the media ID wins. Because the copy is used, an agent removed meanwhile can
        /// still be returned.
        /// </summary>
        public MediaAgent GetMediaAgentWithMediaID(uint nMediaID)
        {
            List<MediaAgent> lstMediaAgentTemp = new List<MediaAgent>();
            lock (m_lstMediaAgent)
            {
                foreach (MediaAgent MedAgent in m_lstMediaAgent)
                {
                    lstMediaAgentTemp.Add(MedAgent);
                }
            }
            foreach (MediaAgent MedAgentTemp in lstMediaAgentTemp)
            {
                MedAgentTemp.Lock();
                foreach (MediaToken MedToken in MedAgentTemp.m_lstToken)
                {
                    if (MedToken.m_nMediaID == nMediaID)
                    {
                        MedAgentTemp.UnLock();
                        return MedAgentTemp;
                    }
                }
                MedAgentTemp.UnLock();
            }
            return null;
        }

        public MediaAgent GetMediaAgentWithVideoUID(uint nVideoUID, STREAM_TYPE nType)
        {
            Monitor.Enter(m_lstMediaAgent);
            foreach (MediaAgent MedAgent in m_lstMediaAgent)
            {
                // Both the video UID and the stream type must match; the first match is returned.
                if ((MedAgent.m_nVideoUID == nVideoUID) && (MedAgent.m_nStreamType == nType))
                {
                    Monitor.Exit(m_lstMediaAgent);
                    return MedAgent;
                }
            }
            Monitor.Exit(m_lstMediaAgent);
            return null;
        }

        /// <summary>
        /// Returns true only when the agent's stream is open and at least one token has the
        /// profile. For example, tokens with profiles 1 and 2 and profile 2 asked for give true
        /// when m_bMediaOpened is set and false otherwise.
        /// </summary>
        public bool IsAlreadyOpenSameProfileAndVideo(MediaAgent MedAgent, int nProfileID)
        {
            for (int i = 0; i < MedAgent.m_lstToken.Count; i++)
                if (MedAgent.m_lstToken[i].m_nProfileID == nProfileID)
                {
                    if (MedAgent.m_bMediaOpened == true)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Works in two phases: the agent is taken out of the list under the list lock, then its
        /// stream is closed outside that lock.
        /// </summary>
        public int DeleteMediaAgent(uint nMediaAgentID, bool bNotifyEvent)
        {
            MediaAgent MedAgentDelete = null;
            Monitor.Enter(m_lstMediaAgent);
            foreach (MediaAgent MedAgent in m_lstMediaAgent)
            {
                if (MedAgent.m_nAgentMID == nMediaAgentID)
                {
                    m_lstMediaAgent.Remove(MedAgent);
                    MedAgentDelete = MedAgent;
                    // The break right after Remove is needed because a List changed during foreach
                    // throws InvalidOperationException on the next step.
                    break;
                }
            }
            Monitor.Exit(m_lstMediaAgent);

            if (MedAgentDelete == null)
            {
                // Returns -1 when no agent has the ID, for example when another thread already
                // deleted it.
                return -1;
            }
            if (MedAgentDelete.m_bMediaOpened == true)
            {
                if (bNotifyEvent == true)
                {
                    // The optional close event is raised before any close request is sent.
                    MedAgentDelete.Evt_MediaEvent(EVENT_TYPE.EVENT_MEDIA_CLOSE);
                }
                // The tokens are copied under the agent's lock, and the close requests are issued
                // after UnLock, so the lock is not held while Req_MediaClose runs.
                List<MediaToken> lstMediaToken = new List<MediaToken>();
                MedAgentDelete.Lock();
                foreach (MediaToken MedToken in MedAgentDelete.m_lstToken)
                {
                    lstMediaToken.Add(MedToken);
                }
                MedAgentDelete.UnLock();

                foreach (MediaToken MedToken in lstMediaToken)
                {
                    RequestObj ReqObj = new RequestObj();
                    MediaReq Req = new MediaReq();

                    // Each token gets its own close request with a fresh sequence ID, carrying
                    // that token's media ID and the agent's stream type, agent ID, device UID (as
                    // parent), UID and video UID.
                    ReqObj.m_nCommand = REQ_TYPE.REQUEST_MEDIA_CLOSE1;
                    ReqObj.m_nSeqID = StrgSystemMan.GetInstance().GetNextSeqID();

                    Req.m_nStreamType = MedAgentDelete.m_nStreamType;
                    Req.m_nAgentMID = MedAgentDelete.m_nAgentMID;
                    Req.m_nMediaID = MedToken.m_nMediaID;
                    Req.m_nParentUID = MedAgentDelete.m_nDeviceUID;
                    Req.m_nUID = MedAgentDelete.m_nUID;
                    Req.m_nVideoUID = MedAgentDelete.m_nVideoUID;

                    ReqObj.m_lstData.Add(Req);
                    MedAgentDelete.Req_MediaClose(ReqObj);
                }
            }
            // Tokens are cleared even when the stream was not open.
            MedAgentDelete.DeleteAllMediaToken();
            return 0;
        }

        /// <summary>
        /// Returns 0 even when no agent belongs to the device, unlike DeleteMediaAgent's -1.
        /// </summary>
        public int DeleteMediaAgentWithDeviceUID(uint nDeviceUID, bool bNotifyEvent)
        {
            // Matching agents are gathered in one locked pass; each is then removed and closed by
            // ID just as DeleteMediaAgent does.
            List<MediaAgent> lstMediaAgent = new List<MediaAgent>();
            Monitor.Enter(m_lstMediaAgent);
            foreach (MediaAgent MedAgentTmp in m_lstMediaAgent)
            {
                if (MedAgentTmp.m_nDeviceUID == nDeviceUID)
                {
                    lstMediaAgent.Add(MedAgentTmp);
                }
            }
            Monitor.Exit(m_lstMediaAgent);

            foreach (MediaAgent MedAgentTMP in lstMediaAgent)
            {
                uint nMediaAgentID = MedAgentTMP.m_nAgentMID;

                MediaAgent MedAgentDelete = null;
                Monitor.Enter(m_lstMediaAgent);
                foreach (MediaAgent MedAgent in m_lstMediaAgent)
                {
                    if (MedAgent.m_nAgentMID == nMediaAgentID)
                    {
                        m_lstMediaAgent.Remove(MedAgent);
                        MedAgentDelete = MedAgent;
                        break;
                    }
                }
                Monitor.Exit(m_lstMediaAgent);

                if (MedAgentDelete == null)
                {
                    // Another thread removed this agent between the two passes, so it is skipped.
                    continue;
                }
                if (MedAgentDelete.m_bMediaOpened == true)
                {
                    if (bNotifyEvent == true)
                    {
                        MedAgentDelete.Evt_MediaEvent(EVENT_TYPE.EVENT_MEDIA_CLOSE);
                    }
                    List<MediaToken> lstMediaToken = new List<MediaToken>();
                    MedAgentDelete.Lock();
                    foreach (MediaToken MedToken in MedAgentDelete.m_lstToken)
                    {
                        lstMediaToken.Add(MedToken);
                    }
                    MedAgentDelete.UnLock();

                    foreach (MediaToken MedToken in lstMediaToken)
                    {
                        RequestObj ReqObj = new RequestObj();
                        MediaReq Req = new MediaReq();

                        ReqObj.m_nCommand = REQ_TYPE.REQUEST_MEDIA_CLOSE1;
                        ReqObj.m_nSeqID = StrgSystemMan.GetInstance().GetNextSeqID();

                        Req.m_nStreamType = MedAgentDelete.m_nStreamType;
                        Req.m_nAgentMID = MedAgentDelete.m_nAgentMID;
                        Req.m_nMediaID = MedToken.m_nMediaID;
                        Req.m_nParentUID = MedAgentDelete.m_nDeviceUID;
                        Req.m_nUID = MedAgentDelete.m_nUID;
                        Req.m_nVideoUID = MedAgentDelete.m_nVideoUID;

                        ReqObj.m_lstData.Add(Req);
                        MedAgentDelete.Req_MediaClose(ReqObj);
                    }
                }
                MedAgentDelete.DeleteAllMediaToken();
            }
            return 0;
        }

        /// <summary>
        /// The list is copied in one locked step; each agent is then taken out of the list by its
        /// ID and its open stream closed. An agent that another thread removed in the meantime is
        /// skipped.
        /// </summary>
        public void DeleteMediaAgentAll()
        {
            Monitor.Enter(m_lstMediaAgent);
            // The array is sized from Count while the lock is held, so CopyTo always fits.
            MediaAgent[] MedAgentDelete = new MediaAgent[m_lstMediaAgent.Count];
            m_lstMediaAgent.CopyTo(MedAgentDelete);
            Monitor.Exit(m_lstMediaAgent);

            for (int i = 0; i < MedAgentDelete.Length; i++)
            {
                MediaAgent MedAgent = MedAgentDelete[i];
                if (MedAgent == null) continue;
                uint nMediaAgentID = MedAgent.m_nAgentMID;
                // An agent whose ID is 0 is skipped and stays in the list.
                if (nMediaAgentID == 0)
                    continue;

                MediaAgent DelMedAgent = null;
                Monitor.Enter(m_lstMediaAgent);
                foreach (MediaAgent MedAgenttmp in m_lstMediaAgent)
                {
                    if (MedAgenttmp.m_nAgentMID == nMediaAgentID)
                    {
                        m_lstMediaAgent.Remove(MedAgenttmp);
                        DelMedAgent = MedAgenttmp;
                        break;
                    }
                }
                Monitor.Exit(m_lstMediaAgent);

                if (DelMedAgent == null) continue;
                // Unlike DeleteMediaAgent, no EVENT_MEDIA_CLOSE is raised before the close
                // requests.
                if (DelMedAgent.m_bMediaOpened == true)
                {
                    List<MediaToken> lstMediaToken = new List<MediaToken>();
                    DelMedAgent.Lock();
                    foreach (MediaToken MedToken in DelMedAgent.m_lstToken)
                    {
                        lstMediaToken.Add(MedToken);
                    }
                    DelMedAgent.UnLock();

                    foreach (MediaToken MedToken in lstMediaToken)
                    {
                        RequestObj ReqObj = new RequestObj();
                        MediaReq Req = new MediaReq();

                        ReqObj.m_nCommand = REQ_TYPE.REQUEST_MEDIA_CLOSE1;
                        ReqObj.m_nSeqID = StrgSystemMan.GetInstance().GetNextSeqID();

                        Req.m_nStreamType = DelMedAgent.m_nStreamType;
                        Req.m_nAgentMID = DelMedAgent.m_nAgentMID;
                        Req.m_nMediaID = MedToken.m_nMediaID;

                        Req.m_nParentUID = DelMedAgent.m_nDeviceUID;
                        Req.m_nUID = DelMedAgent.m_nUID;
                        Req.m_nVideoUID = DelMedAgent.m_nVideoUID;

                        ReqObj.m_lstData.Add(Req);

                        DelMedAgent.Req_MediaClose(ReqObj);
                    }
                }
                DelMedAgent.DeleteAllMediaToken();
            }
        }

        /// <summary>
        /// Finds the owner by token search; returns -1 when no agent holds a token with that media
        /// ID.
        /// </summary>
        public int DeleteMediaToken(uint nMediaID)
        {
            MediaAgent MedAgent = GetMediaAgentWithMediaID(nMediaID);
            if (MedAgent == null)
            {
                return -1;
            }
            MedAgent.DeleteMediaToken(nMediaID);
            return 0;
        }

        /// <summary>
        /// Clears the tokens of every agent from a locked copy of the list. Agents stay in the list
        /// and no close requests are sent.
        /// </summary>
        public void DeleteMediaTokenAll()
        {
            Monitor.Enter(m_lstMediaAgent);
            MediaAgent[] MedAgentDelete = new MediaAgent[m_lstMediaAgent.Count];
            m_lstMediaAgent.CopyTo(MedAgentDelete);
            Monitor.Exit(m_lstMediaAgent);

            for (int i = 0; i < MedAgentDelete.Length; i++)
            {
                MedAgentDelete[i].DeleteAllMediaToken();
            }
        }

        /// <summary>
        /// The list lock is held for the whole search, so two callers cannot receive the same ID. A
        /// candidate is rejected if it equals any agent's agent ID, its multicast ID, or the media
        /// ID of any of its tokens.
        /// </summary>
        public uint GetNextMediaID()
        {
            Monitor.Enter(m_lstMediaAgent);
            bool isIDExist = false;
            do
            {
                isIDExist = false;
                
                // Increment, then keep the low 16 bits. For example, 0xFFFF becomes 0x10000, which
                // masks to 0 and is bumped to 1. If agent 1 exists, the next pass tries 2.
                uint nNextMediaID = ++m_nNextMediaID & 0xffff;                

                if (nNextMediaID == 0) nNextMediaID = 1;                

                // The masked value is stored back, so the counter never grows past 0xFFFF.
                m_nNextMediaID = nNextMediaID;

                foreach (MediaAgent MedAgent in m_lstMediaAgent)
                {
                    uint nIDtmp = m_nNextMediaID;

                    //비교할 때 자신의 인코더고유번호일 경우
                    if (MedAgent.m_nAgentMID == nIDtmp)
                    {
                        isIDExist = true;
                        break;
                    }

                    //비교할 때 자신의 멀티캐스트 고유번호일 경우
                    if (MedAgent.m_nMulticastMID == nIDtmp)
                    {
                        isIDExist = true;
                        break;
                    }

                    MediaToken MedToken = MedAgent.GetMediaToken(nIDtmp);
                    //비교할 때 자신이 token을 갖고 있는 번호 일 경우
                    if (MedToken != null)
                    {
                        isIDExist = true;
                        break;
                    }
                }
            } while (isIDExist);
            // The value is copied while the lock is still held, so the returned ID is the one just
            // checked.
            uint nNextMediaIDTmp = m_nNextMediaID;
            Monitor.Exit(m_lstMediaAgent);

            return nNextMediaIDTmp;
        }

        /// <summary>
        /// Moves the live tokens of one requesting manager from the agent on nOldUID to the live
        /// agent on nNewUID, closing the old stream if it would be left with its last token and
        /// opening the new one if it is not open yet.
        /// </summary>
        public void ChangeVideoSource(uint nOldUID, uint nNewUID, int nProfileID, MAN_TYPE nReqMan)
        {
            MediaAgent MedAgent = GetMediaAgentWithVideoUID(nOldUID, STREAM_TYPE.STREAM_LIVE);
            Unit unit = m_ObjCenter.GetUnitWithUID(nOldUID);

            if (MedAgent != null)
            {
                List<MediaToken> TokenList = new List<MediaToken>();
                List<MediaToken> CloseTokenList = new List<MediaToken>();
                MedAgent.Lock();
                if (MedAgent.m_lstToken.Count == 0)
                {
                    MedAgent.UnLock();
                    return;
                }
                bool different = false;
                bool bCloseOld = false;
                // Iterating backwards keeps lower indices valid after RemoveAt(i).
                for (int i = MedAgent.m_lstToken.Count -1; i >= 0; --i)
                {
                    MediaToken MedToken = MedAgent.m_lstToken[i];
                    if (MedToken.m_nReqMan == nReqMan)
                    {
                        // Once a token of this manager with another profile has been seen,
                        // different stays true for the rest of the loop.
                        if (MedToken.m_nProfileID != nProfileID)
                        {
                            different = true;
                        }
                        else
                        {
                            TokenList.Add(MedToken);
                        }
                        CloseTokenList.Add(MedToken);
                        // Single-token case: the token is not removed. Instead, the old stream is
                        // closed with a request built from it. For example, tokens [A(M,1)] with
                        // profile 1 give TokenList [A], CloseTokenList [A] and bCloseOld true.
                        // With tokens [A(M,1), B(M,2)], B is seen first, so A is removed and moved
                        // while B stays.
                        if (MedAgent.m_lstToken.Count == 1 && different == false)
                        {
                            bCloseOld = true;
                            break;
                        }
                        if (MedToken.m_nProfileID == nProfileID)
                        {
                            MedAgent.m_lstToken.RemoveAt(i);
                        }
                    }
                
                }
                if (bCloseOld == true)
                {
                    RequestObj reqObj = new RequestObj();
                    MediaReq req = new MediaReq();

                    // The last entry in CloseTokenList is the token that triggered bCloseOld.
                    MediaToken token = CloseTokenList[CloseTokenList.Count - 1];
                    req.m_nParentUID = token.m_nDeviceUID;
                    req.m_nUID = token.m_nCameraUID;
                    req.m_nVideoUID = token.m_nVideoUID;
                    req.m_nAgentMID = MedAgent.m_nAgentMID;
                    req.m_nMediaID = token.m_nMediaID;
                    req.m_nStreamType = token.m_nStreamType;
                    req.m_nPtclType = token.m_nPtclType;
                    req.m_nProfileID = token.m_nProfileID;
                    // m_nParam carries the requesting manager as an int.
                    reqObj.m_nParam = (int)token.m_nReqMan;
                    reqObj.m_nCommand = REQ_TYPE.REQUEST_MEDIA_CLOSE1;
                    reqObj.m_nSeqID = StrgSystemMan.GetInstance().GetNextSeqID();
                    reqObj.m_lstData.Add(req);
                    // The agent's lock is released around the provider's Req_MediaClose and taken
                    // again, so the UnLock below stays balanced.
                    MedAgent.UnLock();
                    Req_MediaClose(reqObj);
                    MedAgent.Lock();
                }
                MedAgent.UnLock();

                // No token of this manager was found, so there is nothing to move.
                if (CloseTokenList.Count == 0) return;

                MediaAgent MedAgentNew = GetMediaAgentWithVideoUID(nNewUID, STREAM_TYPE.STREAM_LIVE);

                // When there is no live agent on the new UID, or it exists but is not open, the
                // first moved token opens it with the video UID set to nNewUID.
                if (MedAgentNew == null || MedAgentNew.m_bMediaOpened == false)
                {
                    if (TokenList.Count > 0)
                    {
                        RequestObj reqObj = new RequestObj();
                        MediaReq req = new MediaReq();

                        MediaToken token = TokenList[0];
                        // Removing the token keeps it out of the batch appended to the new agent
                        // below.
                        TokenList.RemoveAt(0);

                        req.m_nParentUID = token.m_nDeviceUID;
                        req.m_nUID = token.m_nCameraUID;
                        req.m_nVideoUID = nNewUID;
                        req.m_nMediaID = token.m_nMediaID;

                        req.m_nStreamType = token.m_nStreamType;
                        req.m_nPtclType = token.m_nPtclType;
                        req.m_nProfileID = token.m_nProfileID;

                        reqObj.m_nParam = (int)token.m_nReqMan;
                        reqObj.m_nCommand = REQ_TYPE.REQUEST_MEDIA_OPEN1;
                        reqObj.m_nSeqID = StrgSystemMan.GetInstance().GetNextSeqID();
                        reqObj.m_lstData.Add(req);

                        if (MedAgentNew == null)
                        {
                            MedAgentNew = CreateMediaAgent(req, GetNextMediaID());
                        }
                        else
                        {
                            // An existing but unopened agent is given a freshly reserved agent ID
                            // before the open.
                            MedAgentNew.m_nAgentMID = GetNextMediaID();
                        }
                        req.m_nAgentMID = MedAgentNew.m_nAgentMID;
                        MedAgentNew.Req_MediaOpen(reqObj);
                    }
                }

                // MedAgentNew was either found by the lookup or assigned from CreateMediaAgent
                // above. The remaining tokens are pointed at the new UID and appended under the
                // new agent's lock.
                if (TokenList.Count > 0)
                {
                    MedAgentNew.Lock();
                    foreach (MediaToken MedToken in TokenList)
                    {
                        MedToken.m_nVideoUID = nNewUID;

                        MedAgentNew.m_lstToken.Add(MedToken);
                    }
                    MedAgentNew.UnLock();
                }
            }
        }

        public void ChangeCovert(uint nUID, bool bCovert)
        {
            Monitor.Enter(m_lstMediaAgent);
            // Every agent with the UID is updated, not just the first.
            foreach (MediaAgent MedAgent in m_lstMediaAgent)
            {
                if (MedAgent.m_nUID == nUID)
                {
                    MedAgent.m_bCovert = bCovert;
                }
            }
            Monitor.Exit(m_lstMediaAgent);
        }

        //---Event
        public int ChangeMediaStatus(List<BaseObj> lstUnit, EVENT_TYPE nEvtType)
        {
            // The foreach casts each item to Unit, and the exact-type check skips any Unit that is
            // not exactly a Camera.
            foreach (Unit unit in lstUnit)
            {
                if (unit.GetType() != typeof(Camera))
                    continue;

                // Collects the distinct video UIDs of the camera's five sources (live, live 2,
                // record, record 2, mobile). A source set to VIDEO_SOURCE_CURRENT, or with a
                // source UID of 0, resolves to the camera's own UID. For example, camera 5 with
                // live set to current, live 2 from UID 9 and all other source UIDs 0 gives [5, 9].
                List<uint> lstVideoUID = new List<uint>();
                if (((Camera)unit).m_LiveVideoSource == VIDEO_SOURCE.VIDEO_SOURCE_CURRENT)
                {
                    lstVideoUID.Add(unit.m_nUID);
                }
                else
                {
                    lstVideoUID.Add((((Camera)unit).m_nLiveVideoSourceUID == 0) ? unit.m_nUID : ((Camera)unit).m_nLiveVideoSourceUID);
                }

                if (((Camera)unit).m_LiveVideoSource2 == VIDEO_SOURCE.VIDEO_SOURCE_CURRENT)
                {
                    // The Contains checks keep each UID once, so no agent receives two requests
                    // for one event.
                    if (!lstVideoUID.Contains(unit.m_nUID))
                    {
                        lstVideoUID.Add(unit.m_nUID);
                    }
                }
                else
                {
                    if (!lstVideoUID.Contains((((Camera)unit).m_nLiveVideoSource2UID == 0) ? unit.m_nUID : ((Camera)unit).m_nLiveVideoSource2UID))
                    {
                        lstVideoUID.Add((((Camera)unit).m_nLiveVideoSource2UID == 0) ? unit.m_nUID : ((Camera)unit).m_nLiveVideoSource2UID);
                    }
                }

                if (((Camera)unit).m_RecordVideoSource == VIDEO_SOURCE.VIDEO_SOURCE_CURRENT)
                {
                    if (!lstVideoUID.Contains(unit.m_nUID))
                    {
                        lstVideoUID.Add(unit.m_nUID);
                    }
                }
                else
                {
                    if (!lstVideoUID.Contains((((Camera)unit).m_nRecordVideoSourceUID == 0) ? unit.m_nUID : ((Camera)unit).m_nRecordVideoSourceUID))
                    {
                        lstVideoUID.Add((((Camera)unit).m_nRecordVideoSourceUID == 0) ? unit.m_nUID : ((Camera)unit).m_nRecordVideoSourceUID);
                    }
                }

                if (((Camera)unit).m_RecordVideoSource2 == VIDEO_SOURCE.VIDEO_SOURCE_CURRENT)
                {
                    if (!lstVideoUID.Contains(unit.m_nUID))
                    {
                        lstVideoUID.Add(unit.m_nUID);
                    }
                }
                else
                {
                    if (!lstVideoUID.Contains((((Camera)unit).m_nRecordVideoSource2UID == 0) ? unit.m_nUID : ((Camera)unit).m_nRecordVideoSource2UID))
                    {
                        lstVideoUID.Add((((Camera)unit).m_nRecordVideoSource2UID == 0) ? unit.m_nUID : ((Camera)unit).m_nRecordVideoSource2UID);
                    }
                }

                if (((Camera)unit).m_MobileVideoSource == VIDEO_SOURCE.VIDEO_SOURCE_CURRENT)
                {
                    if (!lstVideoUID.Contains(unit.m_nUID))
                    {
                        lstVideoUID.Add(unit.m_nUID);
                    }
                }
                else
                {
                    if (!lstVideoUID.Contains((((Camera)unit).m_nMobileVideoSourceUID == 0) ? unit.m_nUID : ((Camera)unit).m_nMobileVideoSourceUID))
                    {
                        lstVideoUID.Add((((Camera)unit).m_nMobileVideoSourceUID == 0) ? unit.m_nUID : ((Camera)unit).m_nMobileVideoSourceUID);
                    }
                }

                foreach (uint nVideoUID in lstVideoUID)
                {
                    // Only live-stream agents are reopened or closed.
                    MediaAgent MedAgent = GetMediaAgentWithVideoUID(nVideoUID, STREAM_TYPE.STREAM_LIVE);
                    if (MedAgent == null)
                        continue;

                    RequestObj ReqObj = new RequestObj();
                    MediaReq Req = new MediaReq();

                    Req.m_nParentUID = MedAgent.m_nDeviceUID;
                    Req.m_nUID = MedAgent.m_nUID;
                    Req.m_nVideoUID = MedAgent.m_nVideoUID;
                    Req.m_nAgentMID = MedAgent.m_nAgentMID;
                    Req.m_nStreamType = MedAgent.m_nStreamType;

                    if (nEvtType == EVENT_TYPE.EVENT_DEVICE_CONNECT)
                    {
                        // Only agents still holding tokens are reopened. The opened flag and the
                        // last-received tick are set before the open is sent to the storage
                        // manager.
                        if (MedAgent.m_lstToken.Count > 0)
                        {
                            ReqObj.m_nCommand = REQ_TYPE.REQUEST_MEDIA_OPEN1;
                            ReqObj.m_nSeqID = StrgSystemMan.GetInstance().GetNextSeqID();
                            ReqObj.m_lstData.Add(Req);

                            MedAgent.m_bMediaOpened = true;
                            MedAgent.m_tLastMediaReceived = Win32API.GetTickCount();

                            StrgSystemMan.GetInstance().RequestEx(ReqObj, MAN_TYPE.MAN_STORAGE);
                        }
                    }

                    else if (nEvtType == EVENT_TYPE.EVENT_DEVICE_DISCONNECT)
                    {
                        // Only open agents are closed. Their tokens are kept, so a later connect
                        // event reopens them.
                        if (MedAgent.m_bMediaOpened == true)
                        {
                            ReqObj.m_nCommand = REQ_TYPE.REQUEST_MEDIA_CLOSE1;
                            ReqObj.m_nSeqID = StrgSystemMan.GetInstance().GetNextSeqID();
                            ReqObj.m_lstData.Add(Req);

                            MedAgent.m_bMediaOpened = false;

                            StrgSystemMan.GetInstance().RequestEx(ReqObj, MAN_TYPE.MAN_STORAGE);
                        }
                    }
                }
            }
            // Returns 0 in every case.
            return 0;
        }

        public void StartSWUpload(uint nDeviceUID)
        {
            Monitor.Enter(m_lstMediaAgent);
            foreach (MediaAgent MedAgent in m_lstMediaAgent)
            {
                // Only the first agent of the device is flagged.
                if (MedAgent.m_nDeviceUID == nDeviceUID)
                {
                    MedAgent.m_bSWUpload = true;
                    break;
                }
            }
            Monitor.Exit(m_lstMediaAgent);
        }

        public void StopSWUpload(uint nDeviceUID)
        {
            Monitor.Enter(m_lstMediaAgent);
            foreach (MediaAgent MedAgent in m_lstMediaAgent)
            {
                // As in StartSWUpload, only the first agent of the device is changed.
                if (MedAgent.m_nDeviceUID == nDeviceUID)
                {
                    MedAgent.m_bSWUpload = false;
                    break;
                }
            }
            Monitor.Exit(m_lstMediaAgent);
        }

        /// <summary>
        /// Static counters shared by all instances and updated in SendMedia; they are never reset
        /// here.
        /// </summary>
        public static int g_nCount = 0;
        public static int g_nUpperCount = 0;

        #region IDisposable 멤버

        /// <summary>
        /// Only managed cleanup exists. With disposing false, nothing is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                DisposeManaged();
        }

        #endregion

        #region IDisposable 멤버

        public void Dispose()
        {
            // Dispose(true) runs DisposeManaged, which stops the timer, closes all agents and ends
            // the sender loop.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion


    }
}
