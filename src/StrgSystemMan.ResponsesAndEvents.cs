/*
 * Handles requests sent on to other managers, the responses that come back and the device and
 * detection events for the storage manager, mostly by updating m_ObjCenter and passing objects on
 * through RequestEx, OnResponseEx and OnEventEx. m_lstVideoListRequest is locked with Monitor and
 * holds video-info collections still waiting for answers. Evt_DeviceConnect adds an entry and
 * sends one REQ_VIDEO_GET_INFO per unloaded Video. Res2_VideoInfo records each answer and, once
 * every Video in the entry has its info, removes the entry and sends the held response or event.
 * Bookmark responses re-enter Req_AddBookmark or Req_SelectBookmark with SUB_REQ_ACK_RECOVERY.
 * Detection events are throttled per camera by the configured discard duration.
 */
using System;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Threading;
using CommonLib;
using CommonLib.Units;
using CommonLib.Control;
using CommonLib.IManager;
using CommonUtil;

namespace DllStrgSystemMan
{
    public partial class StrgSystemMan : BaseMan
    {
        // GUI -> (StrgSystemMan)->StrgMediaMan
        protected int Req2_UpdateArchivingSchedule(RequestObj ReqObj)
        {
            // An empty data list returns -1 without updating anything or forwarding the request.
            if (ReqObj.m_lstData.Count == 0)
                return -1;

            // Every element is cast to Unit, so a data item of any other type throws
            // InvalidCastException before the request is forwarded.
            BaseObj[] arrObj = new BaseObj[ReqObj.m_lstData.Count];
            ReqObj.m_lstData.CopyTo(arrObj);
            for (int i = 0; i < arrObj.Length; i++)
            {
                Unit unit = (Unit)arrObj[i];
                // Each unit is written to m_ObjCenter before the same request object is forwarded
                // to the storage manager, so the local copies already hold the new values when it
                // is sent.
                m_ObjCenter.UpdateObject(unit);
            }

            return RequestEx(ReqObj, MAN_TYPE.MAN_TYPE_STORAGE);
        }

        protected int Req_TimeSyncGet(Unit camera)
        {
            // Wraps the camera in a REQ_ACK_TIMESYNC request with a fresh sequence number and
            // sends it to the media manager, returning RequestEx's result.
            RequestObj reqObj = new RequestObj();
            reqObj.m_nCommand = REQ_TYPE.REQ_ACK_TIMESYNC;
            reqObj.m_lstData.Add(camera);
            reqObj.m_nSeqID = GetNextSeqID();
            return RequestEx(reqObj, MAN_TYPE.MAN_TYPE_MEDIA);
        }

        protected int Res_DeviceDisConnect(RequestObj ResObj)
        {
            // The response is sent first, and its result is returned whatever the follow-up steps
            // below do.
            int nRetResponse = OnResponseEx(ResObj);

            // Both a disconnect and a camera deletion mark the media for the listed units as
            // disconnected.
            if (ResObj.m_nCommand == REQ_TYPE.REQ_SET_STRG_UPDATE &&
                (ResObj.m_nSubCommand == SUB_REQ_TYPE.SUB_REQ_DEVICE_DISCONNECT ||
                ResObj.m_nSubCommand == SUB_REQ_TYPE.SUB_REQ_DEVICE_DEL_CAMERA))
            {
                m_MedProvider.ChangeMediaStatus(ResObj.m_lstData, EVENT_TYPE.EVT_DEVICE_DISCONNECT);
            }
            // Only a real disconnect, not a camera deletion, also raises EVT_DEVICE_DISCONNECT to
            // the media and NVR master managers.
            if (ResObj.m_nCommand == REQ_TYPE.REQ_SET_STRG_UPDATE &&
                ResObj.m_nSubCommand == SUB_REQ_TYPE.SUB_REQ_DEVICE_DISCONNECT)
            {
                List<MAN_TYPE> lstMan = new List<MAN_TYPE>();
                lstMan.Add(MAN_TYPE.MAN_TYPE_MEDIA);
                lstMan.Add(MAN_TYPE.MAN_TYPE_NVR_MASTER);
                EventObj event_msg = new EventObj();
                event_msg.m_nCommand = EVENT_TYPE.EVT_DEVICE_DISCONNECT;
                // Only the first data item goes into the event, and an empty data list throws
                // ArgumentOutOfRangeException here.
                event_msg.m_lstData.Add(ResObj.m_lstData[0]);
                OnEventEx(event_msg, lstMan);
            }

            return nRetResponse;
        }

