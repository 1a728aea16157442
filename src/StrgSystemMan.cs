/*
 * Runs a storage-server service as a single shared manager. It builds a registry of StorageServer
 * objects from the database and local system info, and applies the NIC IP and MAC settings from
 * the watchdog ini session. It then sets up DDNS and passes the local storage object and its
 * network info to other managers through requests and events. While the service runs, two one-shot
 * timers re-arm themselves: one sends a heartbeat over the "WatchDog" pipe, and one checks that
 * the control and media ports are listening. Worker threads for email, queued requests and SNMP
 * each loop on a static run flag; each stop method clears the flag, joins for 5 s and aborts a
 * thread that is still alive. The static constructor creates the instance, and StartService must
 * run before PauseService, ContinueService or StopService, because it creates the threads, queues
 * and events they use.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;

using CommonLib;
using CommonLib.Units;
using CommonLib.Control;
using CommonLib.IManager;

using CommonUtil;

using MSLib.MSInfo;

using PipeLibrary;

namespace DllStrgSystemMan
{
    public partial class StrgSystemMan : BaseMan
    {
        /// <summary>
        /// Assigned only by the static constructor and returned by GetInstance, so every caller
        /// shares this one object.
        /// </summary>
        public static StrgSystemMan m_Instance = null;

        // 접속한 Master clinet에 대한 정보
        ObjectCenter m_MasterUser;
        // 접속한 Wail client에 대한 정보
        ObjectCenter m_ClientUser;

        // Storage Server 하나에 대한 Object 정보
        ObjectCenter m_ObjCenter;
        
        // Recording이 관리 됨.
        MediaProvider m_MedProvider;

        // IP Auto Scan Thread(IP자동할당 Thread)
        IPAutoScanServer m_IpAutoScan;

        // DDNS Request
        DDNSRegisterURL m_DDNSRegURL;

        #region DISK ALLOC INFO VARIABLES
        StorageServer m_StrgServerForDiskAllocInfo;
        uint m_LastDiskAllocInfoTick;
        /// <summary>
        /// Created signaled; ProcRequestWait waits on it and resets it after each dequeue, so a
        /// further queued request is not taken until the event is set again.
        /// </summary>
        ManualResetEvent m_DiskAllocManualResetEvent;
        #endregion

        /// <summary>
        /// Heartbeat timer, null when stopped; it is one-shot and re-armed from its own callback.
        /// </summary>
        private System.Threading.Timer m_Timer;

        /// <summary>
        /// Port-check timer: its first check comes 60 s after start, and each later one comes 5 s
        /// after the previous callback ends.
        /// </summary>
        private System.Threading.Timer m_ListenCheckTimer;

        bool m_bLogon;
        /// <summary>
        /// True only when the common ini session's "DisplayEventLog" value is exactly "Y".
        /// </summary>
        bool m_bDispEventLog;

        /// <summary>
        /// The static constructor has run before this first returns, so the instance already
        /// exists.
        /// </summary>
        public static StrgSystemMan GetInstance()
        {
            return m_Instance;
        }

        public static void Release()
        {
        }

        /// <summary>
        /// The runtime runs this once per application domain, before the first static access, which
        /// makes m_Instance a single shared instance.
        /// </summary>
        static StrgSystemMan()
        {
            NVRUtil.OutputDebugString("3-[Constructor] StrgSystemMan");

            m_Instance = new StrgSystemMan();
        }

        /// <summary>
        /// The success flag becomes true only after the last step, so any exception on the way
        /// makes the finally block call Dispose(true) before the exception propagates.
        /// </summary>
        private StrgSystemMan()
        {
            bool bConstructSuccess = false;

            try
            {
                m_nManType = MAN_TYPE.SOLRALIX_STRG_SYSTEM;
                m_nStatus = SERVICE_STATUS.STOPPED;

                m_MasterUser = new ObjectCenter();
                m_ClientUser = new ObjectCenter();
                m_ObjCenter = new ObjectCenter();
                // MediaProvider gets the same object center, so it sees the storage servers that
                // StartService adds.
                m_MedProvider = new MediaProvider(m_ObjCenter);

                m_IpAutoScan = new IPAutoScanServer();
                m_DDNSRegURL = new DDNSRegisterURL();

                m_Timer = null;
                m_ListenCheckTimer = null;
                m_bLogon = false;

                m_bDispEventLog = false;

                // One input per destination manager; RequestEx finds targets among these by
                // MAN_TYPE and returns -1 for any type not registered here.
                m_lstInput.Add(new ISysInput(this, MAN_TYPE.SOLRALIX_RECORD_SEQUENCE));
                m_lstInput.Add(new ISysInput(this, MAN_TYPE.SOLRALIX_NETWORK_MANAGER));
                m_lstInput.Add(new ISysInput(this, MAN_TYPE.SOLRALIX_NETWORK_MONITOR));
                m_lstInput.Add(new ISysInput(this, MAN_TYPE.SOLRALIX_RECORD_OPSYS));
                m_lstInput.Add(new ISysInput(this, MAN_TYPE.SOLRALIX_NETWORK_SNMP));
                // A missing key or any other value leaves the flag false.
                if (MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "DisplayEventLog") == "Y")
                {
                    m_bDispEventLog = true;
                }

                m_StrgServerForDiskAllocInfo = null;
                m_LastDiskAllocInfoTick = 0;
                // Starts signaled so the first queued disk-allocation request is not blocked.
                m_DiskAllocManualResetEvent = new ManualResetEvent(true);

                bConstructSuccess = true;
            }
            finally
            {
                if (!bConstructSuccess)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Empties both lists, so any later RequestEx finds no input and returns -1, and unicast
        /// OnEventEx finds no sinks.
        /// </summary>
        private void ClearInputs()
        {
            NVRUtil.OutputDebugString("[ENTER] StrgSystemMan::~StrgSystemMan()");

            // 1. InputList -> Clear
            // 2. InputSink -> Clear
            m_lstInput.Clear();
            m_lstInputSink.Clear();

            NVRUtil.OutputDebugString("[EXIT] StrgSystemMan::~StrgSystemMan()");
        }


        /// <summary>
        /// Status is set to RUNNING first so the timer callbacks started at the end pass their
        /// status check. The order is: workers, database compaction, registry load, NIC settings,
        /// DDNS, notifying other managers, ConnectToRecord, and last the timers.
        /// </summary>
        public override int StartService()
        {
            NVRUtil.OutputDebugString("7-[Start Service] StrgSystemMan");

            m_nStatus = SERVICE_STATUS.RUNNING;

            StartEmailThread();
            StartRequestWaitThread();
            StartSnmpThread();
            StartVideoListThread();

            _DBHandler.CompactDB();

            string strIP;
            string strMac;
            int nNicCnt;
            int nCnt;
            CommonLib.RequestObj oReq;
            CommonLib.EventObj oEvt;
            List<CommonLib.MAN_TYPE> lstEvtMsg = null;

            List<StorageServer> lstStorageServer;
            StorageServer storage = null;

            lstStorageServer = _DBHandler.QueryAllStorageServer();

            if (lstStorageServer != null && lstStorageServer.Count > 0)
            {
                foreach (StorageServer strgItem in lstStorageServer)
                {
                    StorageServer strg = strgItem;
                    // Each stored server's system info is refreshed and its status reset to 0
                    // before it enters the registry.
                    GetSystemInfo(ref strg);
                    strg.m_nStatus = 0;
                    m_ObjCenter.AddObject(strg);
                }
            }

			storage = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);
            // When no object with LOCAL_STORAGE_UID is registered, a new StorageServer is filled
            // from system info and added instead.
            if (storage == null)
            {
                storage = new StorageServer();
                GetSystemInfo(ref storage);
                m_ObjCenter.AddObject(storage);
            }

            nNicCnt = 1;
            // TryParse leaves 0 on failure, so the count is put back to 1. For example, "2" reads
            // IP1/MAC1 and IP2/MAC2, and m_lstNicInfo must hold at least that many entries.
            if (Int32.TryParse(MSInfoManager.IniReadValue(MSInfoManager.WatchDogSession, "NIC_USE_COUNT"), out nNicCnt) == false)
            {
                nNicCnt = 1;
            }

            storage.m_NetworkInfo.m_nNicUseCount = nNicCnt;
            for (nCnt = 0; nCnt < nNicCnt; nCnt++)
            {
                strIP = MSLib.MSInfo.MSInfoManager.IniReadValue(MSLib.MSInfo.MSInfoManager.WatchDogSession, "IP" + (nCnt + 1));
                strMac = MSLib.MSInfo.MSInfoManager.IniReadValue(MSLib.MSInfo.MSInfoManager.WatchDogSession, "MAC" + (nCnt + 1));
                if (strIP == "0.0.0.0")
                {
                    strMac = "00:00:00:00:00:00";
                }
                NVRUtil.OutputDebugString(String.Format(" - [Start Service] - Step :: RS IP Loaded from MSInfo... IP[{0}] MAC[{1}] NIC[{2}]", strIP, strMac, nCnt));

                // Only a pair with both values non-empty overwrites the NIC entry; otherwise the
                // values from GetSystemInfo stay.
                if (strIP != "" && strMac != "")
                {
                    storage.m_NetworkInfo.m_lstNicInfo[nCnt].m_strIPAddress = strIP;

                    storage.m_NetworkInfo.m_lstNicInfo[nCnt].m_strMACAddress = strMac;

                    NVRUtil.OutputDebugString(String.Format(" - [Start Service] - Step :: RS IP Change!!! IP[{0}] MAC[{1}] NIC[{2}]", strIP, strMac, nCnt));
                }
            }

            // Writes the edited NIC values back into the registry before other managers are told
            // about them.
            m_ObjCenter.UpdateObject(storage);

            m_IpAutoScan.StartService();

			// The master control port is one below the storage control port; for example, a
			// control port of 9001 gives 9000.
			storage.m_DDNSInfo.m_nMasterControlPort = storage.m_NetworkInfo.m_nStorageControlPort - 1;
            storage.m_DDNSInfo.m_nHTTPPort = storage.m_NetworkInfo.m_nHTTPPort;

			// Only NIC 0 is considered: its IP is passed unless its MAC is the all-zero value.
			if ( storage.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress != "00:00:00:00:00:00" )
				m_DDNSRegURL.SetDDNSInfo(storage.m_DDNSInfo, storage.m_NetworkInfo.m_lstNicInfo[0].m_strIPAddress);
			else
				m_DDNSRegURL.SetDDNSInfo(storage.m_DDNSInfo, null);

            m_DDNSRegURL.StartService();

            // 다른 Module들에게 정보를 전달한다 !!!
            oReq = new CommonLib.RequestObj();
            // The whole storage object goes to the network monitor, and only its network info goes
            // to the network manager. Through RequestEx, each request uses one sequence ID here
            // and a second one as requestor.
            oReq.m_nCommand = REQ_TYPE.REQ_SET_OBJECT;
            oReq.m_nSeqID = GetNextSeqID();
            oReq.m_lstData.Add(storage);
            RequestEx(oReq, MAN_TYPE.SOLRALIX_NETWORK_MONITOR);    //Proc에게 전달

            oReq = new CommonLib.RequestObj();
            oReq.m_nCommand = REQ_TYPE.REQ_SET_OBJECT_STORAGE_NETWORK;
            oReq.m_nSeqID = GetNextSeqID();
            oReq.m_lstData.Add(storage.m_NetworkInfo);
            RequestEx(oReq, MAN_TYPE.SOLRALIX_NETWORK_MANAGER);

            oEvt = new EventObj();
            oEvt.m_nCommand = EVENT_TYPE.EVT_UPDATE_STORAGE_NETWORK;
            oEvt.m_nUID = storage.m_nUID;
            oEvt.m_lstData.Add(storage.m_NetworkInfo);

            lstEvtMsg = new List<MAN_TYPE>();
            lstEvtMsg.Add(MAN_TYPE.SOLRALIX_STRG_SEQUENCE);
            lstEvtMsg.Add(MAN_TYPE.SOLRALIX_NETWORK_EVENT);

            // A unicast to the two listed managers; a type with no accepted sink is skipped.
            OnEventEx(oEvt, lstEvtMsg);

            ConnectToRecord();

            // The timers start last, so the first heartbeat and port check follow the full setup.
            StartHeartBeat();
            StartListenCheckTimer();

            return 0;
        }

        public override int PauseService()
        {
            // PAUSED makes both timer callbacks return without re-arming. The email and
            // request-wait threads keep looping because they check only their own flags.
            m_nStatus = SERVICE_STATUS.PAUSED;
            m_IpAutoScan.PauseService();
            return 0;
        }

        public override int ContinueService()
        {
            // Set before the timers restart so their first callbacks pass the status check.
            m_nStatus = SERVICE_STATUS.RUNNING;
            m_IpAutoScan.ContinueService();
            // A timer that fired while paused was not re-armed, so both are started again.
            StartHeartBeat();
            StartListenCheckTimer();
            return 0;
        }

        /// <summary>
        /// STOPPED is set first so a timer callback already queued returns early. Workers are
        /// stopped before the timers, then the helper services, and the registries are emptied
        /// last. The Stop*Thread calls need StartService to have run, since their threads and
        /// events are created there.
        /// </summary>
        public override int StopService()
        {
            NVRUtil.OutputDebugString(3, this, Utility.SolralixFormat("[Stop Service (StrgSystemMan_4) - Start] : {0}", DateTime.Now));
            m_nStatus = SERVICE_STATUS.STOPPED;

            StopEmailThread();
            StopRequestWaitThread();
            StopSnmpThread();
            StopVideoListThread();

            StopHeartBeat();
            StopListenCheckTimer();

            m_IpAutoScan.StopService();
			m_DDNSRegURL.StopService();
            m_MedProvider.StopService();

            // StorageServer Stop
            m_ObjCenter.DeleteAllObjects();
            m_ClientUser.DeleteAllObjects();

            NVRUtil.OutputDebugString(3, this, Utility.SolralixFormat("[Stop Service (StrgSystemMan_4) - End] : {0}", DateTime.Now));
            return 0;
        }
        
        public override int ReleaseService()
        {
            // The local copy makes the null check and the call use the same reference.
            MediaProvider medPrd = m_MedProvider;
            if ( medPrd != null )
                medPrd.ReleaseService();
            return 0;
        }
        
        

        /// <summary>
        /// Creates and stores a sink for the incoming input's manager type, then hands the input to
        /// that sink. Duplicate manager types are not checked, so each call adds another sink.
        /// </summary>
        public override int AcceptInput(IManInput Input)
        {
            IManInputSink pSink = new ISysInputSink(this, Input.ManType);
            m_lstInputSink.Add(pSink);
            pSink.AcceptInput(Input);
            return 0;
        }

        /// <summary>
        /// Returns -1 when no input is registered for the destination. Otherwise it pushes this
        /// manager's type and a fresh sequence ID onto the request's requestor stack and returns
        /// the destination's result.
        /// </summary>
        public int RequestEx(RequestObj ReqObj, MAN_TYPE nDestManType)
        {
            IManInput pManInput = GetInput(nDestManType);
            if (pManInput == null)
                return -1;

            ReqObj.PushRequestor(this.m_nManType, GetNextSeqID());
            return pManInput.Request(ReqObj);
        }

        /// <summary>
        /// A null list broadcasts the event: the SOLRALIX_STRG_SEQUENCE sink gets it first, then
        /// every other sink, skipping that type so it is not told twice. A broadcast needs that
        /// sink to exist. A non-null list unicasts and skips types with no sink.
        /// </summary>
        public int OnEventEx(EventObj EvtObj, List<MAN_TYPE> lstManType)
        {
            IManInputSink pManInputSink;
            if (lstManType == null)
            {
                // Broadcasting
                pManInputSink = GetInputSink(MAN_TYPE.SOLRALIX_STRG_SEQUENCE);
                pManInputSink.OnEvent(EvtObj);
                foreach (IManInputSink pSink in m_lstInputSink)
                {
                    if (pSink.DestManType == MAN_TYPE.SOLRALIX_STRG_SEQUENCE)
                        continue;
                    pSink.OnEvent(EvtObj);
                }
            }
            else
            {
                // Unicasting
                foreach (MAN_TYPE nManType in lstManType)
                {
                    pManInputSink = GetInputSink(nManType);
                    if (pManInputSink != null)
                    {
                        pManInputSink.OnEvent(EvtObj);
                    }
                }

            }
            return 0;
        }



        /// <summary>
        /// Builds a fresh local disk list and carries over the earlier status of each formatted
        /// disk found by name in storage.m_lstDiskInfo, unless the fresh status is ERROR. For
        /// example, if a formatted "D" reads fine now but was earlier marked with some other
        /// status, the earlier status wins. Network drives are then appended from the earlier list,
        /// and the result replaces it; the method always returns 0.
        /// </summary>
        public int GetDiskInfo(ref StorageServer storage)
        {
            List<DiskInfo> lstDiskInfo = null;
            lstDiskInfo = new List<DiskInfo>();

            _SystemInfo.GetLocalDiskInfo(ref lstDiskInfo);

            // 포맷  체크
            foreach (DiskInfo disk1 in lstDiskInfo)
            {
                if (disk1.m_nFormatStatus == FORMAT_STATUS.FORMATED)
                {
                    foreach (DiskInfo disk2 in storage.m_lstDiskInfo)
                    {
                        if (disk1.m_strName == disk2.m_strName)
                        {
                            if(disk1.m_nDiskStatus != DISK_STATUS.ERROR)
                                disk1.m_nDiskStatus = disk2.m_nDiskStatus;
                            
                            break;
                        }
                    }
                }
            }

            //networkdisk 추가
            foreach (DiskInfo disk2 in storage.m_lstDiskInfo)
            {
                if (disk2.m_nDriveType == DRIVE_TYPE.NETWORK_DRIVE)
                {
                    lstDiskInfo.Add(disk2);
                }
            }

            storage.m_lstDiskInfo = lstDiskInfo;

            return 0;
        }

        public Unit GetUnitWithUID(UInt32 nUID)
        {
            return m_ObjCenter.GetUnitWithUID(nUID);
        }

        public UInt32 GetNextMediaID()
        {
            return m_MedProvider.GetNextMediaID();
        }

        /// <summary>
        /// Stopping first ensures at most one heartbeat timer exists. A period of 0 makes the timer
        /// fire once, after HEARTBEAT_TIME * 2 ms.
        /// </summary>
        public int StartHeartBeat()
        {
            StopHeartBeat();

            m_Timer = new Timer(OnTimerHeartBeat, this, DEF_NETWORK.HEARTBEAT_TIME*2, 0);
            return 0;
        }

        /// <summary>
        /// The timer is disarmed first. Dispose(WaitHandle) signals the handle only after every
        /// running callback has finished, so once WaitOne returns, no heartbeat callback is still
        /// running. On an exception the field is still cleared.
        /// </summary>
        public int StopHeartBeat()
        {
            try
            {
                if (m_Timer != null)
                {
                    m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
                    AutoResetEvent wait = new AutoResetEvent(false);
                    m_Timer.Dispose(wait);
                    wait.WaitOne(-1, false);
                    wait.Close();
                    m_Timer = null;
                }
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, Utility.SolralixFormat("[EXCEPTION] StrgSystemMan::StopHeartBeat[ErrCode(-1)] : {0}", e.Message));
                m_Timer = null;
            }
            return 0;
        }

        public void OnTimerHeartBeat(object state)
        {
            StorageHeartBeatUnit heartbeat = null;

            // A callback can still arrive after StopHeartBeat nulls the field or after the status
            // leaves RUNNING. Returning here skips the finally, so the timer is not re-armed
            // until StartHeartBeat runs again (ContinueService).
            if (m_Timer == null || this.m_nStatus != SERVICE_STATUS.RUNNING)
                return;

            try
            {
                // The tick count taken at send time is serialized and sent to the "WatchDog" pipe;
                // a failed send is only logged and does not stop the next beat.
                heartbeat = new StorageHeartBeatUnit();
                heartbeat.time = Win32API.GetTickCount();
                if (SolralixPipe.Send("WatchDog", PipeLibrary.PipeUtility.ObjectManager.ObjectToBytes(heartbeat)) != PipeLibrary.PipeErrCode.SUCCESS)
                {
                    NVRUtil.OutputDebugString(1, this, "OnTimerHeartBeat(to WatchdogService) Failed.");
                }
                
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, Utility.SolralixFormat("[EXCEPTION] StrgSystemMan::OnTimerHeartBeat[ErrCode(-1)] : {0}", e.Message));
            }
            finally
            {
                try
                {
                    // The timer is one-shot (period 0), so this re-arms it for the next beat.
                    // Sending and re-arming happen in the same callback, so beats never overlap.
                    // A stop that disposed or cleared the timer during this beat makes the call
                    // fail; the separate try keeps that from escaping onto the timer thread.
                    m_Timer.Change(DEF_NETWORK.HEARTBEAT_TIME * 2, 0);
                }
                catch (Exception er)
                {
                    NVRUtil.OutputDebugString(2, this, Utility.SolralixFormat("[EXCEPTION] m_Timer->Change(HEARTBEAT_TIME * 2, 0) : {0}", er.Message));
                }
            }
        }

        /// <summary>
        /// Same single-timer rule as StartHeartBeat: the first check is 60000 ms away and is
        /// one-shot.
        /// </summary>
        public int StartListenCheckTimer()
        {
            StopListenCheckTimer();

            m_ListenCheckTimer = new Timer(OnTimerListenCheck, this, 60000, 0);
            return 0;
        }

        /// <summary>
        /// Disarms and disposes the timer, then waits for any running callback to finish, as
        /// StopHeartBeat does.
        /// </summary>
        public int StopListenCheckTimer()
        {
            try
            {
                if (m_ListenCheckTimer != null)
                {
                    m_ListenCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    AutoResetEvent wait = new AutoResetEvent(false);
                    m_ListenCheckTimer.Dispose(wait);
                    wait.WaitOne(-1, false);
                    wait.Close();
                    m_ListenCheckTimer = null;
                }
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, Utility.SolralixFormat("[EXCEPTION] StrgSystemMan::StopListenCheckTimer[ErrCode(-1)] : {0}", e.Message));
                m_ListenCheckTimer = null;
            }
            return 0;
        }

        /// <summary>
        /// A callback after stop or pause returns before the finally, so the timer is not re-armed.
        /// A port counts as up when any active TCP listener on any address uses it. For example,
        /// with control 9001 and media 9002 and only 9001 listening, bCheckMedia stays false and
        /// the event is raised.
        /// </summary>
        public void OnTimerListenCheck(object state)
        {
            if (m_ListenCheckTimer == null || this.m_nStatus != SERVICE_STATUS.RUNNING)
                return;

            StorageServer CurStorage = null;
            try
            {
                CurStorage = (StorageServer)GetInstance().GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

                if (CurStorage != null)
                {
                    bool bCheckControl = false;
                    bool bCheckMedia = false;

                    NetworkInfo info = CurStorage.m_NetworkInfo;

                    int nPort = info.m_nStorageControlPort;
                    int nPort2 = info.m_nStorageMediaPort;

                    IPGlobalProperties ipmGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                    IPEndPoint[] ipEndPoints = ipmGlobalProperties.GetActiveTcpListeners();

                    foreach (IPEndPoint ipEndPoint in ipEndPoints)
                    {
                        if (ipEndPoint.Port == nPort)
                        {
                            bCheckControl = true;
                        }

                        if (ipEndPoint.Port == nPort2)
                        {
                            bCheckMedia = true;
                        }
                    }

                    // While either port stays down, an EVT_NET_SS_CONN_ERROR with no UID or data
                    // goes to the network event sink every 5 s.
                    if (bCheckControl == false || bCheckMedia == false)
                    {
                        CommonLib.EventObj oEvt = new CommonLib.EventObj();
                        List<CommonLib.MAN_TYPE> lstEvtMsg = new List<CommonLib.MAN_TYPE>();

                        lstEvtMsg.Add(MAN_TYPE.SOLRALIX_NETWORK_EVENT);

                        oEvt.m_nCommand = EVENT_TYPE.EVT_NET_SS_CONN_ERROR;
                        OnEventEx(oEvt, lstEvtMsg); // Master에게 Alert 메시지
                    }
                }
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, Utility.SolralixFormat("[EXCEPTION] StrgSystemMan::OnTimerListenCheck[ErrCode(-1)] : {0}", e.Message));
            }
            finally
            {
                try
                {
                    // The interval drops from the first 60 s to 5 s; a separate try keeps a
                    // failure on a disposed or cleared timer from escaping.
                    m_ListenCheckTimer.Change(5000, 0);
                }
                catch (Exception er)
                {
                    NVRUtil.OutputDebugString(2, this, Utility.SolralixFormat("[EXCEPTION] m_ListenCheckTimer->Change(5000, 0) : {0}", er.Message));
                }
            }
        }

        Thread m_EmailThread;
        /// <summary>
        /// Static, so the flag belongs to the type rather than the instance; the worker reads it on
        /// each loop.
        /// </summary>
        static bool m_bEmailThread = false;
        Queue<RequestObj> m_queEmail;
        AutoResetEvent m_hEmailEvent;

        /// <summary>
        /// A new queue and event are made on every start. The flag is set before Start so the
        /// thread's first check sees true.
        /// </summary>
        public int StartEmailThread()
        {
            m_queEmail = new Queue<RequestObj>();
            m_hEmailEvent = new AutoResetEvent(false);
            m_bEmailThread = true;
            m_EmailThread = new Thread(new ThreadStart(SendEmail));
            m_EmailThread.Start();
            return 1;
        }

        /// <summary>
        /// Clearing the flag and setting the event wakes the worker at once instead of after its 1
        /// s wait. A thread still alive after 5 s is aborted, then joined.
        /// </summary>
        public int StopEmailThread()
        {
            NVRUtil.OutputDebugString(3, this, Utility.SolralixFormat("[Stop Service (StrgSystemMan_5) - Start] : {0}", DateTime.Now));

            m_bEmailThread = false;
            m_hEmailEvent.Set();
            if (!m_EmailThread.Join(5000))
            {
                if (m_EmailThread.IsAlive)   //if thread is alive
                {
                    m_EmailThread.Abort();
                    m_EmailThread.Join();
                }
            }

            NVRUtil.OutputDebugString(3, this, Utility.SolralixFormat("[Stop Service (StrgSystemMan_5) - End] : {0}", DateTime.Now));
            return 1;
        }
        /// <summary>
        /// Wakes on the event or every 1 s and takes at most one request per wake, so queued
        /// requests drain one per wake. A request is sent only when its first data item is exactly
        /// of type Email and its result code is SUCCEEDED; the send result overwrites the result
        /// code. Each queued request must carry at least one data item.
        /// </summary>
        public void SendEmail()
        {
            // If the flag is already false when the thread starts, it exits without looping.
            if (m_bEmailThread)
            {
                do
                {
                    m_hEmailEvent.WaitOne(1000);
                    RequestObj reqObj = null;

                    Monitor.Enter(m_queEmail);
                    if (m_queEmail.Count > 0)
                    {
                        reqObj = m_queEmail.Dequeue();
                    }
                    Monitor.Exit(m_queEmail);

                    if (reqObj != null && reqObj.m_lstData[0].GetType() == typeof(Email))
                    {
                        Unit unit = (Unit)reqObj.m_lstData[0];
                        if (reqObj.m_nResCode == RES_CODE.SUCCEEDED)
                        {
                            Email emailInfo = (Email)unit;
                            reqObj.m_nResCode = (RES_CODE)_SystemInfo.SendMail(ref emailInfo, false);
                        }

                    }
                } while (m_bEmailThread);
            }

        }

        Thread m_RequestWaitThread;
        static bool m_bRequestWaitThread = false;
        Queue<RequestObj> m_queRequestWait;
        AutoResetEvent m_hRequestWaitEvent;

        /// <summary>
        /// Same pattern as StartEmailThread: new queue and event, flag set before the thread
        /// starts.
        /// </summary>
        public int StartRequestWaitThread()
        {
            m_queRequestWait = new Queue<RequestObj>();
            m_hRequestWaitEvent = new AutoResetEvent(false);
            m_bRequestWaitThread = true;
            m_RequestWaitThread = new Thread(new ThreadStart(ProcRequestWait));
            m_RequestWaitThread.Start();
            return 1;
        }

        /// <summary>
        /// Setting the event wakes the worker at once; a thread still alive after 5 s is aborted.
        /// </summary>
        public int StopRequestWaitThread()
        {
            NVRUtil.OutputDebugString(3, this, Utility.SolralixFormat("[Stop Service (StrgSystemMan_6) - Start] : {0}", DateTime.Now));

            m_bRequestWaitThread = false;
            m_hRequestWaitEvent.Set();
            if (!m_RequestWaitThread.Join(5000))
            {
                if (m_RequestWaitThread.IsAlive)   //if thread is alive
                {
                    m_RequestWaitThread.Abort();
                    m_RequestWaitThread.Join();
                }
            }

            NVRUtil.OutputDebugString(3, this, Utility.SolralixFormat("[Stop Service (StrgSystemMan_6) - End] : {0}", DateTime.Now));
            return 1;
        }

        /// <summary>
        /// While holding the queue lock, the worker waits for the disk-allocation event, so
        /// PushRequestWait blocks for as long as that event stays reset. Only REQ_GET_OBJECT with
        /// GET_DiskAlloc_Info reaches a handler; any other dequeued request is dropped.
        /// </summary>
        public void ProcRequestWait()
        {
            RequestObj reqObj = null;

            while (m_bRequestWaitThread)
            {
                m_hRequestWaitEvent.WaitOne(1000);
                reqObj = null;

                try
                {
                    Monitor.Enter(m_queRequestWait);
                    this.m_DiskAllocManualResetEvent.WaitOne();
                    if (m_queRequestWait.Count > 0)
                    {
                        reqObj = m_queRequestWait.Dequeue();
                        // Resetting right after the dequeue keeps the next dequeue waiting until
                        // the event is set again.
                        this.m_DiskAllocManualResetEvent.Reset();
                    }
                }
                catch (Exception e)
                {
                    NVRUtil.OutputDebugString(2, this, string.Format("[EXCEPTION] StrgSystemMan::ProcRequestWait() e[{0}]", e));
                }
                finally
                {
                    Monitor.Exit(m_queRequestWait);
                }

                if (reqObj != null)
                {
                    if (reqObj.m_nCommand == REQ_TYPE.REQ_GET_OBJECT)
                    {
                        if (reqObj.m_nSubCommand == SUB_REQ_TYPE.GET_DiskAlloc_Info)
                        {
                            Req_GetObjectStorageDiskAlloc(reqObj);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enqueues under the queue lock and returns 1 if that throws, else 0. The event is set in
        /// finally, so the worker is woken in both cases.
        /// </summary>
        public int PushRequestWait(RequestObj ReqObj)
        {
            int nRetVal = 0;
            try
            {
                Monitor.Enter(m_queRequestWait);
                m_queRequestWait.Enqueue(ReqObj);
            }
            catch (Exception e)
            {
                nRetVal = 1;
                NVRUtil.OutputDebugString(2, this, string.Format("[EXCEPTION] CMD[{0}],SUB[{1}],e[{2}]",
                    ReqObj.m_nCommand, ReqObj.m_nSubCommand, e));
            }
            finally
            {
                Monitor.Exit(m_queRequestWait);
                m_hRequestWaitEvent.Set();
            }
            return nRetVal;
        }


        //For Snmp
        Thread m_SnmpThreadDefault = null;
        /// <summary>
        /// Both SNMP threads share the dictionary, failed-device list and info center below, which
        /// are recreated on every start.
        /// </summary>
        Thread m_SnmpThreadSecond = null;
        static bool m_bSnmpThread = false;
        Dictionary<UInt32, SnmpData> m_dicSnmpData;
        LinkedList<Device> m_lstSnmpFailedDevice;
        SnmpDeviceInfoCenter m_SnmpDeviceInfoCenter;

        /// <summary>
        /// The flag is set before either thread starts, so both see it true at first.
        /// </summary>
        public int StartSnmpThread()
        {
            m_dicSnmpData = new Dictionary<uint, SnmpData>();
            m_lstSnmpFailedDevice = new LinkedList<Device>();
            m_SnmpDeviceInfoCenter = new SnmpDeviceInfoCenter();
            m_bSnmpThread = true;
            m_SnmpThreadDefault = new Thread(new ThreadStart(ProcSnmpDefault));
            m_SnmpThreadDefault.Start();
            m_SnmpThreadSecond = new Thread(new ThreadStart(ProcSnmpSecond));
            m_SnmpThreadSecond.Start();
            return 1;
        }

        /// <summary>
        /// There is no event to set, so each thread must notice the cleared flag itself. The joins
        /// run one after the other, so aborts can begin after up to 5 s for the first thread and
        /// another 5 s for the second.
        /// </summary>
        public int StopSnmpThread()
        {
            NVRUtil.OutputDebugString(3, this, Utility.SolralixFormat("[Stop Service (StrgSystemMan_3) - Start] : {0}", DateTime.Now));

            m_bSnmpThread = false;

            if (!m_SnmpThreadDefault.Join(5000))
            {
                if (m_SnmpThreadDefault.IsAlive)   //if thread is alive
                {
                    m_SnmpThreadDefault.Abort();
                    m_SnmpThreadDefault.Join();
                }
            }

            if (!m_SnmpThreadSecond.Join(5000))
            {
                if (m_SnmpThreadSecond.IsAlive)   //if thread is alive
                {
                    m_SnmpThreadSecond.Abort();
                    m_SnmpThreadSecond.Join();
                }
            }

            NVRUtil.OutputDebugString(3, this, Utility.SolralixFormat("[Stop Service (StrgSystemMan_3) - End] : {0}", DateTime.Now));
            return 1;
        }

        /// <summary>
        /// StartService and StopService start and stop the video-list worker together with the
        /// other workers.
        /// </summary>
        Thread m_VideoListThread;
        static bool m_bVideoInfoThread = false;

        List<VideoListTimeInfo> m_lstVideoListRequest;
        static int VIDEO_INFO_WAITING_TIME = 100;
    }
}
