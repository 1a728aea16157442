// Stand-in for the outside library SnmpLib. The device's SNMP agent is not rebuilt: a device
// answers when its address answers a ping, with the version it was asked in and no figures.
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace SnmpLib
{
    public enum SNMP_VERSION
    {
        V2C = 1,
    }

    public enum NVR_SNMP_RESPONSE_CODE
    {
        OK = 0,
        DEVICE_CH_CONNECT_FAIL,
        DEVICE_CH_OFF,
    }

    public class DeviceSnmpInfo
    {
        public byte nVER;
        public double nMemory;
        public double nBPS;
        public double nCPU;
        public double nHDD;
        public long nTotalSize;
        public long nFreeSize;
    }

    public class SnmpMan
    {
        // Every address asked, in order.
        public static readonly List<string> m_lstAskedAddress = new List<string>();

        // Null when the address is not an IP address or does not answer a ping.
        public DeviceSnmpInfo RunSnmp(string strAddress, int nVersion)
        {
            lock (m_lstAskedAddress)
                m_lstAskedAddress.Add(strAddress);
            IPAddress address;
            if (!IPAddress.TryParse(strAddress, out address))
                return null;
            using (Ping ping = new Ping())
            {
                if (ping.Send(address, 1000).Status != IPStatus.Success)
                    return null;
            }
            return new DeviceSnmpInfo { nVER = (byte)nVersion };
        }
    }
}