        protected int Res_SendEmail(RequestObj ResObj)
        {
            // Passes the response to the email consumer through m_queEmail, which is shared with
            // the thread that waits on m_hEmailEvent.
            Monitor.Enter(m_queEmail);
            // When more than 64 items are queued, the oldest is dropped before the new one is
            // added. With 65 queued, one is removed and one is added, so the queue holds at most
            // 65 after this call.
            if (m_queEmail.Count > 64)
            {
                m_queEmail.Dequeue();
            }
            m_queEmail.Enqueue(ResObj);

            // The signal is raised while the queue lock is still held, so a woken consumer finds
            // the new item once it gets the lock. The method always returns 0.
            m_hEmailEvent.Set();
            Monitor.Exit(m_queEmail);

            return 0;
        }
        
        protected int Res_ManualRecord(RequestObj ResObj)
        {
            // When no disk is left for continuous recording, the UI gets a disk-usage event whose
            // parameter is the index of the record's current disk. The response is still forwarded
            // afterwards.
            if (ResObj.m_nResCode == RES_CODE.RES_CODE_NO_DISK_FOR_CONT_RECORDING)
            {
                Record pRecord = (Record)ResObj.m_lstData[0];

                EventObj event_msg = new EventObj();
                event_msg.m_nCommand = EVENT_TYPE.EVT_DISK_USAGE_CHANGED;
                event_msg.m_nUID = 0;
                event_msg.m_nParam = (int)(pRecord.m_CurrRecDisk);

                List<MAN_TYPE> lstMan = new List<MAN_TYPE>();
                lstMan.Add(MAN_TYPE.MAN_TYPE_UI);
                OnEventEx(event_msg, lstMan);

            }
            
            return OnResponseEx(ResObj);
        }

        
        protected int Res2_VideoInfo(RequestObj ResObj)
        {
            // m_nParam is the key of the pending collection: a request's m_nSeqID for request
            // entries, or an event's m_nUID for event entries (Evt_DeviceConnect stores the event
            // UID here). Zero means no collection, so nothing happens. The method always returns
            // 0.
            int nSeq = ResObj.m_nParam;

            if (nSeq != 0)
            {
                VideoGetInfo pVideoGetInfo = (VideoGetInfo)ResObj.m_lstData[0];

                NVRUtil.OutputDebugString(LOG_LEVEL.LOG_INFO, this, Utility.NiwFormat("[StrgSystemMan - GetVideoList] 2-1) get videoInfo  seq[{0}] videoUID[{1}]", nSeq, pVideoGetInfo.m_nUID));

                VideoListTimeInfo pVideoListTimeInfo = null;
                RequestObj pReqObj = null;
                EventObj pEventObj = null;

                // The list lock is held only while searching, and the first entry whose key
                // matches wins.
                Monitor.Enter(m_lstVideoListRequest);

                foreach (VideoListTimeInfo item in m_lstVideoListRequest)
                {
                    if (item.m_nObjType == BASE_OBJ_TYPE.BASE_OBJ_TYPE_REQUEST)
                    {
                        if (item.m_ReqObj.m_nSeqID == nSeq)
                        {
                            pVideoListTimeInfo = item;
                            pReqObj = item.m_ReqObj;
                            break;
                        }
                    }
                    else
                    {
                        if (item.m_EvtObj.m_nUID == nSeq)
                        {
                            pVideoListTimeInfo = item;
                            pEventObj = item.m_EvtObj;
                            break;
                        }
                    }
                }

                Monitor.Exit(m_lstVideoListRequest);

                // If no entry matches, for example because it was already completed and removed,
                // the answer is dropped.
                if (pVideoListTimeInfo != null)
                {
                    // Locking the entry itself keeps concurrent answers for the same collection
                    // from interleaving the marking and the completeness check.
                    Monitor.Enter(pVideoListTimeInfo);

                    bool bComplete = true;
                    if (pVideoListTimeInfo.m_nObjType == BASE_OBJ_TYPE.BASE_OBJ_TYPE_REQUEST)
                    {
                        // The first Video whose UID matches gets the answered VideoGetInfo object,
                        // flagged as got, in place of its own.
                        foreach (BaseObj obj in pReqObj.m_lstData)
                        {
                            if (obj.GetType() == typeof(Video))
                            {
                                Video pVideo = (Video)obj;
                                VideoGetInfo pVideoGetInfo_update = (VideoGetInfo)ResObj.m_lstData[0];
                                if (pVideo.m_nUID == pVideoGetInfo_update.m_nUID)
                                {
                                    pVideoGetInfo_update.m_bGet = true;
                                    pVideo.m_VideoGetInfo = pVideoGetInfo_update;

                                    NVRUtil.OutputDebugString(LOG_LEVEL.LOG_INFO, this, Utility.NiwFormat("[StrgSystemMan - GetVideoList] 2-2) get videoInfo for Request  seq[{0}] camUID[{1}] videoUID[{2}]", pReqObj.m_nSeqID, pVideo.m_nParentPID, pVideo.m_nUID));
                                    break;
                                }
                            }
                        }

                        // A single Video whose info is not yet got keeps the collection pending,
                        // and non-Video items are ignored. Example: an event with three Videos,
                        // one already loaded, needs two answers. After the first, one flag is
                        // still false; after the second, all are true.
                        bComplete = true;
                        foreach (BaseObj obj in pReqObj.m_lstData)
                        {
                            if (obj.GetType() == typeof(Video))
                            {
                                Video pVideo = (Video)obj;
                                if (!pVideo.m_VideoGetInfo.m_bGet)
                                {
                                    bComplete = false;
                                    break;
                                }
                            }
                        }

                    }
                    else
                    {
                        // This is the same marking and completeness check as the request branch,
                        // applied to the event's data list.
                        foreach (BaseObj obj in pEventObj.m_lstData)
                        {
                            if (obj.GetType() == typeof(Video))
                            {
                                Video pVideo = (Video)obj;

                                VideoGetInfo pVideoGetInfo_update = (VideoGetInfo)ResObj.m_lstData[0];
                                if (pVideo.m_nUID == pVideoGetInfo_update.m_nUID)
                                {
                                    pVideoGetInfo_update.m_bGet = true;
                                    pVideo.m_VideoGetInfo = pVideoGetInfo_update;
                                    NVRUtil.OutputDebugString(LOG_LEVEL.LOG_INFO, this, Utility.NiwFormat("[StrgSystemMan - GetVideoList] 2-2) get videoInfo for Event uid[{0}] camUID[{1}] videoUID[{2}]", pEventObj.m_nUID, pVideo.m_nParentPID, pVideo.m_nUID));
                                    break;
                                }
                            }
                        }

                        bComplete = true;
                        foreach (BaseObj obj in pEventObj.m_lstData)
                        {
                            if (obj.GetType() == typeof(Video))
                            {
                                Video pVideo = (Video)obj;
                                if (!pVideo.m_VideoGetInfo.m_bGet)
                                {
                                    bComplete = false;
                                    break;
                                }
                            }
                        }
                    }

                    Monitor.Exit(pVideoListTimeInfo);

                    // Removing the entry under the list lock before sending means later answers
                    // with the same key find nothing and are dropped.
                    if (bComplete)
                    {
                        Monitor.Enter(m_lstVideoListRequest);
                        m_lstVideoListRequest.Remove(pVideoListTimeInfo);
                        Monitor.Exit(m_lstVideoListRequest);

                        if (pVideoListTimeInfo.m_nObjType == BASE_OBJ_TYPE.BASE_OBJ_TYPE_REQUEST)
                        {
                            NVRUtil.OutputDebugString(LOG_LEVEL.LOG_INFO, this, Utility.NiwFormat("[StrgSystemMan - GetVideoList] 3) response to master seq[{0}]", pReqObj.m_nSeqID));
                            // A request entry is answered through OnResponse with m_bSyncResponse
                            // set. An event entry is sent to all managers through OnEventEx with a
                            // null list.
                            pReqObj.m_bSyncResponse = true;
                            OnResponse(pReqObj);
                        }
                        else
                        {
                            NVRUtil.OutputDebugString(LOG_LEVEL.LOG_INFO, this, Utility.NiwFormat("[StrgSystemMan - GetVideoList] 3) event to master uid[{0}]", pEventObj.m_nUID));
                            OnEventEx(pEventObj, null);
                        }
                    }
                }

            }

            return 0;
        }

