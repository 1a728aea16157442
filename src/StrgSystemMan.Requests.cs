/*
 * Request handlers of the storage system manager: each takes a RequestObj and either answers it at
 * once through OnResponseEx, forwards it with RequestEx to the codec or record manager, or hands
 * it to m_MedProvider. Handlers that change the unit set register units in m_ObjCenter or the user
 * lists, then fan copies of the payload out to the m_lstInput managers and m_lstInputSink
 * listeners. Disk allocation requests share m_StrgServerForDiskAllocInfo, m_LastDiskAllocInfoTick
 * and m_DiskAllocManualResetEvent, and must set that event on every path they answer themselves.
 * Several handlers cast m_lstData[0] without a count check.
 */
using System;
using System.Collections.Generic;

//
using CommonUtil;
using SnmpLib;
using CommonLib.IManager;
using CommonLib;
using CommonLib.Units;
using CommonLib.Control;
using System.Threading;
using System.Collections.Concurrent;
using System.Net.Sockets;



namespace DllStrgSystemMan
{
    public partial class StrgSystemMan : BaseMan
    {
        /// <summary>
        /// Registers every unit in the payload, tells the record manager about them, forwards the
        /// original request to the codec manager and, only if the codec does not return -1,
        /// notifies the share manager with NOT_ADD_OBJECT.
        /// </summary>
        protected int Req_DeviceConnect(RequestObj ReqObj)
        {
            int nRes;
            // Snapshot of the payload's references; the same unit objects, not copies, go into the
            // record request and the share event built below.
            BaseObj[] temp = new BaseObj[ReqObj.m_lstData.Count];
            ReqObj.m_lstData.CopyTo(temp);

            for (int i = 0; i < temp.Length; ++i)
            {
                Unit TempUnit = (Unit)temp[i];

                // The exact type comparison excludes subclasses of Camera, and an activation index
                // of 0 or less leaves the multicast address untouched.
                if (TempUnit.GetType() == typeof(Camera) && ((Camera)TempUnit).m_nActivationIndex > 0)
                {
                    ((Camera)TempUnit).m_strMulticastAddress = AssignMulticastAddress(((Camera)TempUnit).m_nActivationIndex);
                }

                m_ObjCenter.AddObject(TempUnit);
            }

            // A connect tagged SUB_STRG_COMMAND, or one reached with any other command, skips the
            // REQ_ADD_OBJECT copy to the record manager.
            if (ReqObj.m_nCommand == REQ_TYPE.REQ_DEVICE_CONNECT && ReqObj.m_nSubCommand != SUB_REQ_TYPE.SUB_STRG_COMMAND)
            {
                RequestObj shareReqObj = new RequestObj();
                shareReqObj.m_nCommand = REQ_TYPE.REQ_ADD_OBJECT;
                // The copy is a separate request, so it gets its own sequence ID instead of
                // reusing the caller's.
                shareReqObj.m_nSeqID = GetNextSeqID();

                for (int i = 0; i < temp.Length; ++i)
                {
                    shareReqObj.m_lstData.Add(temp[i]);
                }

                RequestEx(shareReqObj, MAN_TYPE.MAN_RECORD);
            }

            nRes = RequestEx(ReqObj, MAN_TYPE.MAN_CODEC);
            // A codec result of -1 is logged with the first unit's name and reported to the caller
            // as 0; the units stay in m_ObjCenter but the share manager gets no event.
            if (nRes == -1)
            {
                NVRUtil.OutputDebugString(5, this, Utility.NiwFormat("[JDX][SNS-100/400] StrgSystemMan::Req_DeviceConnect nRes = -1 address={0}", ((Device)temp[0]).m_strName));
                return 0;
            }
            
            EventObj eventObj = new EventObj();
            eventObj.m_nCommand = EVENT_TYPE.NOT_ADD_OBJECT;

            for (int i = 0; i < temp.Length; ++i)
            {
                eventObj.m_lstData.Add(temp[i]);
            }

            // Only the share manager is sent the add notification here.
            List<MAN_TYPE> lstManType = new List<MAN_TYPE>();
            lstManType.Add(MAN_TYPE.MAN_SHARE);
            OnEventEx(eventObj,lstManType);

            return nRes;
       }

