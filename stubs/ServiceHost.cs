// Stand-ins for the service host and the managers it loads beside the storage system manager
// (recording, devices, monitoring, database, SNMP, clients, ...), and for the watchdog service.
// They are not rebuilt: each one records what it receives and answers plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonLib.Units;
using PipeLibrary;

namespace ServiceHost
{
    public class PeerInput : IManInput
    {
        public PeerInput(BaseMan pMan, MAN_TYPE nDestManType)
        {
            Man = pMan;
            DestManType = nDestManType;
        }

        public MAN_TYPE ManType => Man.m_nManType;
        public MAN_TYPE DestManType { get; }
        public BaseMan Man { get; }
        public BaseMan DestMan { get; set; }

        public int Request(RequestObj ReqObj)
        {
            return DestMan == null ? -1 : DestMan.Request(ReqObj);
        }
    }

    public class PeerSink : IManInputSink
    {
        IManInput m_Input;

        public PeerSink(BaseMan pMan, MAN_TYPE nDestManType)
        {
            Man = pMan;
            DestManType = nDestManType;
        }

        public BaseMan Man { get; }
        public MAN_TYPE DestManType { get; }

        public int AcceptInput(IManInput Input)
        {
            m_Input = Input;
            Input.DestMan = Man;
            return 0;
        }

        public int OnResponse(RequestObj ResObj) => m_Input.Man.Response(ResObj);
        public int OnEvent(EventObj EvtObj) => m_Input.Man.Event(EvtObj);
        public int OnMedia(MediaObj MedObj) => m_Input.Man.Media(MedObj);
    }

    // A sibling manager: records what it gets and answers each request with the same object,
    // result code unchanged, unless Answer is given.
    public class PeerMan : BaseMan
    {
        public readonly List<RequestObj> m_lstRequest = new List<RequestObj>();
        public readonly List<RequestObj> m_lstResponse = new List<RequestObj>();
        public readonly List<EventObj> m_lstEvent = new List<EventObj>();
        public readonly List<MediaObj> m_lstMedia = new List<MediaObj>();
        public Func<RequestObj, int> Answer;
        public Action<string> Log;
        public readonly IManInput m_InputToStrg;

        public PeerMan(MAN_TYPE nManType)
        {
            m_nManType = nManType;
            m_InputToStrg = new PeerInput(this, MAN_TYPE.SOLRALIX_STRG_SYSTEM);
            m_lstInput.Add(m_InputToStrg);
        }

        public override int StartService() { m_nStatus = SERVICE_STATUS.RUNNING; return 0; }
        public override int PauseService() { m_nStatus = SERVICE_STATUS.PAUSED; return 0; }
        public override int ContinueService() { m_nStatus = SERVICE_STATUS.RUNNING; return 0; }
        public override int StopService() { m_nStatus = SERVICE_STATUS.STOPPED; return 0; }
        public override int ReleaseService() { return 0; }

        public override int AcceptInput(IManInput Input)
        {
            PeerSink sink = new PeerSink(this, Input.ManType);
            m_lstInputSink.Add(sink);
            return sink.AcceptInput(Input);
        }

        void Record<T>(List<T> lst, T item, string strWhat)
        {
            lock (lst)
                lst.Add(item);
            Log?.Invoke(string.Format("{0} <- {1}", m_nManType, strWhat));
        }

        public override int Request(RequestObj ReqObj)
        {
            // A copy is kept: the same object travels on and may be changed on its way back.
            Record(m_lstRequest, (RequestObj)ReqObj.Copy(), "request " + ReqObj.m_nCommand + "/" + ReqObj.m_nSubCommand);
            if (Answer != null)
                return Answer(ReqObj);
            OnResponseEx(ReqObj);
            return 0;
        }

        public override int Response(RequestObj ResObj)
        {
            ResObj.PopRequestor();
            Record(m_lstResponse, ResObj, "response " + ResObj.m_nCommand + "/" + ResObj.m_nSubCommand + " " + ResObj.m_nResCode);
            return 0;
        }

        public override int Event(EventObj EvtObj)
        {
            Record(m_lstEvent, EvtObj, "event " + EvtObj.m_nCommand + " uid " + EvtObj.m_nUID);
            return 0;
        }

        public override int Media(MediaObj MedObj)
        {
            Record(m_lstMedia, MedObj, "media of agent " + MedObj.m_nAgentMID);
            return 0;
        }

        // Sends a request to the storage system manager as this manager.
        public int Send(RequestObj ReqObj)
        {
            ReqObj.m_nSeqID = GetNextSeqID();
            ReqObj.PushRequestor(m_nManType, ReqObj.m_nSeqID);
            return m_InputToStrg.Request(ReqObj);
        }