        protected int Res_GetOverlapTrackNum(RequestObj ResObj)
        {
            // m_nParam holds the command that asked for the overlap track, and m_nParam2 holds the
            // track number, with -1 meaning not found.
            if (ResObj.m_nParam2 != -1)
            {
                switch (ResObj.m_nParam)
                {
                    case (int)REQ_TYPE.REQ_ADD_BOOKMARK:
                        {
                            Bookmark bookmark = (Bookmark)(ResObj.m_lstData[0]);
                            // Casting a null item gives null, so only a missing object skips the
                            // assignment. An item of another type throws.
                            if (bookmark != null)
                            {
                                bookmark.m_nOverlapTrackID = ResObj.m_nParam2;
                            }

                            // The original command is restored with SUB_REQ_ACK_RECOVERY, and
                            // m_nParam2 is reset to -1 before the bookmark handler is re-entered
                            // with the same object.
                            ResObj.m_nCommand = REQ_TYPE.REQ_ADD_BOOKMARK;
                            ResObj.m_nSubCommand = SUB_REQ_TYPE.SUB_REQ_ACK_RECOVERY;
                            ResObj.m_nParam2 = -1;

                            return Req_AddBookmark(ResObj);
                        }
                    case (int)REQ_TYPE.REQ_SEL_BOOKMARK:
                        {
                            BookmarkQuery bookmarkQuery = (BookmarkQuery)(ResObj.m_lstData[0]);
                            if (bookmarkQuery != null)
                            {
                                bookmarkQuery.m_nOverlapTrackID = ResObj.m_nParam2;
                            }

                            ResObj.m_nCommand = REQ_TYPE.REQ_SEL_BOOKMARK;
                            ResObj.m_nSubCommand = SUB_REQ_TYPE.SUB_REQ_ACK_RECOVERY;
                            ResObj.m_nParam2 = -1;

                            return Req_SelectBookmark(ResObj);
                        }
                    // For video info the response is forwarded unchanged. Any other m_nParam value
                    // sends nothing and returns 0.
                    case (int)REQ_TYPE.REQ_VIDEO_GET_INFO:
                        OnResponseEx(ResObj);
                        break;

                }
            }
            else
            {
                // A track of -1 is reported to the requester as a not-existing UID.
                ResObj.m_nResCode = RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;
                return OnResponseEx(ResObj);
            }

            return 0;
        }

