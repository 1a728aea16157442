/*
 * Runs the storage manager's background workers and its service, system and storage request
 * handlers. Two SNMP loops share the m_dicSnmpData dictionary and the m_lstSnmpFailedDevice list.
 * The default loop polls devices whose last query worked and queues any that fail. The second loop
 * retries the queued devices one at a time and takes them off the queue once they answer or go
 * offline. A third loop times out stale video list requests. The handlers change the object
 * center, send events to input sinks and requests to inputs, and then answer the requester.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Data.OleDb;

using CommonLib;
using CommonLib.Units;
using CommonLib.IManager;
using CommonLib.Control;
using PipeLibrary;
using CommonUtil;
using SnmpLib;

using MSLib.MSInfo;

namespace DllStrgSystemMan
{
    public partial class StrgSystemMan : BaseMan
    {
        #region << SNMP Routine >>
        /// <summary>
        /// Runs while m_bSnmpThread stays true, one pass about every 10 seconds. Each pass stores
        /// local usage figures under LOCAL_STORAGE_UID. It then polls each device marked as
        /// SNMP-successful and writes one SnmpData entry per Camera child into m_dicSnmpData, keyed
        /// by the camera UID so that later passes overwrite earlier ones. Devices marked failed are
        /// left to ProcSnmpSecond.
        /// </summary>
        public void ProcSnmpDefault()
        {
            SnmpData CamSnmp = null;
            SnmpMan SnmpMgr = null;
            List<Unit> lstDev = null;
            List<Unit> lstCh = null;
            SnmpDeviceInfo info = null;
            DeviceSnmpInfo snmp = null;
            SnmpData snmp_temp = null;

            while (m_bSnmpThread)
            {
                try
                {
                    // Storage Unit Init
                    long nFreeSpace = 0, nTotalSpace = 0;
                    double nCpuUsage = 0, nBpsUsage = 0, nMemoryUsage = 0;
                    // The local storage entry is written only when getUsageData returns true. On
                    // failure the previous entry stays in the dictionary as it was.
                    if (Utility.getUsageData(ref nMemoryUsage, ref nBpsUsage, ref nCpuUsage, ref nTotalSpace, ref nFreeSpace))
                    {
                        snmp_temp = new SnmpData();
                        snmp_temp.m_nMemory = nMemoryUsage;
                        snmp_temp.m_nBPS = nBpsUsage;
                        snmp_temp.m_nCPU = nCpuUsage;
                        snmp_temp.m_nTotalSize = nTotalSpace;
                        snmp_temp.m_nFreeSize = nFreeSpace;
                        snmp_temp.m_nUID = DEF_NETWORK.LOCAL_STORAGE_UID;
                        lock (m_dicSnmpData) // dictionary 동기화가 보장되지 않아서 강제로 동기화 처리
                        {
                            m_dicSnmpData[snmp_temp.m_nUID] = snmp_temp;
                        }
                    }

                    // Device Unit Init
                    SnmpMgr = new SnmpMan();

                    // The device list is fetched again on every pass, so devices added or removed
                    // in the object center take effect within one cycle.
                    lstDev = m_ObjCenter.GetUnits(typeof(Device));

                    foreach (Device dev in lstDev)
                    {
                        // A device seen for the first time gets a fresh SnmpDeviceInfo with
                        // default settings. The branch below then depends on that default value of
                        // m_bSnmpSuccess.
                        info = m_SnmpDeviceInfoCenter.GetDeviceInfo(dev.m_nUID);
                        if (info == null)
                        {
                            info = new SnmpDeviceInfo();
                            info.m_nUID          = dev.m_nUID;
                            m_SnmpDeviceInfoCenter.AddDeviceInfo(info);
                        }
                        
                        if(dev != null && info.m_bSnmpSuccess == true)
                        {
                            snmp = null;
                            // Only devices with the ACTIVE status bit are queried. An inactive
                            // device leaves snmp null, so its cameras are reported as
                            // DEVICE_CH_OFF.
                            if((dev.m_nStatus & (int)CommonLib.ST_OBJ.ACTIVE) == (int)CommonLib.ST_OBJ.ACTIVE)
                            {
                                // The query uses the SNMP version last stored for the device.
                                snmp = SnmpMgr.RunSnmp(dev.m_strAddress, (int)info.m_nSnmpVer);

                                if (snmp != null)
                                {
                                    byte nVer = snmp.nVER;
                                    // The version the device answered with is kept, so the next
                                    // query uses it. For example, a device stored as one version
                                    // that replies with another is switched to the reply's
                                    // version.
                                    if ((int)info.m_nSnmpVer != nVer) info.m_nSnmpVer = (SNMP_VERSION)nVer;
                                }
                                else
                                {
                                    // Clearing the flag takes the device out of this loop's
                                    // polling from the next pass on. The lock and the membership
                                    // check keep the failed list to one entry per UID while
                                    // ProcSnmpSecond is walking it.
                                    info.m_bSnmpSuccess = false;
                                    lock (m_lstSnmpFailedDevice)
                                    {
                                        try
                                        {
                                            if (IsExistDeviceFromSnmpFailList((int)dev.m_nUID) == false) // Snmp Device List에 기존 uid가 있는지 검사
                                            {
                                                NVRUtil.OutputDebugString(10, this, string.Format("[SNMP] Add to SnmpFailDeviceList  uid[{0}] address[{1}]", dev.m_nUID, dev.m_strAddress));
                                                m_lstSnmpFailedDevice.AddLast(dev);
                                            }
                                        }
                                        catch (System.Exception e) { NVRUtil.OutputDebugString(2, this, new StackFrame(true), Utility.NiwFormat("[Exception] : {0}", e)); }
                                    }
                                }
                            }

                            // Channel Unit Init
                            lstCh = m_ObjCenter.GetUnitsWithParentUID(dev.m_nUID);
                            // The children are scanned even when the query failed, so in that pass
                            // their entries record the failure code.
                            foreach (Unit unit in lstCh)
                            {
                                // The check compares exact types, so only units whose runtime type
                                // is Camera itself get an entry.
                                if (typeof(Camera) == unit.GetType())
                                {
                                    CamSnmp = new SnmpData();
                                    if (snmp != null)
                                    {
                                        CamSnmp.m_nMemory = snmp.nMemory;
                                        CamSnmp.m_nBPS = snmp.nBPS;
                                        CamSnmp.m_nCPU = snmp.nCPU;
                                        CamSnmp.m_nHDD = snmp.nHDD;
                                        CamSnmp.m_nTotalSize = snmp.nTotalSize;
                                        CamSnmp.m_nFreeSize = snmp.nFreeSize;
                                        CamSnmp.m_nResCode = (int)NVR_SNMP_RESPONSE_CODE.OK;
                                    }
                                    else
                                    {
                                        // The response code depends on status. With snmp null,
                                        // DEVICE_CH_CONNECT_FAIL is used only when both the device
                                        // and the camera carry ACTIVE. Every other combination
                                        // gives DEVICE_CH_OFF.
                                        if ((dev.m_nStatus & (int)CommonLib.ST_OBJ.ACTIVE) == (int)CommonLib.ST_OBJ.ACTIVE
                                         && (unit.m_nStatus & (int)CommonLib.ST_OBJ.ACTIVE) == (int)CommonLib.ST_OBJ.ACTIVE)
                                            CamSnmp.m_nResCode = (int)NVR_SNMP_RESPONSE_CODE.DEVICE_CH_CONNECT_FAIL;
                                        else
                                            CamSnmp.m_nResCode = (int)NVR_SNMP_RESPONSE_CODE.DEVICE_CH_OFF;
                                    }
                                    CamSnmp.m_nUID = unit.m_nUID;
                                    lock (m_dicSnmpData) // dictionary 동기화가 보장되지 않아서 강제로 동기화 처리
                                    {
                                        m_dicSnmpData[CamSnmp.m_nUID] = CamSnmp;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (info.m_bSnmpSuccess == false) // 이전 실패를 했음으로 통과 => 이전 실패하는 제품은 SecondSnmpThread가 처리한다 
                                continue;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    NVRUtil.OutputDebugString(2, this, String.Format("[EXCEPTION] StrgSystemMan::ProcSnmpDefault() e[{0}], {1}", e, e.Message));
                }
                finally
                {
                    // Sleeping in finally keeps the 10-second spacing even after an exception, so
                    // a failing pass does not spin.
                    Thread.Sleep(10 * 1000); // 10 Seconds
                }
            }
        }

        /// <summary>
        /// Walks m_lstSnmpFailedDevice one node per iteration, using node as a cursor that survives
        /// across iterations. A device is taken off the list when it answers or when it is no
        /// longer ACTIVE. Its cameras' entries in m_dicSnmpData are refreshed in the same way as in
        /// the default loop. The wait between iterations comes from GetDelayTimeFromSnmpFailList.
        /// </summary>
        public void ProcSnmpSecond()
        {
            SnmpData snmp_temp = null;
            SnmpMan SnmpMgr = null;
            Device dev = null;
            SnmpDeviceInfo info = null;
            DeviceSnmpInfo snmp = null;
            List<Unit> lstCh = null;
            // The starting delay is 60000 ms. It stays in effect until the first call to
            // GetDelayTimeFromSnmpFailList replaces it, so an early exception or an unknown device
            // waits a full minute.
            int nSleepTime = 60000;
            LinkedListNode<Device> node = null;
            while (m_bSnmpThread)
            {
                try
                {
                    // A null result ends the walk. The delay is then refreshed, and continue still
                    // passes through finally, so the loop sleeps before it starts over.
                    node = GetNextNodeFromSnmpFailList(node);
                    if(node == null)
                    {
                        nSleepTime = GetDelayTimeFromSnmpFailList();
                        continue;
                    }

                    SnmpMgr = new SnmpMan();

                    // The device is looked up again by UID so that the current object is used
                    // rather than the instance stored in the list node.
                    dev = (Device)m_ObjCenter.GetUnitWithUID(node.Value.m_nUID);

                    // A UID that the object center no longer knows is skipped. The cursor stays on
                    // this node, and the loop sleeps for the previous delay.
                    if (dev == null) // ErrorPorcess
                    {
                        continue;
                    }

                    info = m_SnmpDeviceInfoCenter.GetDeviceInfo(dev.m_nUID); 
                    if (info == null)
                    {
                        info = new SnmpDeviceInfo();
                        info.m_nUID          = dev.m_nUID;
                        m_SnmpDeviceInfoCenter.AddDeviceInfo(info);
                    }
                    NVRUtil.OutputDebugString(10, this, string.Format("[SNMP] StrgSystemMan::ProcSnmpSecond() process Uid[{0}] Address[{1}] TotalListCount[{2}] CurrentDelayTime[{3}]", dev.m_nUID, dev.m_strAddress, m_lstSnmpFailedDevice.Count, nSleepTime));
                    snmp = null;

                    // As in the default loop, only ACTIVE devices are queried. A failed query
                    // leaves the node in place, and the cursor moves on to the next node on the
                    // following iteration.
                    if ((dev.m_nStatus & (int)CommonLib.ST_OBJ.ACTIVE) == (int)CommonLib.ST_OBJ.ACTIVE)
                    {
                        snmp = SnmpMgr.RunSnmp(dev.m_strAddress, (int)info.m_nSnmpVer);
                        if (snmp != null) // 성공
                        {
                            byte nVer = snmp.nVER;
                            if ((int)info.m_nSnmpVer != nVer)  info.m_nSnmpVer = (SNMP_VERSION)nVer;
                            lock (m_lstSnmpFailedDevice)
                            {
                                try
                                {
                                    // The cursor steps back to the previous node before the
                                    // current one is removed. The next GetNextNodeFromSnmpFailList
                                    // call then resumes from a node that is still in the list.
                                    LinkedListNode<Device> prev = node;
                                    node = GetPreNodeFromSnmpFailList(node);
                                    RemoveFromSnmpFailList(prev);
                                }
                                catch (System.Exception e) { NVRUtil.OutputDebugString(2, this, new StackFrame(true), Utility.NiwFormat("[Exception] : {0}", e)); }
                            }
                            // Marked only once the node is gone, so a failure the default loop
                            // sees from now on queues the device again.
                            info.m_bSnmpSuccess = true;
                        }
                    }
                    else // 온라인이 아니면 패스...실패도 아님.
                    {
                        // Offline devices are dropped from the retry list and marked successful.
                        // The default loop then takes them over and keeps them out of querying
                        // while they stay inactive.
                        RemoveFromSnmpFailList(node);
                        info.m_bSnmpSuccess = true;
                    }

                    // Channel Unit Init
                    lstCh = m_ObjCenter.GetUnitsWithParentUID(dev.m_nUID);
                    // Entries are written whether or not the query succeeded, so a device still
                    // failing keeps its cameras marked DEVICE_CH_CONNECT_FAIL.
                    foreach (Unit unit in lstCh)
                    {
                        if (typeof(Camera) == unit.GetType())
                        {
                            snmp_temp = new SnmpData();
                            if (snmp != null)
                            {
                                snmp_temp.m_nMemory     = snmp.nMemory;
                                snmp_temp.m_nBPS        = snmp.nBPS;
                                snmp_temp.m_nCPU        = snmp.nCPU;
                                snmp_temp.m_nHDD        = snmp.nHDD;
                                snmp_temp.m_nTotalSize  = snmp.nTotalSize;
                                snmp_temp.m_nFreeSize   = snmp.nFreeSize;
                                snmp_temp.m_nResCode    = (int)NVR_SNMP_RESPONSE_CODE.OK;
                            }
                            else
                            {
                                if ((dev.m_nStatus & (int)CommonLib.ST_OBJ.ACTIVE) == (int)CommonLib.ST_OBJ.ACTIVE
                                 && (unit.m_nStatus & (int)CommonLib.ST_OBJ.ACTIVE) == (int)CommonLib.ST_OBJ.ACTIVE)
                                    snmp_temp.m_nResCode = (int)NVR_SNMP_RESPONSE_CODE.DEVICE_CH_CONNECT_FAIL;
                                else
                                    snmp_temp.m_nResCode = (int)NVR_SNMP_RESPONSE_CODE.DEVICE_CH_OFF;
                            }
                            snmp_temp.m_nUID = unit.m_nUID;
                            lock (m_dicSnmpData) // dictionary 동기화가 보장되지 않아서 강제로 동기화 처리
                            {
                                m_dicSnmpData[snmp_temp.m_nUID] = snmp_temp;
                            }
                        }
                    }

                    // The delay is recomputed after each processed node. The pacing therefore
                    // follows the current state of the failed list.
                    nSleepTime = GetDelayTimeFromSnmpFailList();
                }
                catch (System.Exception e)
                {
                    NVRUtil.OutputDebugString(2, this, String.Format("[EXCEPTION] StrgSystemMan::ProcSnmpSecond() e[{0}], {1}", e, e.Message));

                }
                finally
                {
                    // The delay is in milliseconds, since it is passed straight to Thread.Sleep.
                    Thread.Sleep(nSleepTime); // 초
                }
            }
        }
        #endregion



        #region << Video List Thread >>
        /// <summary>
        /// A new request list is created before the worker starts, so ProcVideoList never sees a
        /// null list. Any requests left from an earlier run are dropped. The method always returns
        /// 1.
        /// </summary>
        public int StartVideoListThread()
        {
            m_lstVideoListRequest = new List<VideoListTimeInfo>();
            m_bVideoInfoThread = true;
            m_VideoListThread = new Thread(new System.Threading.ThreadStart(ProcVideoList));
            m_VideoListThread.Start();
            return 1;
        }
        /// <summary>
        /// Clears the run flag and waits up to 5 seconds for the loop to end on its own, which
        /// covers one 1-second sleep and more. Only if the thread is still alive is it aborted and
        /// joined without a limit.
        /// </summary>
        public int StopVideoListThread()
        {
            m_bVideoInfoThread = false;

            if (!m_VideoListThread.Join(5 * 1000))
            {
                if (m_VideoListThread.IsAlive == true)
                {
                    m_VideoListThread.Abort();
                    m_VideoListThread.Join();
                }
            }

            return 1;
        }

        /// <summary>
        /// Checks the pending video list requests every second and completes each one that has
        /// waited too long. Request objects get a VIDEO_FILES_PROCESS_TIMEOUT response, and event
        /// objects are sent out through OnEventEx with a null target list.
        /// </summary>
        public void ProcVideoList()
        {
            List<VideoListTimeInfo> lstTemp = null;

            while (m_bVideoInfoThread)
            {
                try
                {
                    // Expired entries are first collected into a separate list and removed
                    // afterwards. Removing them from m_lstVideoListRequest while enumerating it
                    // would throw.
                    lstTemp = new List<VideoListTimeInfo>();
                    lock (m_lstVideoListRequest)
                    {
                        foreach (VideoListTimeInfo tempinfo in m_lstVideoListRequest)
                        {
                            DateTime now = DateTime.UtcNow;

                            // Ticks are 100 ns, so dividing by 10,000,000 gives whole seconds,
                            // truncated. A request made 150 s ago gives 150 and expires. One made
                            // 100.9 s ago gives 100 and waits for the next check.
                            if ((Math.Abs((now.Ticks - tempinfo.m_tReq.Ticks) / 10000000) > 100)) // 요청 시간 차이가 100초 이상 발생시 요청 취소 ( 저장소 장치와 연결상태 확인을 위해 10초간격으로 채널 리스트 획득 확인 100초 동안 연결 X 타임 아웃 처리 )
                            {
                                lstTemp.Add(tempinfo);
                            }
                        }

                        // Removal happens inside the same lock as the scan. A request added or
                        // answered elsewhere in the meantime cannot slip between the two steps.
                        if (lstTemp.Count > 0)
                        {
                            foreach (VideoListTimeInfo timeinfo in lstTemp)
                            {
                                // Request objects are answered as a synchronous response carrying
                                // the timeout code. Every other entry is treated as an event and
                                // uses m_EvtObj instead.
                                if (timeinfo.m_nObjType == BASE_OBJ_TYPE.REQUEST_OBJ)
                                {
                                    NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[StrgSystemMan - GetVideoList] 0) Fail to get all video info of camera   seq[{0}]", timeinfo.m_ReqObj.m_nSeqID));
                                    timeinfo.m_ReqObj.m_bSyncResponse = true;
                                    timeinfo.m_ReqObj.m_nResCode = RES_CODE.VIDEO_FILES_PROCESS_TIMEOUT;
                                    OnResponse(timeinfo.m_ReqObj);
                                }
                                else
                                {
                                    NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[StrgSystemMan - GetVideoList] 0) Fail to get all video info of camera   seq[{0}]", timeinfo.m_EvtObj.m_nUID));
                                    OnEventEx(timeinfo.m_EvtObj, null);
                                }
                                // The entry is removed after it is answered, so each timed-out
                                // request is completed once.
                                m_lstVideoListRequest.Remove(timeinfo);
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    NVRUtil.OutputDebugString(2, this, String.Format("[EXCEPTION] StrgSystemMan::ProcVideoList() e[{0}], {1}", e, e.Message));
                }
                finally
                {
                    Thread.Sleep(1000); // 1초 마다 timout된 비디오 리스트 요청을 검사한다
                }
            }
        }
        #endregion

        #region MAC Address
        /// <summary>
        /// Reads the NIC info file named by MSInfoManager.NICInfoPath. Each line is split on '|',
        /// and lines with more than two fields contribute their second field. For example, "x|y|z"
        /// adds "y", while "x|y" adds nothing.
        /// </summary>
        public List<string> GetMacAddressListFromNICInfo()
        {
            List<string> lstMAC = new List<string>();
            try
            {
                string[] lines = File.ReadAllLines(MSInfoManager.NICInfoPath);
                if (lines.Length > 0)
                {
                    for (int lineidx = 0; lineidx < lines.Length; lineidx++)
                    {
                        string[] data = lines[lineidx].Split('|');
                        if (data.Length > 2)
                        {
                            lstMAC.Add(data[1]);	// mac address
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown. A missing or unreadable file yields an empty
                // list.
                NVRUtil.OutputDebugString(e.ToString());
            }
            return lstMAC;
        }
        #endregion

		#region service Control
		/// <summary>
		/// Requires the local storage record. If the request carries data, the first item is taken
		/// as the new NetworkInfo and the record is saved back. The service start is then announced
		/// to input sinks as events and to inputs as requests, and the original request is
		/// answered.
		/// </summary>
		protected int Req_ServiceStart(RequestObj ReqObj)
		{
			RequestObj t;

			StorageServer util = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);
			// As in the restart, a start without a local storage record returns -1.
			if(util == null)
			{
				NVRUtil.OutputDebugString(1, this, "!!!! Req_ServiceStart storage is null !!!!");
				return -1;
			}
			// Without data, the stored network info is passed on unchanged.
			if(ReqObj.m_lstData.Count > 0)
			{
				util.m_NetworkInfo = (NetworkInfo)ReqObj.m_lstData[0];
				m_ObjCenter.AddObject(util);
			}

			// input sink
			foreach(IManInputSink sink in m_lstInputSink)
			{
				// ALARM and MEDIA sinks are excluded, and so is the manager this request last
				// passed through, as reported by PeekLastManType. The sender is therefore not
				// notified of its own request.
				if(sink.DestManType != MAN_TYPE.ALARM
                && sink.DestManType != MAN_TYPE.MEDIA
                && sink.DestManType != ReqObj.PeekLastManType())
				{
					EventObj e = new EventObj();
					e.m_nCommand = EVENT_TYPE.SERVICE_START;
					e.m_lstData.Add(util.m_NetworkInfo);

					sink.OnEvent(e);
				}
			}

			// input
			foreach(IManInput sink in m_lstInput)
			{
                // DISK inputs are skipped. Each other input gets its own request object, so the
                // sinks never share a RequestObj.
                if (sink.DestManType != MAN_TYPE.DISK)
                {
                    t = new RequestObj();
                    t.m_nCommand = REQ_TYPE.SERVICE_START;
                    // Two sequence numbers are taken. The first is the request's own ID, and the
                    // second is recorded with this manager's type as the requestor entry, so
                    // answers can be routed back here.
                    t.m_nSeqID = GetNextSeqID();

                    t.m_lstData.Add(util.m_NetworkInfo);

                    // manager entry point insert
                    t.PushRequestor(m_nManType, GetNextSeqID());

                    sink.Request(t);
                }
			}

			return OnResponseEx(ReqObj);
		}

		/// <summary>
		/// Sends stop events and requests, with the same exclusions as the start handler and no
		/// network data. It then clears clients, media agents and all objects, keeping only the
		/// StorageServer units.
		/// </summary>
		protected int Req_ServiceStop(RequestObj ReqObj)
		{
			RequestObj t;

			// input sink
			foreach(IManInputSink sink in m_lstInputSink)
			{
				if(sink.DestManType != MAN_TYPE.ALARM
                && sink.DestManType != MAN_TYPE.MEDIA
                && sink.DestManType != ReqObj.PeekLastManType())
				{
					EventObj e = new EventObj();
					e.m_nCommand = EVENT_TYPE.SERVICE_STOP;

					sink.OnEvent(e);
				}
			}


			// input
			foreach(IManInput sink in m_lstInput)
			{
                if (sink.DestManType != MAN_TYPE.DISK)
                {
                    t = new RequestObj();
                    t.m_nCommand = REQ_TYPE.SERVICE_STOP;


                    t.m_nSeqID = GetNextSeqID();


                    // manager entry point insert
                    t.PushRequestor(m_nManType, GetNextSeqID());

                    sink.Request(t);
                }
			}

			// The storage units are captured before DeleteAllObjects so they can be put back
			// afterwards. Storage records therefore survive a stop, and Req_ServiceStart and
			// Req_ServiceRestart can still find LOCAL_STORAGE_UID.
			List<Unit> ulist = m_ObjCenter.GetUnits(typeof(StorageServer));

			m_ClientUser.DeleteAllObjects();
            m_MedProvider.DeleteMediaAgentAll();
            m_ObjCenter.DeleteAllObjects();

			m_ObjCenter.AddObjects(ulist);

			return OnResponseEx(ReqObj);
		}

		/// <summary>
		/// Clears the runtime objects and reapplies the local storage record. It then sends
		/// SERVICE_RESTART events to sinks and SYSTEM_INIT requests to inputs. A DB_RESTORE command
		/// instead stops everything and ends the process.
		/// </summary>
		protected int Req_ServiceRestart(RequestObj ReqObj)
		{
			RequestObj t;

            // For a DB restore, a stop is run through Req_ServiceStop with a fresh request, and
            // StopService follows. Environment.Exit then ends the process, so no code after it
            // runs.
            if (ReqObj.m_nCommand == REQ_TYPE.DB_RESTORE)
            {
                RequestObj _ReqObj = new RequestObj();
                _ReqObj.m_nCommand = REQ_TYPE.SERVICE_STOP;
                Req_ServiceStop(_ReqObj);
                StopService();
                System.Environment.Exit((int)NVR_ERR_CODE.SUCCESS | 0x08);
            }

			StorageServer storage;

			storage = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

			if(storage == null)
			{
				NVRUtil.OutputDebugString(1, this, "!!!! Req_ServiceRestart storage is null !!!!");
				return -1;
			}

            // The storage reference is taken before the object center is emptied, so it can be
            // re-added below.
            m_MedProvider.DeleteMediaAgentAll();
            m_ObjCenter.DeleteAllObjects();
			m_ClientUser.DeleteAllObjects();

			// The storage record is re-added to the object center only when the request carries
			// network info.
			if(ReqObj.m_lstData.Count > 0)
			{
				storage.m_NetworkInfo = (NetworkInfo)ReqObj.m_lstData[0];
				m_ObjCenter.AddObject(storage);
			}

			// input sink
			foreach(IManInputSink sink in m_lstInputSink)
			{
                if (sink.DestManType != MAN_TYPE.ALARM
                && sink.DestManType != MAN_TYPE.MEDIA
                && sink.DestManType != ReqObj.PeekLastManType())
				{
					EventObj e = new EventObj();
                    e.m_nCommand = EVENT_TYPE.SERVICE_RESTART;
					e.m_lstData.Add(storage.m_NetworkInfo);

					sink.OnEvent(e);
				}
			}

			// input
			foreach(IManInput sink in m_lstInput)
			{
                if (sink.DestManType != MAN_TYPE.DISK)
                {
                    t = new RequestObj();
                    // Inputs receive SYSTEM_INIT rather than a restart command, while sinks
                    // receive the SERVICE_RESTART event.
                    t.m_nCommand = REQ_TYPE.SYSTEM_INIT;
                    t.m_nSeqID = GetNextSeqID();

                    t.m_lstData.Add(storage.m_NetworkInfo);

                    // manager entry point insert
                    t.PushRequestor(m_nManType, GetNextSeqID());

                    sink.Request(t);
                }
			}

			// The answer's delivery result is not passed back: a restart built internally has no
			// requester, and only a missing local storage reports failure.
			OnResponseEx(ReqObj);
			return 0;
		}
		#endregion

		#region << System >>
		/// <summary>
		/// The requester is answered before the reboot starts, so the reply can go out before the
		/// system goes down.
		/// </summary>
		protected int Req_SystemRestart(RequestObj ReqObj)
		{
			OnResponseEx(ReqObj);
			_SystemInfo.Rebooting();

			return (int)NVR_ERR_CODE.SUCCESS;
		}

		/// <summary>
		/// The reply comes first for the same reason as in the restart handler. The shutdown call
		/// follows.
		/// </summary>
		protected int Req_SystemShutDown(RequestObj ReqObj)
		{
			OnResponseEx(ReqObj);
			_SystemInfo.ShutDown();

			return (int)NVR_ERR_CODE.SUCCESS;
		}

		/// <summary>
		/// Takes the first data item as a StorageServer and saves it. It then runs a service
		/// restart with that server's network info, using a request built here.
		/// </summary>
		protected int Req_SystemInit(RequestObj ReqObj)
		{
			// change mac address
			RequestObj req;

			// A request with no data, or with a first item that is not a StorageServer, throws
			// here.
			StorageServer su = (StorageServer)ReqObj.m_lstData[0];

			m_ObjCenter.UpdateObject(su);

			req = new RequestObj();
			req.m_nCommand = REQ_TYPE.SYSTEM_INIT;
			req.m_nSeqID = GetNextSeqID();

			req.m_lstData.Add(su.m_NetworkInfo);
			// The internal request carries SYSTEM_INIT, so the DB_RESTORE exit path is not taken.
			// A -1 result, meaning there was no local storage record, is reported as
			// SYSTEM_SAME_NAME.
			if(Req_ServiceRestart(req) == -1)
				ReqObj.m_nResCode = RES_CODE.SYSTEM_SAME_NAME;

			return OnResponseEx(ReqObj);
		}
		#endregion

        #region << Storage >>
        /// <summary>
        /// Connects a storage server. It logs in to the master service, fills in system and disk
        /// info, and tells the other managers about the server. It then marks the server ACTIVE,
        /// sets its DDNS MAC and returns the updated object as the response data.
        /// </summary>
        protected int Req_StorageConnect(RequestObj ReqObj)
        {
            StorageServer p = (StorageServer)ReqObj.m_lstData[0];
            RequestObj req;
            EventObj evn;
            RequestObj agentrequest;


            StorageServer storage = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            // A missing local storage record is answered with RESOURCE_FULL, and no login is
            // attempted.
            if(storage == null)
            {
                ReqObj.m_nResCode = RES_CODE.RESOURCE_FULL;
                return OnResponseEx(ReqObj);
            }

            // Any nonzero login result is passed back as the response code through a direct cast
            // to RES_CODE.
            int nRetVal = LoginMasterService(p.m_nUID, p.m_strUserID, p.m_strPassword);
            if(nRetVal != 0)
            {
                ReqObj.m_nResCode = (RES_CODE)nRetVal;

                return OnResponseEx(ReqObj);
            }

            // Both calls fill p by reference. The MAC comparison below relies on the network info
            // they supply.
            GetSystemInfo(ref p);
            GetDiskInfo(ref p);

            // Compares the first two NICs; a machine with one NIC has no second address. Matching
            // addresses mean the same machine, so only a system init is sent to the alarm
            // manager; otherwise the agent and user managers get the new network settings.
            if(p.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress == storage.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress &&
                (p.m_NetworkInfo.m_lstNicInfo.Count > 1 ? p.m_NetworkInfo.m_lstNicInfo[1].m_strMACAddress : null) == (storage.m_NetworkInfo.m_lstNicInfo.Count > 1 ? storage.m_NetworkInfo.m_lstNicInfo[1].m_strMACAddress : null))
            {
                req = new RequestObj();

                req.m_nCommand = REQ_TYPE.SYSTEM_INIT;
                req.m_nSeqID = GetNextSeqID();

                // entry point
                req.PushRequestor(m_nManType, GetNextSeqID());
                RequestEx(req, MAN_TYPE.ALARM);
            }
            else
            {
                //> update network settings to master agent
                agentrequest = new RequestObj();
                agentrequest.m_nCommand = REQ_TYPE.SERVICE_START;
                agentrequest.m_nSeqID = GetNextSeqID();
                agentrequest.m_lstData.Add(p.m_NetworkInfo);
                RequestEx(agentrequest, MAN_TYPE.AGENT);


                // add server
                evn = new EventObj();

                evn.m_nCommand = EVENT_TYPE.SERVICE_START;
                evn.m_nUID = p.m_nUID;
                evn.m_lstData.Add(p.m_NetworkInfo);

                List<MAN_TYPE> type = new List<MAN_TYPE>();
                type.Add(MAN_TYPE.USER);

                OnEventEx(evn, type);
            }

            // add storgage
            req = new RequestObj();
            // The alarm manager is asked to add the storage whichever branch ran above.
            req.m_nCommand = REQ_TYPE.ADD;
            req.m_nSeqID = GetNextSeqID();
            req.m_lstData.Add(p);
            RequestEx(req, MAN_TYPE.ALARM);

            // add module
            req = new RequestObj();
            // The version manager gets the same server with the MODULE sub-command.
            req.m_nCommand = REQ_TYPE.ADD;
            req.m_nSubCommand = SUB_REQ_TYPE.MODULE;
            req.m_nSeqID = GetNextSeqID();
            req.m_lstData.Add(p);
            RequestEx(req, MAN_TYPE.VERSION);


            p.m_nStatus = (int)ST_OBJ.ACTIVE;
            // The MAC of the first network NIC is used when it is not all zeros. Otherwise the MAC
            // of the first system config NIC is used.
            if(p.m_SystemCfg.m_lstNicInfo.Count > 0)
			{
				if(p.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress != "00:00:00:00:00:00")
				{
					p.m_DDNSInfo.m_strMACAddress = Utility.NiwFormat(p.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress);
				}
				else
				{
					p.m_DDNSInfo.m_strMACAddress = Utility.NiwFormat(p.m_SystemCfg.m_lstNicInfo[0].m_strMACAddress);
				}
			}

            m_ObjCenter.UpdateObject(p);


            // The response data is replaced with the updated server, so the requester receives the
            // filled-in object.
            ReqObj.m_lstData.Clear();
            ReqObj.m_lstData.Add(p);
            OnResponseEx(ReqObj);

            // SUCCESS is returned whatever OnResponseEx reports.
            return (int)NVR_ERR_CODE.SUCCESS;
        }

        /// <summary>
        /// Marks a known storage server INACTIVE. A DELETE command removes it from the object
        /// center, and any other command saves the new status.
        /// </summary>
        protected int Req_StorageDisConnect(RequestObj ReqObj)
        {
            StorageServer storage = (StorageServer)ReqObj.m_lstData[0];

            // An unknown UID returns -1 without sending any response to the requester.
            StorageServer stObj = (StorageServer)m_ObjCenter.GetUnitWithUID(storage.m_nUID);
            if(stObj == null)
                return -1;

            stObj.m_nStatus = (int)ST_OBJ.INACTIVE;

            if(ReqObj.m_nCommand == REQ_TYPE.DELETE)
                m_ObjCenter.DeleteObject(stObj.m_nUID);
            else
                m_ObjCenter.UpdateObject(stObj);

            return OnResponseEx(ReqObj);
        }
        #endregion
    }
}