        public int SendEvent(EventObj EvtObj) => GetInputSink(MAN_TYPE.SOLRALIX_STRG_SYSTEM).OnEvent(EvtObj);
        public int SendMedia(MediaObj MedObj) => GetInputSink(MAN_TYPE.SOLRALIX_STRG_SYSTEM).OnMedia(MedObj);
    }

    // The database manager: carries out REQ_TYPE.DB requests on in-memory tables, at once and
    // without a response message. Rows go into m_lstData; 0 is success.
    public class DatabaseMan : PeerMan
    {
        public readonly Dictionary<uint, StorageServer> m_dicStorage = new Dictionary<uint, StorageServer>();
        public readonly Dictionary<string, NetworkDiskInfo> m_dicNetworkDisk = new Dictionary<string, NetworkDiskInfo>();
        public readonly Dictionary<uint, Bookmark> m_dicBookmark = new Dictionary<uint, Bookmark>();
        public readonly List<BaseObj> m_lstImageTag = new List<BaseObj>();
        uint m_nLastBookmarkUID;

        public DatabaseMan() : base(MAN_TYPE.SOLRALIX_RECORD_OPSYS)
        {
        }

        public override int Request(RequestObj ReqObj)
        {
            RequestDBObj db = ReqObj as RequestDBObj;
            if (db == null || db.m_nCommand != REQ_TYPE.DB)
                return base.Request(ReqObj);
            lock (this)
                return Query(db);
        }

        // Image tags are told apart by their m_nUID field.
        static object Key(BaseObj obj)
        {
            FieldInfo field = obj.GetType().GetField("m_nUID");
            return field == null ? obj : field.GetValue(obj);
        }

        static bool Matches(Bookmark bm, BookmarkQuery q)
        {
            return bm.m_strCameraOID == q.m_strCameraOID && bm.m_nOverlapTrackID == q.m_nOverlapTrackID
                && bm.m_nStartTime >= q.m_nStartTime && bm.m_nStartTime <= q.m_nEndTime;
        }

        int Query(RequestDBObj db)
        {
            switch (db.m_nQryMode)
            {
                case QUERY_MODE.COMPACT_DB:
                    return 0;
                case QUERY_MODE.SEL_ALL_STORAGE_SERVER:
                    db.m_lstData.AddRange(m_dicStorage.Values.Select(s => s.Copy()));
                    return 0;
                case QUERY_MODE.INS_STORAGE_SERVER:
                case QUERY_MODE.UPT_ALL_STORAGE_SERVER_INFO:
                    StorageServer strg = (StorageServer)db.m_qryObj;
                    m_dicStorage[strg.m_nUID] = (StorageServer)strg.Copy();
                    return 0;
                case QUERY_MODE.DEL_STORAGE_SERVER:
                    return m_dicStorage.Remove(((StorageServer)db.m_qryObj).m_nUID) ? 0 : -1;
                case QUERY_MODE.INS_NETWORK_DISK_INFO:
                case QUERY_MODE.UPT_NETWORK_DISK_INFO:
                    NetworkDiskInfo disk = (NetworkDiskInfo)db.m_qryObj;
                    if (db.m_nQryMode == QUERY_MODE.UPT_NETWORK_DISK_INFO && !m_dicNetworkDisk.ContainsKey(disk.m_strName))
                        return -1;
                    m_dicNetworkDisk[disk.m_strName] = disk;
                    return 0;
                case QUERY_MODE.DEL_NETWORK_DISK_INFO:
                    return m_dicNetworkDisk.Remove(((NetworkDiskInfo)db.m_qryObj).m_strName) ? 0 : -1;
                case QUERY_MODE.SEL_BOOK_MARK_BY_NUID:
                    db.m_lstData.AddRange(m_dicBookmark.Values.Where(b => Matches(b, (BookmarkQuery)db.m_qryObj)));
                    return 0;
                case QUERY_MODE.SEL_ALL_BOOK_MARK:
                    db.m_lstData.AddRange(m_dicBookmark.Values);
                    return 0;
                case QUERY_MODE.INS_BOOK_MARK:
                    Bookmark bmNew = (Bookmark)db.m_qryObj;
                    if (bmNew.m_nUID == 0)
                        bmNew.m_nUID = ++m_nLastBookmarkUID;
                    if (m_dicBookmark.ContainsKey(bmNew.m_nUID))
                        return -1;
                    m_dicBookmark[bmNew.m_nUID] = bmNew;
                    return 0;
                case QUERY_MODE.UPT_BOOK_MARK:
                    Bookmark bm = (Bookmark)db.m_qryObj;
                    if (!m_dicBookmark.ContainsKey(bm.m_nUID))
                        return -1;
                    m_dicBookmark[bm.m_nUID] = bm;
                    return 0;
                case QUERY_MODE.DEL_BOOK_MARK:
                    return m_dicBookmark.Remove(((Bookmark)db.m_qryObj).m_nUID) ? 0 : -1;
                case QUERY_MODE.UPT_BOOK_MARK_CAM_UID:
                    RequestObj pair = (RequestObj)db.m_qryObj;
                    Bookmark oldOID = (Bookmark)pair.m_lstData[0], newOID = (Bookmark)pair.m_lstData[1];
                    foreach (Bookmark b in m_dicBookmark.Values.Where(b => b.m_strCameraOID == oldOID.m_strCameraOID))
                    {
                        b.m_strCameraOID = newOID.m_strCameraOID;
                        b.m_nCameraUID = newOID.m_nCameraUID;
                    }
                    return 0;
                case QUERY_MODE.SEL_IMAGE_TAG_INFO:
                    db.m_lstData.AddRange(m_lstImageTag);
                    return 0;
                case QUERY_MODE.INS_IMAGE_TAG_INFO:
                    m_lstImageTag.Add(db.m_qryObj);
                    return 0;
                case QUERY_MODE.UPT_IMAGE_TAG_INFO:
                    int nIndex = m_lstImageTag.FindIndex(t => Key(t).Equals(Key(db.m_qryObj)));
                    if (nIndex < 0)
                        return -1;
                    m_lstImageTag[nIndex] = db.m_qryObj;
                    return 0;
                case QUERY_MODE.DEL_IMAGE_TAG_INFO:
                    return m_lstImageTag.RemoveAll(t => Key(t).Equals(Key(db.m_qryObj))) > 0 ? 0 : -1;
                case QUERY_MODE.DEL_ALL_IMAGE_TAG_INFO:
                    m_lstImageTag.Clear();
                    return 0;
            }
            return -1;
        }
    }