        protected int Res_GetRecordStatus(RequestObj ResObj)
        {
            // The bookmark add continues only when the original command was an add and m_nParam2
            // is 1. Every other case is answered with a not-existing-UID error.
            if (ResObj.m_nParam == (int)REQ_TYPE.REQ_ADD_BOOKMARK)
            {
                if (ResObj.m_nParam2 == 1)
                {
                    ResObj.m_nCommand = REQ_TYPE.REQ_ADD_BOOKMARK;
                    ResObj.m_nSubCommand = SUB_REQ_TYPE.SUB_REQ_ACK_RECOVERY;
                    return Req_AddBookmark(ResObj);
                }
                else
                {
                    ResObj.m_nResCode = RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;
                    return OnResponseEx(ResObj);
                }

            }
            else
            {
                ResObj.m_nResCode = RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;
                return OnResponseEx(ResObj);
            }
        }

        protected int Res_AddBookmark(RequestObj ResObj)
        {
            // Responses whose m_nParam is not an add-bookmark command return 0 without any
            // response.
            if (ResObj.m_nParam == (int)REQ_TYPE.REQ_ADD_BOOKMARK)
            {
                if (ResObj.m_nResCode != RES_CODE.RES_CODE_SUCCESS)
                {
                    // On failure the same object is rewritten to REQ_DEL_BOOKMARK and deleted, so
                    // the response sent next carries the delete command, not the add.
                    ResObj.m_nCommand = REQ_TYPE.REQ_DEL_BOOKMARK;
                    Req_DeleteBookmark(ResObj);
                }
                
                return OnResponseEx(ResObj);
            }

            return 0;
        }

        protected int Res_DeleteBookmark(RequestObj ResObj)
        {
            // The bookmark is removed from m_ObjCenter before the response goes out.
            m_ObjCenter.DeleteBookmark(ResObj);
            return OnResponseEx(ResObj);
        }