        /// <summary>
        /// Logs a client in and answers with the logged-in User, plus the VideoGetInfo when one was
        /// sent, or with the failure code returned by LoginClient.
        /// </summary>
        protected int Req_ClientLogin(RequestObj ReqObj)
        {
            // Both rejections below answer with RES_REQ_INVALID instead of returning silently, so
            // the client always gets a reply.
            if (ReqObj.m_lstData.Count == 0)
            {
                ReqObj.m_nResCode = RES_CODE.RES_REQ_INVALID;
                return OnResponseEx(ReqObj);
            }

            Unit Temp = (Unit)ReqObj.m_lstData[0];
            // Exact type check: a subclass of User is rejected as invalid.
            if (Temp.GetType() != typeof(User))
            {
                ReqObj.m_nResCode = RES_CODE.RES_REQ_INVALID;
                return OnResponseEx(ReqObj);
            }

            User UserObj = (User)ReqObj.m_lstData[0];
            if (UserObj.m_loginMode == LOGIN_MODE.MANUAL_LOGIN)
            {
                // UserObj, Temp and tmpUser all start as the same object; the response is rebuilt
                // from Temp, the incoming object, whatever LoginClient stores through the ref
                // parameter.
                User tmpUser = (User)Temp;
                int nRes = LoginClient(UserObj, ref tmpUser);
                if (0 == nRes)
                {
                    // On success the payload is trimmed to the user and, if present, the second
                    // item cast as VideoGetInfo; any items past the second are dropped.
                    if (ReqObj.m_lstData.Count >= 2)
                    {
                        VideoGetInfo vo = (VideoGetInfo)ReqObj.m_lstData[1];
                        ReqObj.m_lstData.Clear();
                        ReqObj.m_lstData.Add(Temp);
                        ReqObj.m_lstData.Add(vo);
                    }
                    else
                    {
                        ReqObj.m_lstData.Clear();
                        ReqObj.m_lstData.Add(Temp);
                    }
                }
                // LoginClient's int result becomes the response code directly, so 0 means success
                // and any other value must be a valid RES_CODE.
                ReqObj.m_nResCode = (RES_CODE)nRes;
            }
            else
            {
                User tmpUser = (User)Temp;
                // Non-manual modes log in by the user's name and password; on success only the
                // user is kept, so a second item is dropped.
                int nRes = LoginClient(tmpUser.m_strName, tmpUser.m_strPassword, ref tmpUser);
                if (nRes == 0)
                {
                    ReqObj.m_lstData.Clear();
                    ReqObj.m_lstData.Add(Temp);

                }
                ReqObj.m_nResCode = (RES_CODE)nRes;
            }
            return OnResponseEx(ReqObj);
        }

        protected int Req_WindowsLogon(RequestObj ReqObj)
        {
            // A Windows logon is processed exactly as a system setting request.
            return Req2_SystemSetting(ReqObj);
        }

        /// <summary>
        /// Adds users to the user lists and other units to m_ObjCenter, answers the caller, then
        /// sends REQ_ADD_OBJECT to every input manager except the query manager and NOT_ADD_OBJECT
        /// to every sink except the screen and record managers.
        /// </summary>
        protected int Req_AddObject(RequestObj ReqObj)
        {
            if (ReqObj.m_lstData.Count == 0)
            {
                // An empty payload returns -1 with no response sent.
                return -1;
            }

            // Add object set to ObjectCenter and Send event to client

            Unit TempUnit;

            BaseObj[] temp = new BaseObj[ReqObj.m_lstData.Count];
            ReqObj.m_lstData.CopyTo(temp);

            for (int i = 0; i < temp.Length; ++i)
            {
                TempUnit = (Unit)temp[i];

                // Users are never put in m_ObjCenter; they go only to m_MasterUser and/or
                // m_ClientUser.
                if (TempUnit.GetType() == typeof(User))
                {
                    // A user whose parent is the local storage always joins the master list, and
                    // also the client list when the local storage runs in CLIENT_MODE; any other
                    // user joins only the client list.
                    if (((User)TempUnit).m_nParentPID == DEF_NETWORK.LOCAL_STORAGE_UID)
                    {
                        StorageServer lstg = (StorageServer)GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

                        m_MasterUser.AddObject(TempUnit);

                        if (lstg.m_nServerMode == SERVER_MODE.CLIENT_MODE)
                        {
                            m_ClientUser.AddObject(TempUnit);
                        }
                    }
                    else
                    {
                        m_ClientUser.AddObject(TempUnit);
                    }
                }
                else
                {
                    if (TempUnit.GetType() == typeof(Camera) && ((Camera)TempUnit).m_nActivationIndex > 0)
                    {
                        ((Camera)TempUnit).m_strMulticastAddress = AssignMulticastAddress(((Camera)TempUnit).m_nActivationIndex);
                    }

                    m_ObjCenter.AddObject(TempUnit);
                }
            }

            // The caller is answered with OnResponse before the fan-out below, so the reply does
            // not wait on the other managers.
            OnResponse(ReqObj);

            foreach (IManInput di in m_lstInput)
            {
                if (di.DestManType != MAN_TYPE.MAN_QUERY)
                {
                    // Each input manager gets its own RequestObj and list holding the same unit
                    // references, with the caller's sub command carried over.
                    RequestObj reqQMan = new RequestObj();
                    reqQMan.m_nCommand = REQ_TYPE.REQ_ADD_OBJECT;
                    reqQMan.m_nSubCommand = ReqObj.m_nSubCommand;

                    for (int j = 0; j < temp.Length; ++j)
                    {
                        reqQMan.m_lstData.Add(temp[j]);
                    }

                    // Pushing this manager as requestor with a fresh sequence ID routes each
                    // manager's reply back here rather than to the original caller.
                    reqQMan.PushRequestor(m_nManType, GetNextSeqID());
                    di.Request(reqQMan);
                }
            }

            foreach (IManInputSink di in m_lstInputSink)
            {
                if (di.DestManType != MAN_TYPE.MAN_SCREEN && di.DestManType != MAN_TYPE.MAN_RECORD)
                {
                    EventObj eventObj = new EventObj();
                    eventObj.m_nCommand = EVENT_TYPE.NOT_ADD_OBJECT;

                    for (int j = 0; j < temp.Length; ++j)
                    {
                        eventObj.m_lstData.Add(temp[j]);
                    }

                    di.OnEvent(eventObj);
                }
            }

            // Returns 0 whatever the other managers do with the forwarded requests.
            return 0;
        }