    // The watchdog service: a listener on the "WatchDog" pipe that keeps every unit it receives.
    public class WatchDog
    {
        public readonly List<object> m_lstReceived = new List<object>();
        public Action<string> Log;

        public WatchDog()
        {
            NiwPipe.Listen("WatchDog", data =>
            {
                object unit = PipeUtility.ObjectManager.BytesToObject(data);
                lock (m_lstReceived)
                    m_lstReceived.Add(unit);
                Log?.Invoke("WatchDog <- " + unit.GetType().Name);
            });
        }
    }

    public static class Wiring
    {
        // The managers that receive requests from the storage system manager.
        public static readonly MAN_TYPE[] InputPeers =
        {
            MAN_TYPE.SOLRALIX_RECORD_SEQUENCE, MAN_TYPE.SOLRALIX_NETWORK_MANAGER, MAN_TYPE.SOLRALIX_NETWORK_MONITOR,
            MAN_TYPE.SOLRALIX_NETWORK_SNMP,
        };

        // The managers that only receive its events.
        public static readonly MAN_TYPE[] EventPeers =
        {
            MAN_TYPE.SOLRALIX_STRG_SEQUENCE, MAN_TYPE.SOLRALIX_NETWORK_EVENT, MAN_TYPE.CLIENT, MAN_TYPE.USER,
            MAN_TYPE.MAN_SHARE, MAN_TYPE.MAN_SCREEN, MAN_TYPE.MAN_REALTIME, MAN_TYPE.MAN_TYPE_NVR_MASTER,
            MAN_TYPE.MAN_TYPE_UI, MAN_TYPE.DISK_MAN, MAN_TYPE.LOG_MAN, MAN_TYPE.REMOTE_MAN,
        };

        // Creates one stand-in per sibling manager, the database among them, and connects each
        // to the storage system manager as the service host does.
        public static Dictionary<MAN_TYPE, PeerMan> Connect(BaseMan strg)
        {
            Dictionary<MAN_TYPE, PeerMan> peers = new Dictionary<MAN_TYPE, PeerMan>();
            peers[MAN_TYPE.SOLRALIX_RECORD_OPSYS] = new DatabaseMan();
            foreach (MAN_TYPE t in InputPeers.Concat(EventPeers))
                peers[t] = new PeerMan(t);
            foreach (PeerMan peer in peers.Values)
            {
                IManInput input = strg.GetInput(peer.m_nManType);
                if (input != null)
                    peer.AcceptInput(input);
                strg.AcceptInput(peer.m_InputToStrg);
            }
            return peers;
        }
    }
}
