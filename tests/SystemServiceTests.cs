/*
 * Tests for the storage system manager's network services, run through the shared StrgFixture.
 * Each test builds a request with Req, sends it with f.Ask, and checks either the result code or
 * the fields the service wrote back into the request object. Small local servers for SMTP, SNTP
 * and DDNS record what the manager sends to them. Several tests repeat a request after the server
 * is disposed, to check the result when nothing answers. The heartbeat and pipe tests instead read
 * what arrived at the watchdog or the disk manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using DllStrgSystemMan;
using MSLib.MSInfo;
using PipeLibrary;
using Xunit;
using static StrgFixture;

/// <summary>
/// All tests in this collection share one fixture instance, so xUnit runs them one after another
/// rather than in parallel.
/// </summary>
[Collection("StrgSystemMan")]
public class SystemServiceTests
{
    readonly StrgFixture f;
    /// <summary>
    /// The DdnsServer instances below listen on this configured address, so the manager's DDNS
    /// traffic reaches them.
    /// </summary>
    internal static readonly string DdnsUrl = MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "DDNSServer");

    public SystemServiceTests(StrgFixture fixture)
    {
        f = fixture;
        // xUnit creates a new class instance for each test, so this clears what earlier tests left
        // in the shared fixture.
        f.Clear();
    }

    // This machine's network cards as the operating system lists them.
    internal static List<string> SystemMacs() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
        .Select(n => string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")))).ToList();

    [Fact]
    public void EmailTest_IsSentToTheSmtpServerAndRefusedWhenNoneListens()
    {
        Email mail = new Email { m_strSmtpServer = "127.0.0.1", m_strSender = "nvr@localhost", m_strReceiver = "guard@localhost", m_strSubject = "hello" };
        using (SmtpListener smtp = new SmtpListener())
        {
            mail.m_nSmtpPort = smtp.Port;
            // The assertion shows that a test mail gets "[Test] " put before its subject.
            Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.EMAIL_TEST, mail)).m_nResCode);
            Assert.Contains("Subject: [Test] hello", smtp.Messages.Single());
        }
        // The listener has been disposed, so nothing answers on that port; Ask gets a larger last
        // argument here.
        Assert.Equal(RES_CODE.NETWORK_UNAVAILABLE, f.Ask(Req(REQ_TYPE.EMAIL_TEST, mail), null, 15000).m_nResCode);
    }

    [Fact]
    public void InternetTime_ComesFromTheSntpServerOrIsMinValue()
    {
        DateTime time = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        int nPort;
        using (SntpResponder sntp = new SntpResponder(time))
        {
            // The port is kept outside the using block so the second request can target the same
            // port once the responder is gone.
            nPort = sntp.Port;
            SystemTimeServer server = new SystemTimeServer { m_strURL = "127.0.0.1:" + nPort };
            f.Ask(Req(REQ_TYPE.GET_INTERNET_TIME, server));
            // The service writes the time into the object that was sent, so the test reads it back
            // from that same instance.
            Assert.Equal(time, server.m_tDateTime);
        }
        SystemTimeServer silent = new SystemTimeServer { m_strURL = "127.0.0.1:" + nPort };
        f.Ask(Req(REQ_TYPE.GET_INTERNET_TIME, silent), null, 10000);
        // When no reply comes, the failure shows up as DateTime.MinValue in the time field.
        Assert.Equal(DateTime.MinValue, silent.m_tDateTime);
    }

    [Fact]
    public void DdnsTest_RegistersWithTheUpdateServer()
    {
        DDNSInfo Info(string host) => new DDNSInfo { m_nDDNSType = DDNS_TYPE.DDNS_DYNDNS, m_strHostName = host, m_strUserID = "user", m_strPassword = "pw" };
        using (DdnsServer ddns = new DdnsServer(DdnsUrl, "good 127.0.0.1"))
        {
            Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.DDNS_TEST, Info("cam.example"))).m_nResCode);
            // The recorded entry is the request path followed by a Basic credential built from
            // "user:pw".
            Assert.Equal("/nic/update?hostname=cam.example&myip=127.0.0.1 Basic " + Encode("user:pw"), ddns.Requests.Single());

            Assert.Equal(RES_CODE.RES_REQ_INVALID, f.Ask(Req(REQ_TYPE.DDNS_TEST, Info(""))).m_nResCode);
            // An empty host name is rejected before any request goes out, so the count is still
            // one.
            Assert.Single(ddns.Requests);
        }
        using (DdnsServer ddns = new DdnsServer(DdnsUrl, "badauth"))
            Assert.Equal(RES_CODE.RES_REQ_INVALID, f.Ask(Req(REQ_TYPE.DDNS_TEST, Info("cam.example"))).m_nResCode);
        Assert.Equal(RES_CODE.NETWORK_UNAVAILABLE, f.Ask(Req(REQ_TYPE.DDNS_TEST, Info("cam.example")), null, 10000).m_nResCode);
    }

    [Fact]
    public void DdnsSetting_StoresAndRegistersTheVendorHostNameAndReRegistersOnlyWhileInUse()
    {
        // The long-lived registrar's ten-minute timer runs from the start; its callback is fired here.
        DDNSRegisterURL registrar = (DDNSRegisterURL)typeof(StrgSystemMan).GetField("m_DDNSRegURL", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f.Strg);
        // Confirms the timer already exists before any DDNS setting is stored.
        Assert.NotNull(typeof(DDNSRegisterURL).GetField("m_Timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(registrar));
        using (DdnsServer ddns = new DdnsServer(DdnsUrl, "nochg 127.0.0.1"))
        {
            DDNSInfo info = new DDNSInfo { m_nDDNSType = DDNS_TYPE.VENDOR, m_nUseDDNS = 1 };
            Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_DDNS, info)).m_nResCode);
            // For the VENDOR type the manager sets the host name itself and stores it in Local.
            Assert.Equal("z020000000001.ddns-service.example", f.Local.m_DDNSInfo.m_strHostName);
            Assert.StartsWith("/nic/update?hostname=z020000000001.ddns-service.example&myip=127.0.0.1", ddns.Requests.Single());
            // Firing the callback directly re-registers right away because m_nUseDDNS is 1, giving
            // a second request.
            registrar.OnTimer(null);
            Assert.Equal(2, ddns.Requests.Count);

            f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_DDNS, new DDNSInfo { m_nDDNSType = DDNS_TYPE.VENDOR }));
            // The count is taken after the update, so any request the update itself sends is not
            // counted against the timer.
            int nSent = ddns.Requests.Count;
            registrar.OnTimer(null);
            Assert.Equal(nSent, ddns.Requests.Count);
        }
    }

    [Fact]
    public void HeartbeatAndNicInfo_ReachTheWatchdog()
    {
        Assert.NotNull(WaitFor(() => Find(f.WatchDog.m_lstReceived, u => u is StorageHeartBeatUnit)));
        // The NIC report with the loopback address must carry the MAC and card count that the
        // fixture sets up.
        NicInfoUnit nic = (NicInfoUnit)Find(f.WatchDog.m_lstReceived, u => u is NicInfoUnit n && n.strIPAddress1 == "127.0.0.1");
        Assert.Equal("02:00:00:00:00:01", nic.strMacAddress1);
        Assert.Equal(2, nic.nNicUseCount);

        // A beat that falls in a pause is not sent; continuing brings the beats back.
        int Beats() => All(f.WatchDog.m_lstReceived, u => u is StorageHeartBeatUnit).Count;
        f.Strg.PauseService();
        Thread.Sleep(2500);
        // After 2.5 s of pause the count is taken; the test then requires a new beat within 4.5 s
        // of continuing.
        int nBeats = Beats();
        f.Strg.ContinueService();
        Assert.True(WaitUntil(() => Beats() > nBeats, 4500));
    }

    [Fact]
    public void NicInfoSignalOnThePipe_RefreshesTheNicListAndTellsTheDiskManager()
    {
        // The list is emptied so that the checked list can only come from the refresh that the
        // signal triggers.
        f.Local.m_SystemCfg.m_lstNicInfo = new List<NicInfo>();
        byte[] signal = PipeUtility.ObjectManager.ObjectToBytes(new NicInfoUnit { bSignalToStorage = true });
        Assert.Equal(PipeErrCode.SUCCESS, NiwPipe.Send(f.Strg.m_nManType.ToString(), signal));

        EventObj evt = WaitFor(() => GotEvent(f[MAN_TYPE.DISK_MAN], EVENT_TYPE.SYSTEM_EVENT));
        Assert.Equal(SUB_EVENT_TYPE.UPDATE_NIC_INFO, evt.m_nSubCommand);
        // The refreshed MAC list must match what the operating system reports, in the same order.
        Assert.Equal(SystemMacs(), ((StorageServer)evt.m_lstData[0]).m_SystemCfg.m_lstNicInfo.Select(n => n.m_strMACAddress));
    }
}
