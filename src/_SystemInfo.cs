using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// The operating-system services the storage server uses: disks, network cards, mail, internet
/// time, restart and power-off.
/// </summary>
static class _SystemInfo
{
    /// <summary>
    /// This machine's ready fixed disks, all marked formatted and local.
    /// </summary>
    public static void GetLocalDiskInfo(ref List<CommonLib.Control.DiskInfo> lstDiskInfo)
    {
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                continue;

            CommonLib.Control.DiskInfo disk = new CommonLib.Control.DiskInfo();
            disk.m_strName = drive.Name;
            disk.m_nStorageUID = CommonLib.DEF_NETWORK.LOCAL_STORAGE_UID;
            disk.m_nDriveType = CommonLib.DRIVE_TYPE.DRIVE_FIXED;
            disk.m_nFormatStatus = CommonLib.FORMAT_STATUS.FORMATTED;
            disk.m_nTotalSpace = drive.TotalSize;
            disk.m_nFreeSpace = drive.AvailableFreeSpace;
            disk.m_nUsedSpace = drive.TotalSize - drive.AvailableFreeSpace;
            lstDiskInfo.Add(disk);
        }
    }

    /// <summary>
    /// This machine's network cards other than loopback: name, MAC as xx:xx:xx:xx:xx:xx and the
    /// first IPv4 address (0.0.0.0 when the card has none).
    /// </summary>
    public static void GetNicInfoList(ref List<CommonLib.Control.NicInfo> lstNicInfo)
    {
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || mac.Length != 6)
                continue;

            UnicastIPAddressInformation addr = GetIPv4Address(nic);

            CommonLib.Control.NicInfo info = new CommonLib.Control.NicInfo();
            info.m_strNIC = nic.Name;
            info.m_strMACAddress = BitConverter.ToString(mac).Replace('-', ':').ToLower();
            info.m_strIPAddress = addr == null ? "0.0.0.0" : addr.Address.ToString();
            lstNicInfo.Add(info);
        }
    }

    /// <summary>
    /// Sends the mail through the SMTP server, port and account the Email carries. Returns 0 when
    /// sent, NETWORK_UNAVAILABLE when the server cannot be reached or refuses it, and
    /// RES_REQ_INVALID for an address that is not valid.
    /// </summary>
    public static int SendMail(ref CommonLib.Units.Email email, bool bTest)
    {
        try
        {
            using (SmtpClient client = new SmtpClient(email.m_strSmtpServer, email.m_nSmtpPort))
            using (MailMessage message = new MailMessage(email.m_strSender, email.m_strReceiver))
            {
                client.Timeout = 10000;
                if (!string.IsNullOrEmpty(email.m_strAccount))
                    client.Credentials = new NetworkCredential(email.m_strAccount, email.m_strPassword);
                message.Subject = bTest ? "[Test] " + email.m_strSubject : email.m_strSubject;
                message.Body = email.m_strContents ?? "";
                client.Send(message);
            }
            return (int)CommonLib.RES_CODE.RES_CODE_SUCCESS;
        }
        catch (Exception e)
        {
            CommonLib.Control.NVRUtil.OutputDebugString(2, "SendMail", e.Message);
            if (e is FormatException || e is ArgumentException)
                return (int)CommonLib.RES_CODE.RES_REQ_INVALID;
            return (int)CommonLib.RES_CODE.NETWORK_UNAVAILABLE;
        }
    }

    /// <summary>
    /// Asks the SNTP server ("host" or "host:port", port 123 by default) for the time, waiting 3
    /// seconds. Returns the server's time in UTC, or DateTime.MinValue when nobody answers.
    /// </summary>
    public static DateTime GetNTPServerTime(string strURL)
    {
        try
        {
            string[] hostPort = strURL.Split(':');
            byte[] packet = new byte[48];
            packet[0] = 0x1B; // LI 0, version 3, mode 3 (client)

            using (UdpClient client = new UdpClient())
            {
                client.Client.ReceiveTimeout = 3000;
                client.Connect(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 123);
                client.Send(packet, packet.Length);
                IPEndPoint remote = null;
                packet = client.Receive(ref remote);
            }

            // Transmit timestamp: seconds and fraction since 1900-01-01, big-endian, at offset 40.
            ulong nSeconds = (ulong)packet[40] << 24 | (ulong)packet[41] << 16 | (ulong)packet[42] << 8 | packet[43];
            ulong nFraction = (ulong)packet[44] << 24 | (ulong)packet[45] << 16 | (ulong)packet[46] << 8 | packet[47];
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(nSeconds * 1000 + nFraction * 1000 / 0x100000000UL);
        }
        catch (Exception e)
        {
            CommonLib.Control.NVRUtil.OutputDebugString(2, "GetNTPServerTime", e.Message);
            return DateTime.MinValue;
        }
    }

    public static void Rebooting()
    {
        RunSystemCommand("shutdown", IsWindows() ? "/r /t 0" : "-r now");
    }

    public static void ShutDown()
    {
        RunSystemCommand("shutdown", IsWindows() ? "/s /t 0" : "-h now");
    }

    /// <summary>
    /// Gives the card with this MAC the IPv4 address the network settings hold for it, keeping the
    /// card's current prefix length.
    /// </summary>
    public static void SetNetworkInfo(string strMACAddress, ref CommonLib.Control.NetworkInfo info)
    {
        CommonLib.Control.NicInfo nicInfo = null;
        foreach (CommonLib.Control.NicInfo item in info.m_lstNicInfo)
        {
            if (item.m_strMACAddress == strMACAddress)
            {
                nicInfo = item;
                break;
            }
        }
        NetworkInterface nic = null;
        foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (item.GetPhysicalAddress().ToString() == strMACAddress.Replace(":", "").ToUpper())
            {
                nic = item;
                break;
            }
        }
        if (nicInfo == null || nic == null)
            return;

        UnicastIPAddressInformation addr = GetIPv4Address(nic);
        string strMask = addr == null ? "255.255.255.0" : addr.IPv4Mask.ToString();
        if (IsWindows())
        {
            RunSystemCommand("netsh", string.Format("interface ip set address name=\"{0}\" static {1} {2}", nic.Name, nicInfo.m_strIPAddress, strMask));
        }
        else
        {
            // The prefix length is the number of bits set in the mask.
            int nPrefix = 0;
            foreach (byte b in IPAddress.Parse(strMask).GetAddressBytes())
            {
                for (int i = 0; i < 8; i++)
                {
                    if ((b & (0x80 >> i)) != 0)
                        nPrefix++;
                }
            }
            RunSystemCommand("ip", string.Format("addr replace {0}/{1} dev {2}", nicInfo.m_strIPAddress, nPrefix, nic.Name));
        }
    }

    /// <summary>
    /// The card's first IPv4 address, or null when it has none.
    /// </summary>
    static UnicastIPAddressInformation GetIPv4Address(NetworkInterface nic)
    {
        foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
        {
            if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                return addr;
        }
        return null;
    }

    static bool IsWindows()
    {
        return Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    static void RunSystemCommand(string strFile, string strArgs)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(strFile, strArgs);
        startInfo.UseShellExecute = false;
        using (Process process = Process.Start(startInfo))
        {
            process.WaitForExit();
        }
    }
}
