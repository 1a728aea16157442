// Stand-in for the outside library CommonLib, namespace CommonLib.Units: the units the storage
// server keeps (servers, devices, cameras, users, ...) with the fields the module uses.
using System;
using System.Collections.Generic;
using CommonLib.Control;

namespace CommonLib.Units
{
    public class Unit : BaseObj
    {
        public uint m_nUID;
        public uint m_nParentPID;
        public uint m_nParentLID;
        public int m_nStatus;
        public UNIT_TYPE m_nType;
        public string m_strName;
        public string m_strDescription;

        public new Unit Copy()
        {
            return (Unit)base.Copy();
        }
    }

    public class SystemConfig
    {
        public List<NicInfo> m_lstNicInfo = new List<NicInfo>();
        public string m_strWindowsID;
        public string m_strWindowsPassword;
        // Seconds within which a repeated camera event is dropped.
        public int m_nEventDiscardDuration;
    }

    public class StorageServer : Unit
    {
        public const int MAX_CAMERA = 128;

        public string m_strUserID;
        public string m_strPassword;
        public SERVER_MODE m_nServerMode;
        public NetworkInfo m_NetworkInfo = new NetworkInfo();
        public SystemConfig m_SystemCfg = new SystemConfig();
        public DDNSInfo m_DDNSInfo = new DDNSInfo();
        public RecordInfo m_RecordInfo = new RecordInfo();
        public BackupInfo m_BackupInfo = new BackupInfo();
        public ScheduleRemoteBackupInfo m_SRBackupInfo = new ScheduleRemoteBackupInfo();
        public BaseObj m_NTPInfo;
        public List<DiskInfo> m_lstDiskInfo = new List<DiskInfo>();
        public uint[] m_arrActivatedCamUID = new uint[MAX_CAMERA];
        // Bitrate of each activated camera in bps, parallel to m_arrActivatedCamUID.
        public uint[] m_arrActivatedCamBitrate = new uint[MAX_CAMERA];
    }

    public class Device : Unit
    {
        public string m_strAddress;
    }

    public class Record : BaseObj
    {
        // Index of the drive the camera records to (0 is A:).
        public uint m_CurrRecDisk;
    }

    public class Camera : Unit
    {
        public uint m_bActivated;
        public uint m_bVideoOn;
        public bool m_bUseVA;
        public byte[] m_byteOID = new byte[0];
        public int m_nActivationIndex;
        public int m_nEventDuration;
        public string m_strMulticastAddress;
        public VIDEO_SOURCE m_LiveVideoSource;
        public VIDEO_SOURCE m_LiveVideoSource2;
        public VIDEO_SOURCE m_RecordVideoSource;
        public VIDEO_SOURCE m_RecordVideoSource2;
        public VIDEO_SOURCE m_MobileVideoSource;
        public uint m_nLiveVideoSourceUID;
        public uint m_nLiveVideoSource2UID;
        public uint m_nRecordVideoSourceUID;
        public uint m_nRecordVideoSource2UID;
        public uint m_nMobileVideoSourceUID;
        public List<uint> m_lstLinkedAlarmInUID = new List<uint>();
        public Record m_Record = new Record();
    }

    public class VideoGetInfo : BaseObj
    {
        public uint m_nUID;
        public bool m_bGet;
    }

    public class Video : Unit
    {
        public VideoGetInfo m_VideoGetInfo = new VideoGetInfo();
    }

    public class AlarmIn : Unit
    {
        // Byte 8 is the 1-based alarm input number.
        public byte[] m_byteOID = new byte[9];
        public int m_nPreset = -1;
    }

    public class AlarmOut : Unit
    {
    }

    public class ArchivingSchedule : Unit
    {
    }

    public class ArchivingTask : Unit
    {
    }

    public class User : Unit
    {
        public LOGIN_MODE m_loginMode;
        public uint m_nFuncPermission;
        public string m_strPassword;
        public string m_strRealm;
        public string m_strNonce;
        public string m_strCommand;
        public string m_strUri;
        public string m_strResponse;
        public List<uint> m_lstAuthCameraUID = new List<uint>();
    }

    public class Email : Unit
    {
        public Camera m_Camera;
        public string m_strSmtpServer;
        public int m_nSmtpPort;
        public string m_strAccount;
        public string m_strPassword;
        public string m_strSender;
        public string m_strReceiver;
        public string m_strSubject;
        public string m_strContents;
    }

    public class Bookmark : BaseObj
    {
        public uint m_nUID;
        public uint m_nCameraUID;
        public string m_strCameraOID;
        public int m_nOverlapTrackID;
        public long m_nStartTime;
        public long m_nCreatedDate;
        public int m_nLockingFlag;
        public int m_nMType;
    }

    public class BookmarkQuery : BaseObj
    {
        public string m_strCameraOID;
        public int m_nOverlapTrackID;
        public long m_nStartTime;
        public long m_nEndTime;
    }

    public class BackupSchedule : BaseObj
    {
    }

    public class SystemTimeServer : BaseObj
    {
        public string m_strURL;
        public DateTime m_tDateTime;
    }

    public class SwUpgrade : BaseObj
    {
        public uint m_nUID;
        public UNIT_TYPE m_nUnitType;
    }

    public class CfgImport : BaseObj
    {
        public UNIT_TYPE m_nUnitType;
    }

    public class CfgExport : BaseObj
    {
        public UNIT_TYPE m_nUnitType;
    }

    public class PtzCtrl : BaseObj
    {
        public class ListItem
        {
            public uint m_nIndex;
        }

        public uint m_nParentUID;
        public uint m_nUID;
        public PTZ_COMMAND m_nCommand;
        public PTZ_ACTION m_nAction;
        public List<ListItem> m_lstItem = new List<ListItem>();
    }
}
