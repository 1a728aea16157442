// Stand-in for the outside library CommonLib, namespace CommonLib.Control: network, DDNS and disk
// settings, and the debug log.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CommonLib.Control
{
    public class NicInfo
    {
        public string m_strNIC;
        public string m_strMACAddress;
        public string m_strIPAddress;

        public bool IsDiff(NicInfo other)
        {
            return m_strNIC != other.m_strNIC || m_strMACAddress != other.m_strMACAddress || m_strIPAddress != other.m_strIPAddress;
        }
    }

    public class NetworkInfo : BaseObj
    {
        // The server has two network cards.
        public List<NicInfo> m_lstNicInfo = new List<NicInfo> { new NicInfo(), new NicInfo() };
        public int m_nNicUseCount = 1;
        public int m_nStorageControlPort;
        public int m_nStorageMediaPort;
        public int m_nStorageRemotePort;
        public int m_nMasterControlPort;
        public int m_nHTTPPort;
        // The base of the multicast groups cameras are given, until a setting changes it.
        public string m_strMulticastAddress = "239.1.1.1";
    }

    public class DDNSInfo : BaseObj
    {
        public uint m_nUseDDNS;
        public DDNS_TYPE m_nDDNSType;
        public string m_strHostName;
        public string m_strUserID;
        public string m_strPassword;
        public string m_strMACAddress;
        public int m_nMasterControlPort;
        public int m_nHTTPPort;

        public new DDNSInfo Copy()
        {
            return (DDNSInfo)base.Copy();
        }
    }

    public class DiskInfo : BaseObj
    {
        public string m_strName;
        public uint m_nStorageUID;
        public DRIVE_TYPE m_nDriveType;
        public FORMAT_STATUS m_nFormatStatus;
        public DISK_STATUS m_nDiskStatus;
        public DISPLAY_OPTION m_nDisplayOption;
        public long m_nTotalSpace;
        public long m_nFreeSpace;
        public long m_nUsedSpace;
        // Summed write bandwidth of the cameras recording to the disk, in kbps.
        public uint m_nWriteBandwidth;
    }

    public class NetworkDiskInfo : DiskInfo
    {
    }

    public class RecordInfo : BaseObj
    {
        public int m_nFSEventDiscardDuration;
    }

    public class BackupInfo : BaseObj
    {
    }

    public class ScheduleRemoteBackupInfo : BaseObj
    {
    }

    public static class NVRUtil
    {
        public static void OutputDebugString(string strMsg)
        {
            Trace.WriteLine(strMsg);
        }

        public static void OutputDebugString(int nLevel, object sender, string strMsg)
        {
            Trace.WriteLine(string.Format("[{0}] {1} {2}", nLevel, sender, strMsg));
        }

        public static void OutputDebugString(LOG_LEVEL nLevel, object sender, string strMsg)
        {
            OutputDebugString((int)nLevel, sender, strMsg);
        }

        public static void OutputDebugString(int nLevel, object sender, StackFrame frame, string strMsg)
        {
            OutputDebugString(nLevel, sender, frame.GetMethod().Name + " " + strMsg);
        }

        // An OID as the hexadecimal text of its bytes.
        public static void ConvertbyteOIDTostrOID(ref string strOID, byte[] byteOID)
        {
            strOID = BitConverter.ToString(byteOID);
        }
    }
}