        protected int Res_TimeSyncSet(RequestObj ResObj)
        {
            // Only logs the time-sync result at level 3, then returns 0.
            NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[RES] CMD[{0}][{1}],SEQ[{2}],StrgUID[{3}] : RES[{4}]",
                ResObj.m_nCommand, ResObj.m_nSubCommand, ResObj.m_nSeqID, ResObj.m_nStorageUID, ResObj.m_nResCode));

            return 0;
        }

        /// <summary>
        /// Works out each disk's write bandwidth from the active cameras on it, marks overloaded
        /// disks, and publishes a snapshot for waiters. A failed result only opens the gate for the
        /// next request.
        /// </summary>
        protected int Res2_StorageDiskAlloc(RequestObj ResObj)
        {
            if (ResObj.m_nResCode == RES_CODE.RES_CODE_SUCCESS)
            {
                // A null first item returns -1 without storing a snapshot or setting
                // m_DiskAllocManualResetEvent.
                StorageServer pStrgServer = (StorageServer)ResObj.m_lstData[0];
                if (pStrgServer == null)
                    return -1;

                // Disks named in this SCSI drive list are never struck through, whatever their
                // bandwidth.
                List<String> lstDrive = MSLib.Units.NVRUtil.GetCurrentSCSIDrive();
                
                // m_arrActivatedCamUID and m_arrActivatedCamBitrate are read as parallel arrays by
                // index. UID 0, unknown cameras and cameras with no resolvable disk name are
                // skipped.
                for (int i = 0; i < pStrgServer.m_arrActivatedCamUID.Length; i++)
                {
                    uint nCamUID = pStrgServer.m_arrActivatedCamUID[i];
                    if(nCamUID == 0)
                        continue;
                    Camera pCamera = (Camera)m_ObjCenter.GetUnitWithUID(nCamUID);
                    if (pCamera == null)
                        continue;
                    
                    string strDiskDrive = Utility.ConvertDriveIndexToDiskName(pCamera.m_Record.m_CurrRecDisk);
                    if (strDiskDrive == "")
                        continue;

                    foreach (DiskInfo item in pStrgServer.m_lstDiskInfo)
                    {
                        // The match is by substring, so every disk whose name contains the drive
                        // string gets this camera's bitrate.
                        if (item.m_strName.Contains(strDiskDrive))
                        {
                            // Bitrate in bps is divided by 1000 with integer division and added to
                            // the existing value. Cameras at 4,000,000 and 2,500,000 bps on one
                            // disk add 4000 + 2500 = 6500 kbps to whatever m_nWriteBandwidth
                            // already held.
                            item.m_nWriteBandwidth = pStrgServer.m_arrActivatedCamBitrate[i] / 1000 + item.m_nWriteBandwidth;
                            NVRUtil.OutputDebugString(5, this, string.Format("Update disk writebandwidth  Disk Name[{0}]  Disk WriteBandwidth[{1} kbps] <= Camera Name[{2}] UID[{3}] Camera Bandwidth[{4} bps]", item.m_strName, item.m_nWriteBandwidth, pCamera.m_strName, pCamera.m_nUID, pStrgServer.m_arrActivatedCamBitrate[i]));
                        }
                    }
                }

                foreach(DiskInfo disk in pStrgServer.m_lstDiskInfo)
                {
                    // A disk is struck only if it is not a current SCSI drive and its bandwidth
                    // exceeds the limit. Every other disk is reset to OPTION_NONE, which clears
                    // earlier strikes.
                    if (!lstDrive.Contains(disk.m_strName) && IsWriteBandwidthExceed(disk.m_nWriteBandwidth))
                    {
                        disk.m_nDisplayOption = DISPLAY_OPTION.OPTION_STRIKE;
                    }
                    else
                    {
                        disk.m_nDisplayOption =	DISPLAY_OPTION.OPTION_NONE;
                    }
                }
                
                // Waiters get a copy stored with the tick it was taken, and the event is set only
                // after both are stored, so a woken waiter sees the new snapshot.
                m_StrgServerForDiskAllocInfo = (StorageServer)pStrgServer.Copy();
                m_LastDiskAllocInfoTick = Win32API.GetTickCount();

                m_DiskAllocManualResetEvent.Set();

            }
            else
            {
                // On failure the previous snapshot and tick are kept, and waiters are only
                // released.
                m_DiskAllocManualResetEvent.Set();
            }
            return 0;
        }

        protected int Evt_DeviceConnect(EventObj EvtObj)
        {
            // Stores each unit in m_ObjCenter and informs the media provider before the video-info
            // requests go out.
            foreach (Unit pUnit in EvtObj.m_lstData)
            {
                m_ObjCenter.UpdateObject(pUnit);
            }

            m_MedProvider.Evt_DeviceConnect(EvtObj);


            Thread.Sleep(200);


            #region GetVideoList

            // The event is not forwarded here; Res2_VideoInfo sends it once every Video in it has
            // info.
            BaseObj[] arrObj = new BaseObj[EvtObj.m_lstData.Count];
            EvtObj.m_lstData.CopyTo(arrObj);

            // The entry is added before any request is sent, so an answer that arrives at once can
            // already find it.
            Monitor.Enter(m_lstVideoListRequest);

            VideoListTimeInfo pVideoListTimeInfo = new VideoListTimeInfo();
            pVideoListTimeInfo.m_nObjType = BASE_OBJ_TYPE.BASE_OBJ_TYPE_EVENT;
            pVideoListTimeInfo.m_EvtObj = EvtObj;
            m_lstVideoListRequest.Add(pVideoListTimeInfo);

            Monitor.Exit(m_lstVideoListRequest);

            NVRUtil.OutputDebugString(LOG_LEVEL.LOG_INFO, this, Utility.NiwFormat("[StrgSystemMan - GetVideoList] 0) request to MediaMan for Event  uid[{0}]", EvtObj.m_nUID));

            for (int i = 0; i < arrObj.Length; i++)
            {
                Unit pUnit = (Unit)arrObj[i];
                // The exact type check skips any type derived from Video as well as non-video
                // units.
                if (pUnit.GetType() != typeof(Video))
                    continue;

                Video pVideo = (Video)pUnit;

                #region GetVideoInfo

                // If the loaded bit is not set, a request goes to the media manager keyed by the
                // event UID in m_nParam. The video's own VideoGetInfo is sent, holding the video
                // UID and m_bGet set to false, so Res2_VideoInfo can match the answer.
                if ((pVideo.m_nStatus & (int)VIDEO_STATUS.VIDEO_STATUS_LOADED) != (int)VIDEO_STATUS.VIDEO_STATUS_LOADED)
                {

                    RequestObj pRequestObjG = new RequestObj();
                    pRequestObjG.m_nCommand = REQ_TYPE.REQ_VIDEO_GET_INFO;
                    pRequestObjG.m_nSubCommand = SUB_REQ_TYPE.SUB_REQ_VIDEO_GET_INFO_FOR_EVENT;
                    pRequestObjG.m_nParam = (int)EvtObj.m_nUID;
                    pRequestObjG.m_nSeqID = GetNextSeqID();

                    pVideo.m_VideoGetInfo.m_nUID = pVideo.m_nUID;
                    pVideo.m_VideoGetInfo.m_bGet = false;
                    pRequestObjG.m_lstData.Add(pVideo.m_VideoGetInfo);
                    RequestEx(pRequestObjG, MAN_TYPE.MAN_TYPE_MEDIA);

                    NVRUtil.OutputDebugString(LOG_LEVEL.LOG_INFO, this, Utility.NiwFormat("[StrgSystemMan - GetVideoList] 1) request to MediaMan for Event  uid[{0}] videoUID[{1}]", EvtObj.m_nUID, pVideo.m_nUID));
                }
                else
                {
                    // A video that is already loaded counts as got, so it never holds the
                    // collection open.
                    pVideo.m_VideoGetInfo.m_bGet = true;
                }

                #endregion
            }

            #endregion


            return 0;
        }

        protected int Evt_DeviceDisConnect(EventObj EvtObj)
        {
            // Unlike a connect, the disconnect event goes to all managers at once after
            // m_ObjCenter and the media provider are updated.
            foreach (Unit pUnit in EvtObj.m_lstData)
            {
                m_ObjCenter.UpdateObject(pUnit);
            }

            m_MedProvider.Evt_DeviceDisConnect(EvtObj);

            return OnEventEx(EvtObj, null);
        }
        
        protected int Evt_MotionDetect(EventObj EvtObj)
        {
            // Forwards a motion event at most once per discard window for each camera.
            Unit pUnit = m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID);

            StorageServer pStrgServer = null;

                // The local storage server is created through GetSystemInfo and added if missing.
                // This happens before the UID checks, so even a rejected event can create it.
                pStrgServer = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

                if (pStrgServer == null)
                {
                    pStrgServer = new StorageServer();
                    GetSystemInfo(ref pStrgServer);
                    m_ObjCenter.AddObject(pStrgServer);
                }

            // Unknown UIDs, non-camera units, inactive cameras and cameras with video off return
            // an error code instead of forwarding.
            if (pUnit == null) return (int)RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;
            if (pUnit.GetType() != typeof(Camera)) return (int)RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;

            Camera pCamera = (Camera)pUnit;
            if (pCamera.m_bActivated == 0)
                return (int)RES_CODE.RES_CODE_ERROR_NOT_ACTIVATED_CAM;

            if (pCamera.m_bVideoOn == 0)
                return (int)RES_CODE.RES_CODE_ERROR_VIDEO_OFF;

            ObjectStatus pStatus = m_ObjCenter.GetObjectStatus(pCamera.m_nUID);
            // A camera with no status record is never forwarded, and the method returns success.
            if (pStatus != null)
            {
                uint nCurTick = Win32API.GetTickCount();
                // m_nEventDiscardDuration is in seconds and is compared in milliseconds. With a
                // duration of 5, events at ticks 10000, 13000 and 15000 are forwarded, dropped
                // (3000 < 5000) and forwarded (5000 >= 5000).
                if (Win32API.GetTickDiff(pStatus.m_nMotionEventTime, nCurTick) >= pStrgServer.m_SystemCfg.m_nEventDiscardDuration * 1000)
                {
                    if (m_bDispEventLog)
                    {
                        DateTime cvtTime = EvtObj.m_tEvent.ToLocalTime();
                        NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]", EvtObj.m_nCommand, EvtObj.m_nSubCommand, EvtObj.m_nUID, EvtObj.m_nParam, cvtTime));
                    }

                    // The timestamp moves only when an event is forwarded, so dropped events do
                    // not extend the window.
                    pStatus.m_nMotionEventTime = nCurTick;
                    m_ObjCenter.UpdateObjectStatus(pStatus);

                    return OnEventEx(EvtObj, null);
                }
            }

            return (int)RES_CODE.RES_CODE_SUCCESS;
        }

        protected int Evt_AudioDetect(EventObj EvtObj)
        {
            // Uses the same checks and throttle as Evt_MotionDetect, but with its own audio
            // timestamp, so motion events never suppress audio events.
            Unit pUnit = m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID);

            StorageServer pStrgServer = null;

            pStrgServer = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            if (pStrgServer == null)
            {
                pStrgServer = new StorageServer();
                GetSystemInfo(ref pStrgServer);
                m_ObjCenter.AddObject(pStrgServer);
            }

            if (pUnit == null) return (int)RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;
            if (pUnit.GetType() != typeof(Camera)) return (int)RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;

            Camera pCamera = (Camera)pUnit;
            if (pCamera.m_bActivated == 0)
                return (int)RES_CODE.RES_CODE_ERROR_NOT_ACTIVATED_CAM;

            if (pCamera.m_bVideoOn == 0)
                return (int)RES_CODE.RES_CODE_ERROR_VIDEO_OFF;

            ObjectStatus pStatus = m_ObjCenter.GetObjectStatus(pCamera.m_nUID);
            if (pStatus != null)
            {
                uint nCurTick = Win32API.GetTickCount();
                // The window is measured from the last forwarded audio event for this camera.
                if (Win32API.GetTickDiff(pStatus.m_nAudioDetectionTime, nCurTick) >= pStrgServer.m_SystemCfg.m_nEventDiscardDuration * 1000)
                {
                    if (m_bDispEventLog)
                    {
                        DateTime cvtTime = EvtObj.m_tEvent.ToLocalTime();
                        NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]", EvtObj.m_nCommand, EvtObj.m_nSubCommand, EvtObj.m_nUID, EvtObj.m_nParam, cvtTime));
                    }

                    pStatus.m_nAudioDetectionTime = nCurTick;
                    m_ObjCenter.UpdateObjectStatus(pStatus);

                    return OnEventEx(EvtObj, null);
                }
            }

            return (int)RES_CODE.RES_CODE_SUCCESS;
        }
        protected int Evt_FaceDetect(EventObj EvtObj)
        {
            // Uses the same checks and throttle as Evt_MotionDetect, with a separate
            // face-detection timestamp.
            Unit pUnit = m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID);

            StorageServer pStrgServer = null;

            pStrgServer = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            if (pStrgServer == null)
            {
                pStrgServer = new StorageServer();
                GetSystemInfo(ref pStrgServer);
                m_ObjCenter.AddObject(pStrgServer);
            }

            if (pUnit == null) return (int)RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;
            if (pUnit.GetType() != typeof(Camera)) return (int)RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;

            Camera pCamera = (Camera)pUnit;
            if (pCamera.m_bActivated == 0)
                return (int)RES_CODE.RES_CODE_ERROR_NOT_ACTIVATED_CAM;

            if (pCamera.m_bVideoOn == 0)
                return (int)RES_CODE.RES_CODE_ERROR_VIDEO_OFF;

            ObjectStatus pStatus = m_ObjCenter.GetObjectStatus(pCamera.m_nUID);
            if (pStatus != null)
            {
                uint nCurTick = Win32API.GetTickCount();
                // Only a forwarded face event resets this camera's face-detection window.
                if (Win32API.GetTickDiff(pStatus.m_nFaceDetectionOccurEventTime, nCurTick) >= pStrgServer.m_SystemCfg.m_nEventDiscardDuration * 1000)
                {
                    if (m_bDispEventLog)
                    {
                        DateTime cvtTime = EvtObj.m_tEvent.ToLocalTime();
                        NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]", EvtObj.m_nCommand, EvtObj.m_nSubCommand, EvtObj.m_nUID, EvtObj.m_nParam, cvtTime));
                    }

                    pStatus.m_nFaceDetectionOccurEventTime = nCurTick;
                    m_ObjCenter.UpdateObjectStatus(pStatus);

                    return OnEventEx(EvtObj, null);
                }
            }

            return (int)RES_CODE.RES_CODE_SUCCESS;
        }

        protected int Evt_Defocused(EventObj EvtObj)
        {
            // Uses the same checks and throttle as Evt_MotionDetect, with a separate defocus
            // timestamp.
            Unit pUnit = m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID);

            StorageServer pStrgServer = null;

            pStrgServer = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            if (pStrgServer == null)
            {
                pStrgServer = new StorageServer();
                GetSystemInfo(ref pStrgServer);
                m_ObjCenter.AddObject(pStrgServer);
            }

            if (pUnit == null) return (int)RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;
            if (pUnit.GetType() != typeof(Camera)) return (int)RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID;

            Camera pCamera = (Camera)pUnit;
            if (pCamera.m_bActivated == 0)
                return (int)RES_CODE.RES_CODE_ERROR_NOT_ACTIVATED_CAM;

            if (pCamera.m_bVideoOn == 0)
                return (int)RES_CODE.RES_CODE_ERROR_VIDEO_OFF;

            ObjectStatus pStatus = m_ObjCenter.GetObjectStatus(pCamera.m_nUID);
            if (pStatus != null)
            {
                uint nCurTick = Win32API.GetTickCount();
                // Only a forwarded defocus event resets this camera's defocus window.
                if (Win32API.GetTickDiff(pStatus.m_nDefocusedEventTime, nCurTick) >= pStrgServer.m_SystemCfg.m_nEventDiscardDuration * 1000)
                {
                    if (m_bDispEventLog)
                    {
                        DateTime cvtTime = EvtObj.m_tEvent.ToLocalTime();
                        NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]", EvtObj.m_nCommand, EvtObj.m_nSubCommand, EvtObj.m_nUID, EvtObj.m_nParam, cvtTime));
                    }

                    pStatus.m_nDefocusedEventTime = nCurTick;
                    m_ObjCenter.UpdateObjectStatus(pStatus);

                    return OnEventEx(EvtObj, null);
                }
            }

            return (int)RES_CODE.RES_CODE_SUCCESS;
        }
    }


}
