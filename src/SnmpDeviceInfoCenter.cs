using System;
using System.Collections.Generic;
using SnmpLib;

namespace DllStrgSystemMan
{
    /// <summary>
    /// The SNMP figures last read for one unit (the local storage, a device or a camera channel).
    /// </summary>
    class SnmpData
    {
        public uint m_nUID;
        public double m_nMemory;
        public double m_nBPS;
        public double m_nCPU;
        public double m_nHDD;
        public long m_nTotalSize;
        public long m_nFreeSize;
        public int m_nResCode;
    }

    /// <summary>
    /// The SNMP state of one device. A new device counts as successful, so the default thread polls
    /// it at once, starting with SNMP v2c.
    /// </summary>
    class SnmpDeviceInfo
    {
        public uint m_nUID;
        public bool m_bSnmpSuccess;
        public SNMP_VERSION m_nSnmpVer;

        public SnmpDeviceInfo()
        {
            m_nUID = 0;
            m_bSnmpSuccess = true;
            m_nSnmpVer = SNMP_VERSION.V2C;
        }
    }

    /// <summary>
    /// SnmpDeviceInfo by device UID, shared by the two SNMP threads.
    /// </summary>
    class SnmpDeviceInfoCenter
    {
        protected Dictionary<uint, SnmpDeviceInfo> m_dicDeviceInfo;

        public SnmpDeviceInfoCenter()
        {
            m_dicDeviceInfo = new Dictionary<uint, SnmpDeviceInfo>();
        }

        public SnmpDeviceInfo GetDeviceInfo(uint nUID)
        {
            SnmpDeviceInfo info = null;
            lock (m_dicDeviceInfo)
            {
                m_dicDeviceInfo.TryGetValue(nUID, out info);
            }
            return info;
        }

        public void AddDeviceInfo(SnmpDeviceInfo info)
        {
            lock (m_dicDeviceInfo)
            {
                m_dicDeviceInfo[info.m_nUID] = info;
            }
        }
    }
}
