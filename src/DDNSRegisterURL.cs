using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using CommonLib;
using CommonLib.Control;
using CommonUtil;
using MSLib.MSInfo;

namespace DllStrgSystemMan
{
    /// <summary>
    /// Registers the storage server's host name and IP with the DDNS update server named by
    /// DDNSServer in MSInfo.ini, in the update protocol of dynamic DNS services:
    /// GET {server}/nic/update?hostname=..&amp;myip=.. with the account as basic authentication,
    /// answered "good" or "nochg" when registered. Without an IP the server takes the caller's.
    /// </summary>
    class DDNSRegisterURL
    {
        // The long-lived registrar registers again every ten minutes while its setting has DDNS
        // in use.
        const int REGISTER_PERIOD = 10 * 60 * 1000;

        protected DDNSInfo m_DDNSInfo;
        protected string m_strIPAddress;
        protected bool m_bConnectedDalbeRex;
        protected Timer m_Timer;

        public DDNSRegisterURL()
        {
            m_DDNSInfo = new DDNSInfo();
            m_strIPAddress = null;
            m_bConnectedDalbeRex = false;
            m_Timer = null;
        }

        public DDNSRegisterURL(DDNSInfo info, string strIPAddress) : this()
        {
            SetDDNSInfo(info, strIPAddress);
        }

        public int SetDDNSInfo(DDNSInfo info, string strIPAddress)
        {
            m_DDNSInfo = info.Copy();
            m_strIPAddress = strIPAddress;
            return (int)RES_CODE.RES_CODE_SUCCESS;
        }

        public DDNSInfo GetDdnsInfo()
        {
            return m_DDNSInfo;
        }

        public void SetConnectedDalbeRex(bool bConnected)
        {
            m_bConnectedDalbeRex = bConnected;
        }

        public int RegisterURL()
        {
            DDNSInfo info = m_DDNSInfo;
            string strURL = Utility.NiwFormat("{0}/nic/update?hostname={1}", MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "DDNSServer"), Uri.EscapeDataString(info.m_strHostName ?? ""));
            if (m_strIPAddress != null)
                strURL += "&myip=" + Uri.EscapeDataString(m_strIPAddress);

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strURL);
                request.Timeout = 5000;
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(info.m_strUserID + ":" + info.m_strPassword));
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string strAnswer = reader.ReadToEnd().Trim();
                    NVRUtil.OutputDebugString(5, this, Utility.NiwFormat("DDNSRegisterURL::RegisterURL [{0}] [{1}]", info.m_strHostName, strAnswer));
                    if (strAnswer.StartsWith("good") || strAnswer.StartsWith("nochg"))
                        return (int)RES_CODE.RES_CODE_SUCCESS;
                    return (int)RES_CODE.RES_REQ_INVALID;
                }
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, Utility.NiwFormat("[EXCEPTION] DDNSRegisterURL::RegisterURL : {0}", e.Message));
                // A refusal comes back as an HTTP error status; no answer at all is a network failure.
                if (e is WebException && ((WebException)e).Response != null)
                    return (int)RES_CODE.RES_REQ_INVALID;
                return (int)RES_CODE.NETWORK_UNAVAILABLE;
            }
        }

        public int StartService()
        {
            StopService();
            m_Timer = new Timer(OnTimer, this, 0, REGISTER_PERIOD);
            return 0;
        }

        public int StopService()
        {
            Timer timer = m_Timer;
            m_Timer = null;
            if (timer != null)
                timer.Dispose();
            return 0;
        }

        /// <summary>
        /// Registers only while the current setting has DDNS in use; a later setting can switch it
        /// on or off.
        /// </summary>
        public void OnTimer(object state)
        {
            if (m_DDNSInfo.m_nUseDDNS == 1)
                RegisterURL();
        }
    }
}
