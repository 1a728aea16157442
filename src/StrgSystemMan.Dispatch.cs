/*
 * Routes everything sibling managers send to this storage system manager. Requests go by command
 * to the Req_ and Req2_ handlers or are forwarded with RequestEx. Answers go to the Res_ handlers
 * or to the media provider, events go to the Evt_ handlers, and media goes to m_MedProvider. The
 * rest of this part fills a StorageServer with this machine's NIC and disk data, starts the
 * named-pipe listener whose messages NiwPipe_OnReceive handles, and walks the shared SNMP-failure
 * device list. Every access to m_lstSnmpFailedDevice here locks that list, as
 * GetDeviceFromSnmpFailList also does, so walking, removing and searching never interleave.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using CommonLib.IManager;

using PipeLibrary;

namespace DllStrgSystemMan
{
    public partial class StrgSystemMan : BaseMan
    {
        /// <summary>
        /// Set by ConnectToRecord to the thread NiwPipe.Listen returns; while it is non-null, later
        /// calls start no second listener.
        /// </summary>
        Thread m_RecordPipeThread;

        #region << Dispatch >>
        /// <summary>
        /// A request from a sibling manager, routed by command (and sub command for UPDATE). The
        /// handler's result is returned; an unknown command gives -1.
        /// </summary>
        public override int Request(RequestObj ReqObj)
        {
            // Each case returns its handler's code directly, so the caller sees handler failures
            // unchanged; a command no case names falls through to the final -1.
            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.SERVICE_START: return Req_ServiceStart(ReqObj);
                case REQ_TYPE.SERVICE_STOP: return Req_ServiceStop(ReqObj);
                case REQ_TYPE.SERVICE_RESTART:
                // A database restore is handled exactly like a service restart, by the same
                // handler.
                case REQ_TYPE.DB_RESTORE: return Req_ServiceRestart(ReqObj);
                case REQ_TYPE.SYSTEM_INIT: return Req_SystemInit(ReqObj);
                case REQ_TYPE.SYSTEM_RESTART: return Req_SystemRestart(ReqObj);
                case REQ_TYPE.SYSTEM_SHUTDOWN: return Req_SystemShutDown(ReqObj);
                case REQ_TYPE.STORAGE_CONNECT: return Req_StorageConnect(ReqObj);
                case REQ_TYPE.STORAGE_DISCONNECT:
                // DELETE shares the storage disconnect handler.
                case REQ_TYPE.DELETE: return Req_StorageDisConnect(ReqObj);
                case REQ_TYPE.REQ_DEVICE_CONNECT: return Req_DeviceConnect(ReqObj);
                case REQ_TYPE.REQ_ADD_OBJECT: return Req_AddObject(ReqObj);
                // A device update for the recording manager; its answer runs Res_DeviceDisConnect.
                case REQ_TYPE.REQ_SET_STRG_UPDATE: return RequestEx(ReqObj, MAN_TYPE.STORAGE);
                case REQ_TYPE.REQ_DELETE_OBJECT: return Req_DeleteObject(ReqObj);
                case REQ_TYPE.CLIENT_LOGIN: return Req_ClientLogin(ReqObj);
                case REQ_TYPE.WINDOWS_LOGON: return Req_WindowsLogon(ReqObj);
                case REQ_TYPE.REQ_GET_OBJECT:
                    // Only the disk allocation query is accepted, and it is queued with
                    // PushRequestWait; any other sub command is refused with -1. An answer
                    // carrying REQ_GET_OBJECT reaches Response, which runs Res2_StorageDiskAlloc
                    // before passing it on.
                    if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.GET_DiskAlloc_Info)
                        return PushRequestWait(ReqObj);
                    return -1;
                case REQ_TYPE.REQUEST_MEDIA_OPEN1: return Req_MediaOpen(ReqObj);
                case REQ_TYPE.REQUEST_MEDIA_CLOSE1: return Req_MediaClose(ReqObj);
                case REQ_TYPE.MEDIA_CONTROL: return Req_MediaControl(ReqObj);
                case REQ_TYPE.MEDIA_TALK: return Req_MediaTalk(ReqObj);
                case REQ_TYPE.MANUAL_RECORD: return Req_ManualRecord(ReqObj);
                case REQ_TYPE.SW_UPLOAD: return Req_SwUpload(ReqObj);
                case REQ_TYPE.CONFIG_IMPORT: return Req_ConfigImport(ReqObj);
                case REQ_TYPE.CONFIG_EXPORT: return Req_ConfigExport(ReqObj);
                case REQ_TYPE.HEARTBEAT: return Req_HeartBeat(ReqObj);
                // The alarm preset request CheckAlarmPreset sends to this manager.
                case REQ_TYPE.PTZ_CTRL: return RequestEx(ReqObj, MAN_TYPE.MAN_CODEC);
                case REQ_TYPE.SEND_EMAIL: return Req_SendEmail(ReqObj);
                case REQ_TYPE.EMAIL_TEST: return Req_EmailTest(ReqObj);
                case REQ_TYPE.GET_INTERNET_TIME: return Req_GetInternetTime(ReqObj);
                case REQ_TYPE.DDNS_TEST: return Req_DdnsTest(ReqObj);
                case REQ_TYPE.REQ_ADD_BOOKMARK: return Req_AddBookmark(ReqObj);
                case REQ_TYPE.REQ_BOOKMARK_UPDATE: return Req_UpdateBookmark(ReqObj);
                case REQ_TYPE.REQ_BOOKMARK_DEL: return Req_DeleteBookmark(ReqObj);
                case REQ_TYPE.REQ_SEL_BOOKMARK: return Req_SelectBookmark(ReqObj);
                case REQ_TYPE.BOOKMARK_CAMERA_OID: return Req_UpdateBookmarkCameraOID(ReqObj);
                // The request object is not passed on, because this handler takes no arguments.
                case REQ_TYPE.EVIDENCE_LOCKING: return Req_AddEvidenceLockingList();
                case REQ_TYPE.ARB_SELECT: return Req_GetARBFromDB(ReqObj);
                case REQ_TYPE.ARB_INSERT: return Req_AddARBFromDB(ReqObj);
                case REQ_TYPE.ARB_UPDATE: return Req_UpdateARBFromDB(ReqObj);
                case REQ_TYPE.ARB_DELETE: return Req_DeleteARBFromDB(ReqObj);
                case REQ_TYPE.NETWORK_DISK_CREATE: return Req_CreateNetworkDisk(ReqObj);
                case REQ_TYPE.NETWORK_DISK_UPDATE: return Req_UpdateNetworkDisk(ReqObj);
                case REQ_TYPE.NETWORK_DISK_DELETE: return Req_DeleteNetworkDisk(ReqObj);
                case REQ_TYPE.UPDATE:
                    // UPDATE is split once more by sub command; a sub command with no case here
                    // returns -1 without reaching any handler.
                    switch (ReqObj.m_nSubCommand)
                    {
                        case SUB_REQ_TYPE.SYSTEM_SETTING: return Req2_SystemSetting(ReqObj);
                        case SUB_REQ_TYPE.STORAGE_DISK_ALLOC: return Req2_StorageDiskAlloc(ReqObj);
                        case SUB_REQ_TYPE.STORAGE_RECORD: return Req2_StorageRecord(ReqObj);
                        case SUB_REQ_TYPE.STORAGE_BACKUP: return Req2_StorageBackupCommon(ReqObj);
                        case SUB_REQ_TYPE.STORAGE_SR_BACKUP: return Req2_StorageScheduleRemoteBackupCommon(ReqObj);
                        case SUB_REQ_TYPE.STORAGE_NETWORK: return Req2_StorageNetwork(ReqObj);
                        case SUB_REQ_TYPE.STORAGE_DDNS: return Req2_StorageDdns(ReqObj);
                        case SUB_REQ_TYPE.STORAGE_DISK_RECORD: return Req2_StorageDiskRecord(ReqObj);
                        case SUB_REQ_TYPE.CAMERA_ACTIVATE: return Req2_CameraActivate(ReqObj);
                        case SUB_REQ_TYPE.BACKUP_SCHEDULE: return Req2_BackupSchedule(ReqObj);
                        case SUB_REQ_TYPE.NTP_CLIENT_INFO: return Req2_StorageNTPClientInfo(ReqObj);
                        case SUB_REQ_TYPE.VA_CAMERA_LIST: return Req2_VACameraList(ReqObj);
                        case SUB_REQ_TYPE.DEVICE_MAC_ADDR: return Req2_DeviceMacAddr(ReqObj);
                        case SUB_REQ_TYPE.ARCHIVING_SCHEDULE: return Req2_UpdateArchivingSchedule(ReqObj);
                        case SUB_REQ_TYPE.VIDEO_INFO: return Req2_VideoInfo(ReqObj);
                    }
                    return -1;
            }
            return -1;
        }

        /// <summary>
        /// The answer to a request this manager sent. Answers no handler takes are passed on to
        /// whoever asked.
        /// </summary>
        public override int Response(RequestObj ResObj)
        {
            // Only the answers named below are consumed here; every other command falls through to
            // OnResponseEx after the switch.
            switch (ResObj.m_nCommand)
            {
                case REQ_TYPE.REQ_SET_STRG_UPDATE: return Res_DeviceDisConnect(ResObj);
                case REQ_TYPE.SEND_EMAIL: return Res_SendEmail(ResObj);
                case REQ_TYPE.MANUAL_RECORD: return Res_ManualRecord(ResObj);
                case REQ_TYPE.REQ_VIDEO_GET_INFO: return Res2_VideoInfo(ResObj);
                case REQ_TYPE.REQ_ADVANCED:
                    // Among advanced answers only the new bookmark search goes to
                    // Res_GetRecordStatus; every other sub command is read as an overlap-track
                    // answer, the same as SELECT.
                    if (ResObj.m_nSubCommand == SUB_REQ_TYPE.SUB_SRCH_BOOKMARK_NEW)
                        return Res_GetRecordStatus(ResObj);
                    return Res_GetOverlapTrackNum(ResObj);
                case REQ_TYPE.SELECT: return Res_GetOverlapTrackNum(ResObj);
                case REQ_TYPE.REQ_ADD_BOOKMARK: return Res_AddBookmark(ResObj);
                case REQ_TYPE.REQ_BOOKMARK_DEL: return Res_DeleteBookmark(ResObj);
                case REQ_TYPE.REQ_ACK_TIMESYNC: return Res_TimeSyncSet(ResObj);
                case REQ_TYPE.REQ_GET_OBJECT:
                    // The disk allocation data is applied first, and the same answer is then still
                    // passed on to the requester; the result of Res2_StorageDiskAlloc is
                    // discarded.
                    Res2_StorageDiskAlloc(ResObj);
                    return OnResponseEx(ResObj);
                // Media close and control answers are handled by m_MedProvider rather than by this
                // class.
                case REQ_TYPE.REQUEST_MEDIA_CLOSE1: return m_MedProvider.Res_MediaClose(ResObj);
                case REQ_TYPE.MEDIA_CONTROL: return m_MedProvider.Res_MediaControl(ResObj);
            }
            return OnResponseEx(ResObj);
        }

        public override int Event(EventObj EvtObj)
        {
            // Unlike Response, an event with no case here is not passed on; it returns -1.
            switch (EvtObj.m_nCommand)
            {
                case EVENT_TYPE.EVENT_DEVICE_CONNECT: return Evt_DeviceConnect(EvtObj);
                case EVENT_TYPE.EVENT_DEVICE_DISCONNECT: return Evt_DeviceDisConnect(EvtObj);
                case EVENT_TYPE.MOTION_DETECT: return Evt_MotionDetect(EvtObj);
                case EVENT_TYPE.AUDIO_DETECT: return Evt_AudioDetect(EvtObj);
                case EVENT_TYPE.FACE_DETECT: return Evt_FaceDetect(EvtObj);
                case EVENT_TYPE.DEFOCUS: return Evt_Defocused(EvtObj);
                case EVENT_TYPE.DIGITAL_AUTO_TRACKING: return Evt_DigitalAutoTracking(EvtObj);
                case EVENT_TYPE.DIGITAL_AUTO_TRACKING_END: return Evt_DigitalAutoTrackingEnd(EvtObj);
                case EVENT_TYPE.VIDEO_LOSS: return Evt_VideoLoss(EvtObj);
                case EVENT_TYPE.ALARM_IN: return Evt_AlarmIn(EvtObj);
                case EVENT_TYPE.ALARM_OUT: return Evt_AlarmOut(EvtObj);
                case EVENT_TYPE.INTELLIGENT_VIDEO: return Evt_IntelliVideo(EvtObj);
                // A time sync event becomes a time query for the unit the event names: the UID is
                // looked up in the object center, and the unit found, possibly null, is handed to
                // Req_TimeSyncGet.
                case EVENT_TYPE.TIME_SYNC: return Req_TimeSyncGet(m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID));
            }
            return -1;
        }

        public override int Media(MediaObj MedObj)
        {
            // All media traffic goes to the media provider, and its return value is this method's.
            return m_MedProvider.OnMedia(MedObj);
        }
        #endregion

        protected override void Dispose(bool bDisposing)
        {
            // Inputs are cleared only when bDisposing is true; with false nothing is released
            // here.
            if (bDisposing)
            {
                ClearInputs();
            }
        }

        /// <summary>
        /// Fills this machine's part of a storage server: the local UID and the machine name where
        /// none is set, the system network cards and the disks. Settings already held stay.
        /// </summary>
        public int GetSystemInfo(ref StorageServer storage)
        {
            // A UID of 0 counts as unset and is replaced with the local storage UID; a nonzero UID
            // is left as it is.
            if (storage.m_nUID == 0)
                storage.m_nUID = DEF_NETWORK.LOCAL_STORAGE_UID;
            if (string.IsNullOrEmpty(storage.m_strName))
                storage.m_strName = Environment.MachineName;

            // The NIC list is built fresh on each call and replaces the one in m_SystemCfg whole.
            // GetDiskInfo then fills the disks, and its code is the result.
            List<NicInfo> lstNicInfo = new List<NicInfo>();
            _SystemInfo.GetNicInfoList(ref lstNicInfo);
            storage.m_SystemCfg.m_lstNicInfo = lstNicInfo;

            return GetDiskInfo(ref storage);
        }

        /// <summary>
        /// Listens on this manager's named pipe; every message goes to NiwPipe_OnReceive.
        /// </summary>
        public int ConnectToRecord()
        {
            if (m_RecordPipeThread == null)
            {
                // The pipe name is m_nManType as text, so a sender must use that same name. 0 is
                // returned whether or not a listener was already running.
                m_RecordPipeThread = NiwPipe.Listen(m_nManType.ToString(), NiwPipe_OnReceive);
            }
            return 0;
        }

        public bool IsWriteBandwidthExceed(uint nWriteBandwidth)
        {
            // The comparison is strict: a bandwidth exactly at DISK_WRITE_BANDWIDTH_LIMIT does not
            // count as over it.
            return nWriteBandwidth > DEF_NETWORK.DISK_WRITE_BANDWIDTH_LIMIT;
        }

        #region SnmpFailList
        protected bool IsExistDeviceFromSnmpFailList(int nUID)
        {
            // True when the locked linear search in GetDeviceFromSnmpFailList finds the UID; that
            // search also returns null after an exception, which reads here as absent.
            return GetDeviceFromSnmpFailList(nUID) != null;
        }

        /// <summary>
        /// The node after this one; the first node for null or for a node no longer in the list.
        /// </summary>
        protected LinkedListNode<Device> GetNextNodeFromSnmpFailList(LinkedListNode<Device> node)
        {
            lock (m_lstSnmpFailedDevice)
            {
                // node.List becomes null once a node is removed, so a caller holding a removed
                // node starts again from the head. After the last node Next is null, and passing
                // that null back in wraps to First.
                if (node == null || node.List != m_lstSnmpFailedDevice)
                    return m_lstSnmpFailedDevice.First;
                return node.Next;
            }
        }

        protected LinkedListNode<Device> GetPreNodeFromSnmpFailList(LinkedListNode<Device> node)
        {
            lock (m_lstSnmpFailedDevice)
            {
                // At the first node Previous is null; unlike GetNextNodeFromSnmpFailList, this
                // does not check whether the node still belongs to the list.
                return node.Previous;
            }
        }

        protected void RemoveFromSnmpFailList(LinkedListNode<Device> node)
        {
            lock (m_lstSnmpFailedDevice)
            {
                // The membership check makes a second removal of the same node, or removal of a
                // node from another list, do nothing instead of throwing.
                if (node.List == m_lstSnmpFailedDevice)
                    m_lstSnmpFailedDevice.Remove(node);
            }
        }
        #endregion
    }
}
