// Stand-in for the outside library CommonLib (the request, event and media objects the managers
// exchange, and the shared enums and constants). Only what the module calls is here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace CommonLib
{
    public class BaseObj
    {
        // A member-wise copy whose lists are new lists holding the same items.
        public virtual BaseObj Copy()
        {
            BaseObj obj = (BaseObj)MemberwiseClone();
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetValue(this) is IList list && f.FieldType.IsGenericType)
                        f.SetValue(obj, Activator.CreateInstance(f.FieldType, list));
                }
            }
            return obj;
        }
    }

    public class RequestObj : BaseObj
    {
        public REQ_TYPE m_nCommand;
        public SUB_REQ_TYPE m_nSubCommand;
        public uint m_nSeqID;
        public long m_lSessionID;
        public uint m_nStorageUID;
        public int m_nParam;
        public int m_nParam2;
        public RES_CODE m_nResCode;
        public bool m_bSyncResponse;
        public List<BaseObj> m_lstData;
        // The managers the request passed through, the last one on top, each with its sequence.
        protected List<KeyValuePair<MAN_TYPE, uint>> m_lstRequestor;

        public RequestObj()
        {
            m_lstData = new List<BaseObj>();
            m_lstRequestor = new List<KeyValuePair<MAN_TYPE, uint>>();
        }

        public void PushRequestor(MAN_TYPE nManType, uint nSeqID)
        {
            m_lstRequestor.Add(new KeyValuePair<MAN_TYPE, uint>(nManType, nSeqID));
        }

        public MAN_TYPE PeekLastManType()
        {
            return m_lstRequestor.Count == 0 ? MAN_TYPE.MANAGER_DBHANDLER_MIN : m_lstRequestor[m_lstRequestor.Count - 1].Key;
        }

        public void PopRequestor()
        {
            if (m_lstRequestor.Count > 0)
                m_lstRequestor.RemoveAt(m_lstRequestor.Count - 1);
        }
    }

    public class RequestDBObj : RequestObj
    {
        public QUERY_MODE m_nQryMode;
        public BaseObj m_qryObj;
    }

    public class EventObj
    {
        public EVENT_TYPE m_nCommand;
        public SUB_EVENT_TYPE m_nSubCommand;
        public uint m_nUID;
        public int m_nParam;
        public string m_strLogMsg;
        public DateTime m_tEvent = DateTime.UtcNow;
        public List<BaseObj> m_lstData = new List<BaseObj>();
    }

    public class MediaReq : BaseObj
    {
        public uint m_nAgentMID;
        public uint m_nMediaID;
        public uint m_nMulticastMID;
        public uint m_nParentUID;
        public uint m_nUID;
        public uint m_nVideoUID;
        public int m_nProfileID = 1;
        public STREAM_TYPE m_nStreamType;
        public CLIENT_PROTOCOL_TYPE m_nPtclType;
    }

    public class MediaCtrl : BaseObj
    {
        public List<uint> m_lstMediaID = new List<uint>();
    }

    public class MediaObj
    {
        public uint m_nAgentMID;

        public MediaObj Copy()
        {
            return (MediaObj)MemberwiseClone();
        }
    }

    public class SendMediaObj
    {
    }

    public static class DEF_NETWORK
    {
        public const uint LOCAL_STORAGE_UID = 1;
        public const int HEARTBEAT_TIME = 1000;
        public const int DISK_ALLOC_CHECK_SECOND = 10;
        public const int SNMP_FAIL_MAX_DELAY = 5;
        // Write bandwidth one disk sustains, in kbps.
        public const uint DISK_WRITE_BANDWIDTH_LIMIT = 100000;
    }

    public enum MAN_TYPE
    {
        MANAGER_DBHANDLER_MIN = 0,
        SOLRALIX_STRG_SYSTEM,
        SOLRALIX_RECORD_SEQUENCE,
        MAN_RECORD = SOLRALIX_RECORD_SEQUENCE, STORAGE = SOLRALIX_RECORD_SEQUENCE,
        MAN_STORAGE = SOLRALIX_RECORD_SEQUENCE, MAN_TYPE_STORAGE = SOLRALIX_RECORD_SEQUENCE,
        SOLRALIX_NETWORK_MANAGER,
        MAN_CODEC = SOLRALIX_NETWORK_MANAGER, MAN_TYPE_MEDIA = SOLRALIX_NETWORK_MANAGER,
        MEDIA = SOLRALIX_NETWORK_MANAGER, VIDEO = SOLRALIX_NETWORK_MANAGER,
        SOLRALIX_NETWORK_MONITOR,
        ALARM = SOLRALIX_NETWORK_MONITOR, AGENT = SOLRALIX_NETWORK_MONITOR, VERSION = SOLRALIX_NETWORK_MONITOR,
        SOLRALIX_RECORD_OPSYS,
        SYSTEM = SOLRALIX_RECORD_OPSYS, MAN_QUERY = SOLRALIX_RECORD_OPSYS, DISK = SOLRALIX_RECORD_OPSYS, NTP = SOLRALIX_RECORD_OPSYS,
        SOLRALIX_NETWORK_SNMP,
        SOLRALIX_STRG_SEQUENCE,
        SOLRALIX_NETWORK_EVENT,
        CLIENT,
        USER,
        MAN_SHARE,
        MAN_SCREEN,
        MAN_REALTIME,
        MAN_TYPE_NVR_MASTER,
        MAN_TYPE_UI,
        DISK_MAN,
        LOG_MAN,
        REMOTE_MAN,
    }

    public enum REQ_TYPE
    {
        SERVICE_START, SERVICE_STOP, SERVICE_RESTART, REQ_SERVICE_RESTART = SERVICE_RESTART, DB_RESTORE,
        SYSTEM_INIT, SYSTEM_RESTART, SYSTEM_SHUTDOWN, STORAGE_CONNECT, STORAGE_DISCONNECT, ADD, DELETE,
        UPDATE, SELECT, DB, REQ_DEVICE_CONNECT, REQ_ADD_OBJECT, REQ_DELETE_OBJECT, REQ_GET_OBJECT,
        REQ_SET_OBJECT, REQ_SET_OBJECT_STORAGE_NETWORK, REQ_SET_STRG_UPDATE, CLIENT_LOGIN, WINDOWS_LOGON,
        REQUEST_MEDIA_OPEN1, REQUEST_MEDIA_CLOSE1, MEDIA_CONTROL, MEDIA_TALK, MANUAL_RECORD, SW_UPLOAD,
        CONFIG_IMPORT, CONFIG_EXPORT, HEARTBEAT, PTZ_CTRL, SEND_EMAIL, EMAIL_TEST, GET_INTERNET_TIME,
        DDNS_TEST, REQ_ADVANCED, REQ_VIDEO_GET_INFO, REQ_ACK_TIMESYNC, EVIDENCE_LOCKING, BOOKMARK_CAMERA_OID,
        REQ_DB_DELETE_BOOKMARK, REQ_DB_INSERT_BOOKMARK, ARB_SELECT, ARB_INSERT, ARB_UPDATE, ARB_DELETE,
        NETWORK_DISK_CREATE, NETWORK_DISK_UPDATE, NETWORK_DISK_DELETE,
        // Forwarded bookmark requests carry these numbers in m_nParam and are matched on them.
        REQ_ADD_BOOKMARK = 125,
        REQ_BOOKMARK_UPDATE = 126,
        REQ_BOOKMARK_DEL = 127, REQ_DEL_BOOKMARK = REQ_BOOKMARK_DEL,
        REQ_SEL_BOOKMARK = 128,
    }

    public enum SUB_REQ_TYPE
    {
        BOOKMARK = 1, SINGLE, MODULE, SYSTEM_SETTING, SUB_STRG_COMMAND,
        SUB_STRG_OBJECT_DISK_ALLOC, GET_DiskAlloc_Info = SUB_STRG_OBJECT_DISK_ALLOC,
        SUB_REQ_ACK_RECOVERY, SUB_REQ_DEVICE_DEL_CAMERA, SUB_REQ_DEVICE_DISCONNECT, SUB_REQ_VIDEO_GET_INFO_FOR_EVENT,
        SUB_SRCH_BOOKMARK_ALL_CHANNEL_ADD, SUB_SRCH_BOOKMARK_NEW,
        STORAGE_DISK_ALLOC, STORAGE_RECORD, STORAGE_BACKUP, STORAGE_SR_BACKUP, STORAGE_NETWORK, STORAGE_DDNS,
        STORAGE_DISK_RECORD, CAMERA_ACTIVATE, BACKUP_SCHEDULE, NTP_CLIENT_INFO, VA_CAMERA_LIST, DEVICE_MAC_ADDR,
        ARCHIVING_SCHEDULE, VIDEO_INFO,
    }

    public enum EVENT_TYPE
    {
        SERVICE_START, SERVICE_STOP, SERVICE_RESTART, SYSTEM_EVENT, NETWORK,
        EVENT_DEVICE_CONNECT, EVENT_DEVICE_DISCONNECT, EVT_DEVICE_DISCONNECT = EVENT_DEVICE_DISCONNECT,
        EVENT_MEDIA_CLOSE, EVT_DISK_USAGE_CHANGED, EVT_NET_SS_CONN_ERROR, EVT_UPDATE_STORAGE_NETWORK,
        NOT_ADD_OBJECT, NOT_DELETE_OBJECT,
        MOTION_DETECT, AUDIO_DETECT, FACE_DETECT, DEFOCUS, DIGITAL_AUTO_TRACKING, DIGITAL_AUTO_TRACKING_END,
        VIDEO_LOSS, ALARM_IN, ALARM_OUT, INTELLIGENT_VIDEO, TIME_SYNC,
    }

    public enum SUB_EVENT_TYPE { NETWORK_INFO = 1, UPDATE_NIC_INFO }

    public enum RES_CODE
    {
        RES_CODE_SUCCESS = 0, SUCCEEDED = RES_CODE_SUCCESS,
        RES_REQ_INVALID, INVALID_PARAM = RES_REQ_INVALID,
        RES_UNIT_NOT_EXIST, RES_CODE_ERROR_NOT_EXIST_UID = RES_UNIT_NOT_EXIST,
        RES_DEVICE_INACTIVATE, RES_CODE_ERROR_NOT_ACTIVATED_CAM = RES_DEVICE_INACTIVATE,
        RES_CODE_ERROR_VIDEO_OFF, RES_CODE_BOOKMARK_DUP, RES_BOOKMARK_SAVE_FAIL, RES_CODE_NO_DISK_FOR_CONT_RECORDING,
        RES_STRG_MGMT_ERROR, NETWORK_UNAVAILABLE, RESOURCE_FULL, SYSTEM_SAME_NAME, VIDEO_FILES_PROCESS_TIMEOUT,
    }

    public enum MSG_ERR_CODE
    {
        SUCCESS = 0, BASE_ERR = 1000, EVENT_SINGLE_ACTIVATED_CAMERA, EVENT_SINGLE_CAMERA_VIDEO_OFF,
        SERVER_LOGIN_INVALID_USER_ID, SERVER_LOGIN_INVALID_PASSWORD,
    }

    public enum NVR_ERR_CODE { SUCCESS = 0 }

    public enum QUERY_MODE
    {
        COMPACT_DB, SEL_ALL_STORAGE_SERVER, INS_STORAGE_SERVER, UPT_ALL_STORAGE_SERVER_INFO, DEL_STORAGE_SERVER,
        INS_NETWORK_DISK_INFO, UPT_NETWORK_DISK_INFO, DEL_NETWORK_DISK_INFO,
        SEL_BOOK_MARK, SEL_BOOK_MARK_BY_NUID, SEL_ALL_BOOK_MARK, INS_BOOK_MARK, UPT_BOOK_MARK, DEL_BOOK_MARK,
        UPT_BOOK_MARK_CAM_UID,
        SEL_IMAGE_TAG_INFO, INS_IMAGE_TAG_INFO, UPT_IMAGE_TAG_INFO, DEL_IMAGE_TAG_INFO, DEL_ALL_IMAGE_TAG_INFO,
    }

    public enum UNIT_TYPE
    {
        CAMERA = 1, UNIT_CAMERA_PIX, UNIT_CAMERA_ENC, UNIT_CAMERA_NCAM, UNIT_CAMERA_TRANSDUCER, UNIT_SERVER_STRG, USER,
    }

    public enum SERVICE_STATUS { STOPPED, RUNNING, PAUSED }
    public enum ST_OBJ { INACTIVE = 0, ACTIVE = 1 }
    // DRIVE_FIXED and DRIVE_REMOTE carry the operating system's drive type numbers.
    public enum DRIVE_TYPE { DRIVE_FIXED = 3, DRIVE_REMOTE = 4, NETWORK = DRIVE_REMOTE, NETWORK_DRIVE = DRIVE_REMOTE }
    public enum FORMAT_STATUS { FORMATTED = 1, FORMATED = FORMATTED }
    public enum DISK_STATUS { ERROR = 1 }
    public enum DISPLAY_OPTION { OPTION_NONE, OPTION_STRIKE }
    public enum DDNS_TYPE { DDNS_DYNDNS = 1, VENDOR }
    public enum VIDEO_SOURCE { VIDEO_SOURCE_CURRENT = 0, SELF = VIDEO_SOURCE_CURRENT }
    public enum STREAM_TYPE { STREAM_LIVE = 0, LIVE = STREAM_LIVE }
    public enum CLIENT_PROTOCOL_TYPE { TYPE_TCP = 0, PROTOCOL_UDP_MULTI }
    public enum SERVER_MODE { CLIENT_MODE = 1 }
    public enum LOGIN_MODE { MANUAL_LOGIN = 1 }
    public enum BASE_OBJ_TYPE { BASE_OBJ_TYPE_REQUEST, REQUEST_OBJ = BASE_OBJ_TYPE_REQUEST, BASE_OBJ_TYPE_EVENT }
    public enum VIDEO_STATUS { VIDEO_STATUS_LOADED = 1 }
    public enum PTZ_COMMAND { PRESET = 1 }
    public enum PTZ_ACTION { IN = 1 }
    public enum LOG_LEVEL { LOG_INFO = 3 }
}
