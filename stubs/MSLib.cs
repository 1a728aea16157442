// Stand-in for the outside library MSLib: the MSInfo.ini settings, the password encoding, the
// virtual account and the list of local drives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MSLib.MSInfo
{
    public static class MSInfoManager
    {
        public static string CommonSession = "Common";
        public static string WatchDogSession = "WatchDog";
        public static string IniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSInfo.ini");
        public static string NICInfoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NICInfo.txt");

        // The value of key in [section] of MSInfo.ini, or "" when there is none.
        public static string IniReadValue(string strSection, string strKey)
        {
            if (!File.Exists(IniPath))
                return "";
            string strCurrent = null;
            foreach (string strRaw in File.ReadAllLines(IniPath))
            {
                string strLine = strRaw.Trim();
                if (strLine.StartsWith("[") && strLine.EndsWith("]"))
                    strCurrent = strLine.Substring(1, strLine.Length - 2);
                else if (strCurrent == strSection && strLine.IndexOf('=') > 0 && strLine.Substring(0, strLine.IndexOf('=')).Trim() == strKey)
                    return strLine.Substring(strLine.IndexOf('=') + 1).Trim();
            }
            return "";
        }
    }
}

namespace MSLib.Units
{
    public static class NVRUtil
    {
        // The names of this machine's fixed drives.
        public static List<string> GetCurrentSCSIDrive()
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.Name).ToList();
        }
    }
}

namespace MSLib.Utility
{
    // Passwords travel as Base64 of their UTF-8 bytes; DecryptString undoes that.
    public static class Encrypt
    {
        public static string DecryptString(string strEncrypted)
        {
            if (string.IsNullOrEmpty(strEncrypted))
                return "";
            return Encoding.UTF8.GetString(Convert.FromBase64String(strEncrypted));
        }
    }
}

namespace MSLib.Control.Account
{
    public static class VirtualAccount
    {
        public static string GetVirtualAccount()
        {
            return MSLib.MSInfo.MSInfoManager.IniReadValue(MSLib.MSInfo.MSInfoManager.CommonSession, "VirtualAccount");
        }
    }
}