        /// <summary>
        /// Announces deletions: sends REQ_DELETE_OBJECT to every input manager except the query
        /// manager and NOT_DELETE_OBJECT to every sink except the screen and record managers, then
        /// answers the caller; nothing is removed from m_ObjCenter or the user lists in this
        /// method.
        /// </summary>
        protected int Req_DeleteObject(RequestObj ReqObj)
        {
            if (ReqObj.m_lstData.Count == 0)
            {
                // An empty payload returns -1 with no response and no fan-out.
                return -1;
            }

            BaseObj[] temp = new BaseObj[ReqObj.m_lstData.Count];
            ReqObj.m_lstData.CopyTo(temp);

            foreach (IManInput di in m_lstInput)
            {
                if (di.DestManType != MAN_TYPE.MAN_QUERY)
                {
                    // Unlike the add path, the sub command is not copied to the forwarded delete
                    // request.
                    RequestObj reqQMan = new RequestObj();
                    reqQMan.m_nCommand = REQ_TYPE.REQ_DELETE_OBJECT;

                    for (int j = 0; j < temp.Length; ++j)
                    {
                        reqQMan.m_lstData.Add(temp[j]);
                    }

                    reqQMan.PushRequestor(m_nManType, GetNextSeqID());
                    di.Request(reqQMan);
                }
            }

            foreach (IManInputSink di in m_lstInputSink)
            {
                if (di.DestManType != MAN_TYPE.MAN_SCREEN && di.DestManType != MAN_TYPE.MAN_RECORD)
                {
                    EventObj eventObj = new EventObj();
                    eventObj.m_nCommand = EVENT_TYPE.NOT_DELETE_OBJECT;

                    for (int j = 0; j < temp.Length; ++j)
                    {
                        eventObj.m_lstData.Add(temp[j]);
                    }

                    di.OnEvent(eventObj);
                }
            }

            // Here the caller is answered only after all managers and sinks have been called.
            return OnResponseEx(ReqObj);
        }
        /// <summary>
        /// Fills a StorageServer with disk and camera bitrate data, from the cache when a recent
        /// scan exists, otherwise by rescanning local disks and passing the request on to the
        /// record manager.
        /// </summary>
        protected int Req_GetObjectStorageDiskAlloc(RequestObj ReqObj)
        {
            if (ReqObj.m_lstData.Count == 0)
            {
                NVRUtil.OutputDebugString(Utility.NiwFormat("[ERROR] [Req_GetObjectStorageDiskAlloc] ReqObj->m_lstData->Count == 0"));
                // Every path that ends the request here sets m_DiskAllocManualResetEvent so a
                // waiter is released even on error.
                this.m_DiskAllocManualResetEvent.Set();
                return -1;
            }
            NVRUtil.OutputDebugString(Utility.NiwFormat("[JDX] [Req_GetObjectStorageDiskAlloc] Start"));
            if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.SUB_STRG_OBJECT_DISK_ALLOC)
            {
                if (ReqObj.m_lstData[0].GetType() != typeof(StorageServer))
                {
                    NVRUtil.OutputDebugString(Utility.NiwFormat("[ERROR] [Req_GetObjectStorageDiskAlloc] ReqObj->m_lstData[0]->GetType() != StorageServer::typeid"));
                    ReqObj.m_nResCode = RES_CODE.RES_REQ_INVALID;
                    this.m_DiskAllocManualResetEvent.Set();
                    return OnResponseEx(ReqObj);
                }
                StorageServer storageServer = (StorageServer)ReqObj.m_lstData[0];
                StorageServer localStorage = (StorageServer)this.m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);
                uint tickCount = Win32API.GetTickCount();
                // A parameter of 55 zeroes the stored tick, so the elapsed time below is measured
                // from tick 0 instead of from the last scan.
                if (ReqObj.m_nParam == 55)
                {
                    this.m_LastDiskAllocInfoTick = 0u;
                }
                // The window is DISK_ALLOC_CHECK_SECOND converted to milliseconds: with 10
                // seconds, a request 4000 ms after the stored tick is answered from the cache, one
                // 12000 ms after triggers a rescan.
                if (Win32API.GetTickDiff(this.m_LastDiskAllocInfoTick, tickCount) < (uint)(DEF_NETWORK.DISK_ALLOC_CHECK_SECOND * 1000))
                {
                    NVRUtil.OutputDebugString(Utility.NiwFormat("[Strg::Req_GetObjectStorageDiskAlloc] Request in Check_Second!!"));
                    storageServer.m_lstDiskInfo.Clear();
                    // The cached DiskInfo references are shared into the reply, not copied.
                    foreach (DiskInfo disk in this.m_StrgServerForDiskAllocInfo.m_lstDiskInfo)
                    {
                        storageServer.m_lstDiskInfo.Add(disk);
                    }
                    // The loop runs to the cache array's length, so the request's
                    // m_arrActivatedCamBitrate must be at least that long.
                    for (int i = 0; i < this.m_StrgServerForDiskAllocInfo.m_arrActivatedCamBitrate.Length; i++)
                    {
                        storageServer.m_arrActivatedCamBitrate[i] = this.m_StrgServerForDiskAllocInfo.m_arrActivatedCamBitrate[i];
                    }
                    // Every answer given here opens the gate again; after a full scan the answer
                    // from the record manager opens it in Res2_StorageDiskAlloc.
                    this.m_DiskAllocManualResetEvent.Set();
                    return OnResponseEx(ReqObj);
                }
                if (localStorage != null)
                {
                    try
                    {
                        List<DiskInfo> lstDiskInfo = new List<DiskInfo>();
                        // Old entries are kept so each disk's status survives the rescan, matched
                        // by name.
                        DiskInfo[] arrOldDiskInfo = new DiskInfo[localStorage.m_lstDiskInfo.Count];
                        localStorage.m_lstDiskInfo.CopyTo(arrOldDiskInfo);
                        // GetLocalDiskInfo runs before any list is cleared, so if it throws, both
                        // disk lists are left as they were.
                        _SystemInfo.GetLocalDiskInfo(ref lstDiskInfo);
                        // Remote drives from the previous list are appended to the scan result as
                        // the same objects, so when matched below they take their own status.
                        foreach (DiskInfo disk in localStorage.m_lstDiskInfo)
                        {
                            if (disk.m_nDriveType == DRIVE_TYPE.DRIVE_REMOTE)
                            {
                                lstDiskInfo.Add(disk);
                            }
                        }
                        // Both the stored local storage and the reply are rebuilt from scratch,
                        // which keeps them holding the same DiskInfo objects.
                        localStorage.m_lstDiskInfo.Clear();
                        storageServer.m_lstDiskInfo.Clear();
                        foreach (DiskInfo disk in lstDiskInfo)
                        {
                            bool bMatched = false;
                            // Disks that are not FORMATTED are dropped from both lists, remote
                            // drives included.
                            if (disk.m_nFormatStatus == FORMAT_STATUS.FORMATTED)
                            {
                                for (int j = 0; j < arrOldDiskInfo.Length; j++)
                                {
                                    DiskInfo oldDisk = arrOldDiskInfo[j];
                                    // The first old disk with the same name wins and its status is
                                    // carried over; an unmatched disk keeps the status from the
                                    // scan.
                                    if (disk.m_strName == oldDisk.m_strName)
                                    {
                                        disk.m_nDiskStatus = oldDisk.m_nDiskStatus;
                                        localStorage.m_lstDiskInfo.Add(disk);
                                        storageServer.m_lstDiskInfo.Add(disk);
                                        bMatched = true;
                                        NVRUtil.OutputDebugString(Utility.NiwFormat("[JDX] [Req_GetObject](Total : {0} Free : {1} Used : {2}  DiskStatus : {3}  StorageUid : {4}  strName : {5}",
                                            disk.m_nTotalSpace,
                                            disk.m_nFreeSpace,
                                            disk.m_nUsedSpace,
                                            disk.m_nDiskStatus,
                                            disk.m_nStorageUID,
                                            disk.m_strName));
                                        break;
                                    }
                                }
                                if (!bMatched)
                                {
                                    localStorage.m_lstDiskInfo.Add(disk);
                                    storageServer.m_lstDiskInfo.Add(disk);
                                }
                            }
                        }
                        // The rebuilt local storage is written back so later readers of
                        // m_ObjCenter see the new disk list.
                        this.m_ObjCenter.UpdateObject(localStorage);
                    }
                    catch (Exception)
                    {
                        NVRUtil.OutputDebugString(2, this, Utility.NiwFormat("[EXCEPTION] [Req_GetObjectStorageDiskAlloc] _SystemInfo::GetLocalDiskInfo"));
                        // Any exception in the scan answers RES_STRG_MGMT_ERROR and releases the
                        // event.
                        ReqObj.m_nResCode = RES_CODE.RES_STRG_MGMT_ERROR;
                        this.m_DiskAllocManualResetEvent.Set();
                        return OnResponseEx(ReqObj);
                    }
                }
                else
                {
                    // Without a local storage the request still goes to the record manager,
                    // carrying the disk list it arrived with.
                    NVRUtil.OutputDebugString(Utility.NiwFormat("[ERROR] [Req_GetObjectStorageDiskAlloc] storage_local==null"));
                }
                NVRUtil.OutputDebugString(Utility.NiwFormat("[JDX] [Req_GetObjectStorageDiskAlloc] RECORD_MAN"));
                // The event is not set here; per the comment above, the record manager's answer
                // sets it in Res2_StorageDiskAlloc.
                return RequestEx(ReqObj, MAN_TYPE.MAN_RECORD);
            }
            // Any other sub command is ignored: no response is sent and the event is left as it
            // is.
            return 0;
        }

        /// <summary>
        /// Opens media only for an existing, activated Camera; everything else is answered here
        /// with an error code.
        /// </summary>
        protected int Req_MediaOpen(RequestObj ReqObj)
        {
            // The payload's first item must be a MediaReq; a missing item or another type throws.
            MediaReq req = (MediaReq)ReqObj.m_lstData[0];

            Unit tmpUnit = m_ObjCenter.GetUnitWithUID(req.m_nUID);

            if (tmpUnit != null && tmpUnit.GetType() == typeof(Camera))
            {
                NVRUtil.OutputDebugString(3, this, Utility.NiwFormat(
                    "1---- [REQ] CMD[{0}],SUB_CMD[{1}],SEQ[{2}],SID[{3}],UID[{4}],VID[{5}],NAME[{6}],MediaID[{7}],Seq[{8}],ReqMan[{9}]",
                    ReqObj.m_nCommand, ReqObj.m_nSubCommand, ReqObj.m_nSeqID, ReqObj.m_lSessionID, tmpUnit.m_nUID,
                    req.m_nVideoUID, tmpUnit.m_strName, req.m_nMediaID, ReqObj.m_nSeqID, ReqObj.PeekLastManType()));

                // A camera with m_bActivated equal to 0 is refused with RES_DEVICE_INACTIVATE
                // before m_MedProvider is involved.
                if (((Camera)tmpUnit).m_bActivated == 0)
                {
                    ReqObj.m_nResCode = RES_CODE.RES_DEVICE_INACTIVATE;
                    return OnResponseEx(ReqObj);
                }

                return m_MedProvider.Req_MediaOpen(ReqObj);
            }
            else
            {
                // A missing UID and a unit of any type other than exactly Camera both answer
                // RES_UNIT_NOT_EXIST.
                ReqObj.m_nResCode = RES_CODE.RES_UNIT_NOT_EXIST;
                return OnResponseEx(ReqObj);
            }
        }

        protected int Req_MediaClose(RequestObj ReqObj)
        {
            // Close and control go straight to the media provider with no checks here.
            return m_MedProvider.Req_MediaClose(ReqObj);
        }

        protected int Req_MediaControl(RequestObj ReqObj)
        {
            return m_MedProvider.Req_MediaControl(ReqObj);
        }

        protected int Req_MediaTalk(RequestObj ReqObj)
        {
            // Talk requests are handled entirely by the codec manager.
            return RequestEx(ReqObj, MAN_TYPE.MAN_CODEC);
        }

        protected int Req_ManualRecord(RequestObj ReqObj)
        {
            // Manual recording is handled by the record manager; its result is returned unchanged.
            int nRes = RequestEx(ReqObj, MAN_TYPE.MAN_RECORD);
            return nRes;
        }

        /// <summary>
        /// Starts a software upload for the four camera unit types by marking it in m_MedProvider
        /// and forwarding to the codec manager; a storage server is answered at once with the
        /// response code left as is.
        /// </summary>
        protected int Req_SwUpload(RequestObj ReqObj)
        {
            int nRes = (int)RES_CODE.RES_REQ_INVALID;
            switch (((SwUpgrade)ReqObj.m_lstData[0]).m_nUnitType)
            {
                case UNIT_TYPE.UNIT_CAMERA_PIX:
                case UNIT_TYPE.UNIT_CAMERA_ENC:
                case UNIT_TYPE.UNIT_CAMERA_NCAM:
                case UNIT_TYPE.UNIT_CAMERA_TRANSDUCER:
                    {
                        SwUpgrade obj = (SwUpgrade)ReqObj.m_lstData[0];
                        // StartSWUpload is called before forwarding, so the media provider knows
                        // of the upload before the codec manager handles it.
                        m_MedProvider.StartSWUpload(obj.m_nUID);
                        nRes = RequestEx(ReqObj, MAN_TYPE.MAN_CODEC);
                    }
                    break;
                case UNIT_TYPE.UNIT_SERVER_STRG:
                    {
                        return OnResponseEx(ReqObj);
                    }
            }

            // Any other unit type returns RES_REQ_INVALID as an int without sending a response.
            return nRes;
        }

        /// <summary>
        /// Routes a CfgImport by unit type like the upload handler; a StorageServer payload instead
        /// replaces the stored server and restarts the service before answering.
        /// </summary>
        protected int Req_ConfigImport(RequestObj ReqObj)
        {
            if (ReqObj.m_lstData[0].GetType()== typeof(CfgImport))
            {
                switch (((CfgImport)ReqObj.m_lstData[0]).m_nUnitType)
                {
                    case UNIT_TYPE.UNIT_CAMERA_PIX:
                    case UNIT_TYPE.UNIT_CAMERA_ENC:
                    case UNIT_TYPE.UNIT_CAMERA_NCAM:
                    case UNIT_TYPE.UNIT_CAMERA_TRANSDUCER:
                        {
                            return RequestEx(ReqObj, MAN_TYPE.MAN_CODEC);
                        }
                    case UNIT_TYPE.UNIT_SERVER_STRG:
                        {
                            return OnResponseEx(ReqObj);
                        }
                }
                // An unlisted unit type inside a CfgImport returns the invalid code without a
                // response.
                return (int)RES_CODE.RES_REQ_INVALID;
            }

            if (ReqObj.m_lstData[0].GetType() == typeof(StorageServer))
            {
                RequestObj RestartReq = new RequestObj();
                StorageServer retStrgSrvr = (StorageServer)ReqObj.m_lstData[0];
                // The stored server is replaced first, so the restart below reads the imported
                // network settings.
                m_ObjCenter.UpdateObject(retStrgSrvr);

                RestartReq.m_nCommand = REQ_TYPE.REQ_SERVICE_RESTART;
                RestartReq.m_nSeqID = GetNextSeqID();
                RestartReq.m_lstData.Add(retStrgSrvr.m_NetworkInfo);
                // Req_ServiceRestart is called directly on this thread with a fresh sequence ID,
                // not queued through another manager.
                Req_ServiceRestart(RestartReq);

                // The calling thread is blocked for 5000 ms before the caller gets the response.
                System.Threading.Thread.Sleep(5000);
                return OnResponseEx(ReqObj);
            }
            return (int)RES_CODE.RES_REQ_INVALID;
        }

        protected int Req_ConfigExport(RequestObj ReqObj)
        {
            // The first item must be a CfgExport; camera types go to the codec manager, a storage
            // server is answered at once, any other type returns the invalid code with no
            // response.
            switch (((CfgExport)ReqObj.m_lstData[0]).m_nUnitType)
            {
                case UNIT_TYPE.UNIT_CAMERA_PIX:
                case UNIT_TYPE.UNIT_CAMERA_ENC:
                case UNIT_TYPE.UNIT_CAMERA_NCAM:
                case UNIT_TYPE.UNIT_CAMERA_TRANSDUCER:
                    {
                        return RequestEx(ReqObj, MAN_TYPE.MAN_CODEC);
                    }
                case UNIT_TYPE.UNIT_SERVER_STRG:
                    {
                        return OnResponseEx(ReqObj);
                    }
            }
            return (int)RES_CODE.RES_REQ_INVALID;
        }

        /// <summary>
        /// Answers the caller before sending, so the response never reflects whether the email went
        /// out; the send result is discarded and 0 is returned.
        /// </summary>
        protected int Req_SendEmail(RequestObj ReqObj)
        {
            if (ReqObj.m_lstData.Count == 0)
            {
                ReqObj.m_nResCode = RES_CODE.RES_REQ_INVALID;
                return OnResponseEx(ReqObj);
            }

            OnResponseEx(ReqObj);
            m_MedProvider.Req_SendEmail(ReqObj);
            return 0;
        }

        protected int Req_EmailTest(RequestObj ReqObj)
        {
            // The first item must be a Unit; only an exact Email gets past the check.
            Unit tmpUnit = (Unit)ReqObj.m_lstData[0];

            if (tmpUnit.GetType() != typeof(Email))
            {
                ReqObj.m_nResCode = RES_CODE.RES_REQ_INVALID;
                return OnResponseEx(ReqObj);
            }

            Email email = (Email)tmpUnit;

            // SendMail runs synchronously here and its int result becomes the response code.
            ReqObj.m_nResCode = (RES_CODE)_SystemInfo.SendMail(ref email, true);

            return OnResponseEx(ReqObj);
        }

        protected int Req_GetInternetTime(RequestObj ReqObj)
        {
            if (ReqObj.m_lstData.Count == 0)
            {
                ReqObj.m_nResCode = RES_CODE.RES_REQ_INVALID;
                return OnResponseEx(ReqObj);
            }

            // The cast throws for unrelated types; the exact-type check below also turns away
            // subclasses with RES_REQ_INVALID.
            SystemTimeServer info = (SystemTimeServer)ReqObj.m_lstData[0];

            if (info.GetType() != typeof(SystemTimeServer))
            {
                ReqObj.m_nResCode = RES_CODE.RES_REQ_INVALID;
                return OnResponseEx(ReqObj);
            }

            // The NTP time is written into the payload, which travels back in the response; the
            // response code is left as it arrived.
            DateTime InternetTime = _SystemInfo.GetNTPServerTime(info.m_strURL);
            info.m_tDateTime = InternetTime;

            return OnResponseEx(ReqObj);
        }

        /// <summary>
        /// Tests DDNS registration using the local storage's ports and, when available, its first
        /// NIC's MAC and IP address.
        /// </summary>
        protected int Req_DdnsTest(RequestObj ReqObj)
        {
            DDNSInfo info = (DDNSInfo)ReqObj.m_lstData[0];

            StorageServer tmpStg = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            // Only DynDNS demands a non-empty host name; other DDNS types are not checked here.
            if (info.m_nDDNSType == DDNS_TYPE.DDNS_DYNDNS)
            {
                if (info.m_strHostName == null || info.m_strHostName.Length == 0)
                {
                    ReqObj.m_nResCode = RES_CODE.RES_REQ_INVALID;
                    return OnResponseEx(ReqObj);
                }
            }

            // Ports always come from the local storage's network settings, overriding whatever the
            // client sent.
            info.m_nMasterControlPort = tmpStg.m_NetworkInfo.m_nMasterControlPort;
            info.m_nHTTPPort = tmpStg.m_NetworkInfo.m_nHTTPPort;


            DDNSRegisterURL RegURL;


            // If the first NIC reports the all-zero MAC string, the MAC is taken from the system
            // configuration's first NIC when one exists, and no IP address is passed.
            if (tmpStg.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress != "00:00:00:00:00:00")
            {
                info.m_strMACAddress = Utility.NiwFormat(tmpStg.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress);
                RegURL = new DDNSRegisterURL(info, tmpStg.m_NetworkInfo.m_lstNicInfo[0].m_strIPAddress);
            }
            else
            {
                if (tmpStg.m_SystemCfg.m_lstNicInfo.Count > 0)
                {
                    info.m_strMACAddress = Utility.NiwFormat(tmpStg.m_SystemCfg.m_lstNicInfo[0].m_strMACAddress);
                }

                RegURL = new DDNSRegisterURL(info, null);

            }

            RegURL.SetConnectedDalbeRex(false);

            // The registration result is used as the response code.
            ReqObj.m_nResCode = (RES_CODE)RegURL.RegisterURL();
            return OnResponseEx(ReqObj);
        }

        protected int Req_HeartBeat(RequestObj ReqObj)
        {
            // Heartbeats are passed straight to the codec manager.
            return RequestEx(ReqObj, MAN_TYPE.MAN_CODEC);
        }
        /// <summary>
        /// Adds a bookmark either in m_ObjCenter or, for all-channel and some new bookmarks,
        /// through a search request to the record manager; locked bookmarks are also sent to the
        /// record manager after saving.
        /// </summary>
        protected int Req_AddBookmark(RequestObj ReqObj)
        {
            // The null check catches only a null first entry; an empty list throws on the index.
            Bookmark addBookmark = (Bookmark)ReqObj.m_lstData[0];

            if (addBookmark == null)
            {
                return -1;
            }

            // An overlap track ID of -1 means a bookmark for every channel, which is handed to the
            // record manager as an advanced search request tagged REQ_ADD_BOOKMARK.
            if (addBookmark.m_nOverlapTrackID == -1)
            {
                ReqObj.m_nCommand = REQ_TYPE.REQ_ADVANCED;
                ReqObj.m_nSubCommand = SUB_REQ_TYPE.SUB_SRCH_BOOKMARK_ALL_CHANNEL_ADD;
                ReqObj.m_nParam = (int)REQ_TYPE.REQ_ADD_BOOKMARK;

                return RequestEx(ReqObj, MAN_TYPE.MAN_RECORD);
            }

            else
            {
                // Any non-zero query result is treated as a duplicate and nothing is saved.
                int nRes = m_ObjCenter.QueryBookmark(ReqObj);


                if (nRes != 0)
                {
                    ReqObj.m_nResCode = RES_CODE.RES_CODE_BOOKMARK_DUP;
                    return OnResponseEx(ReqObj);
                }

                // With m_nMType 1 and m_nParam2 -1, the bookmark is not saved in m_ObjCenter here;
                // the record manager receives it as a SUB_SRCH_BOOKMARK_NEW search tagged
                // REQ_ADD_BOOKMARK.
                if (addBookmark.m_nMType == 1)
                {
                    if (ReqObj.m_nParam2 == -1)
                    {
                        ReqObj.m_nCommand = REQ_TYPE.REQ_ADVANCED;
                        ReqObj.m_nSubCommand = SUB_REQ_TYPE.SUB_SRCH_BOOKMARK_NEW;
                        ReqObj.m_nParam = (int)REQ_TYPE.REQ_ADD_BOOKMARK;

                        return RequestEx(ReqObj, MAN_TYPE.MAN_RECORD);
                    }
                }


                // A save failure is answered with RES_BOOKMARK_SAVE_FAIL; a successful save with a
                // locking flag above 0 goes to the record manager with its command unchanged,
                // tagged REQ_ADD_BOOKMARK, and is answered from there.
                if (m_ObjCenter.AddBookmark(ReqObj) == -1)
                {
                    ReqObj.m_nResCode = RES_CODE.RES_BOOKMARK_SAVE_FAIL;
                }
                else
                {
                    if (addBookmark.m_nLockingFlag > 0)
                    {
                        ReqObj.m_nParam = (int)REQ_TYPE.REQ_ADD_BOOKMARK;
                        return RequestEx(ReqObj, MAN_TYPE.MAN_RECORD);
                    }
                }

                return OnResponseEx(ReqObj);
            }
        }
        /// <summary>
        /// Updates a bookmark in m_ObjCenter, answering with the incoming code on success and
        /// RES_UNIT_NOT_EXIST on failure or any command other than REQ_BOOKMARK_UPDATE.
        /// </summary>
        protected int Req_UpdateBookmark(RequestObj ReqObj)
        {
            if ((Bookmark)ReqObj.m_lstData[0] == null)
            {
                return -1;
            }

            if (ReqObj.m_nCommand == REQ_TYPE.REQ_BOOKMARK_UPDATE)
            {
                if (m_ObjCenter.UpdateBookmark(ReqObj) != -1)
                    return OnResponseEx(ReqObj);
            }

            ReqObj.m_nResCode = RES_CODE.RES_UNIT_NOT_EXIST;
            return OnResponseEx(ReqObj);
        }

        /// <summary>
        /// Deletes a bookmark: a locked one is handed whole to the record manager without touching
        /// m_ObjCenter here, an unlocked one is removed from m_ObjCenter.
        /// </summary>
        protected int Req_DeleteBookmark(RequestObj ReqObj)
        {
            Bookmark delBookmark = (Bookmark)ReqObj.m_lstData[0];

            if (delBookmark == null)
            {
                return -1;
            }

            if (ReqObj.m_nCommand == REQ_TYPE.REQ_BOOKMARK_DEL)
            {
                if (delBookmark.m_nLockingFlag > 0)
                {
                    return RequestEx(ReqObj, MAN_TYPE.MAN_RECORD);
                }
                else
                {
                    if (m_ObjCenter.DeleteBookmark(ReqObj) != -1)
                        return OnResponseEx(ReqObj);
                }
            }

            // A failed delete and any command other than REQ_BOOKMARK_DEL both answer
            // RES_UNIT_NOT_EXIST.
            ReqObj.m_nResCode = RES_CODE.RES_UNIT_NOT_EXIST;
            return OnResponseEx(ReqObj);

        }
    }
}
