using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using DllStrgSystemMan;
using SnmpLib;
using Xunit;
using static StrgFixture;

/// <summary>
/// Sharing the "StrgSystemMan" collection makes xUnit run these tests one at a time against the
/// same fixture instance, so state left by one test is seen by the next.
/// </summary>
[Collection("StrgSystemMan")]
public class BackgroundTests
{
    readonly StrgFixture f;

    public BackgroundTests(StrgFixture fixture)
    {
        f = fixture;
        f.Clear();
    }

    /// <summary>
    /// Sends a StorageServer payload unless another object is given, with nParam in m_nParam; the
    /// tests expect a call with 55 to reach recording every time, while a call with 0 inside the
    /// check window is answered from the cache.
    /// </summary>
    RequestObj DiskAlloc(int nParam = 0, BaseObj data = null)
    {
        RequestObj req = Req(REQ_TYPE.REQ_GET_OBJECT, SUB_REQ_TYPE.GET_DiskAlloc_Info, data ?? new StorageServer());
        req.m_nParam = nParam;
        return f.Ask(req);
    }

    int Forwards() => All(f.Record.m_lstRequest, r => r.m_nCommand == REQ_TYPE.REQ_GET_OBJECT).Count;

    [Fact]
    public void DiskAlloc_SumsCameraBitratesPerDiskAndStrikesAnOverloadedDisk()
    {
        string name = @"N:\nas" + NewUID();
        f.Ask(Req(REQ_TYPE.NETWORK_DISK_CREATE, new NetworkDiskInfo { m_strName = name, m_nDriveType = DRIVE_TYPE.DRIVE_REMOTE, m_nFormatStatus = FORMAT_STATUS.FORMATTED }));
        Camera cam1 = NewCamera(), cam2 = NewCamera();
        // Both cameras record to the same disk number, so their bitrates add up on one disk.
        cam1.m_Record.m_CurrRecDisk = cam2.m_Record.m_CurrRecDisk = 13;
        f.Add(cam1, cam2);
        // Recording reports both cameras at 60 Mbps: each is within a disk's limit, both are not.
        f.Record.Answer = r =>
        {
            // Only replies that carry a StorageServer are filled in; any other reply goes back
            // unchanged.
            StorageServer s = r.m_lstData[0] as StorageServer;
            if (s == null)
                return f.Record.OnResponseEx(r);
            s.m_arrActivatedCamUID[0] = cam1.m_nUID;
            s.m_arrActivatedCamUID[1] = cam2.m_nUID;
            s.m_arrActivatedCamBitrate[0] = s.m_arrActivatedCamBitrate[1] = 60000000;
            return f.Record.OnResponseEx(r);
        };

        RequestObj res = DiskAlloc();
        Assert.Equal(1, Forwards());
        List<DiskInfo> disks = ((StorageServer)res.m_lstData[0]).m_lstDiskInfo;
        DiskInfo nas = disks.Single(d => d.m_strName == name);
        // 120000 is the two 60000000 bitrates summed, 120000000, divided by 1000.
        Assert.Equal(120000u, nas.m_nWriteBandwidth);
        Assert.Equal(DISPLAY_OPTION.OPTION_STRIKE, nas.m_nDisplayOption);
        Assert.All(disks.Where(d => d != nas), d => Assert.Equal(DISPLAY_OPTION.OPTION_NONE, d.m_nDisplayOption));
        // The disk is deleted through the service again because the fixture is shared with later
        // tests.
        f.Ask(Req(REQ_TYPE.NETWORK_DISK_DELETE, nas));
    }

    [Fact]
    public void DiskAlloc_AnswersFromTheCacheInsideTheCheckWindowUnlessForced()
    {
        DiskAlloc(55);
        Assert.Equal(1, Forwards());
        // This call comes inside the check window, so the count stays at 1 and the disk list comes
        // from the cache.
        RequestObj cached = DiskAlloc();
        Assert.Equal(1, Forwards());
        Assert.NotEmpty(((StorageServer)cached.m_lstData[0]).m_lstDiskInfo);
        DiskAlloc(55);
        Assert.Equal(2, Forwards());
    }

    [Fact]
    public void DiskAlloc_WrongPayloadIsRefusedAndTheNextRequestStillAnswered()
    {
        // A Camera where a StorageServer is expected is refused with RES_REQ_INVALID; the next
        // call checks that the manager still answers after the refusal.
        Assert.Equal(RES_CODE.RES_REQ_INVALID, DiskAlloc(0, new Camera()).m_nResCode);
        Assert.NotNull(DiskAlloc(55));
        // Recording now answers with an error code, which the test expects to be passed back
        // unchanged, with later requests still answered.
        f.Record.Answer = r =>
        {
            r.m_nResCode = RES_CODE.RES_STRG_MGMT_ERROR;
            return f.Record.OnResponseEx(r);
        };
        Assert.Equal(RES_CODE.RES_STRG_MGMT_ERROR, DiskAlloc(55).m_nResCode);
        Assert.NotNull(DiskAlloc(55));
    }

    [Fact]
    public void DeviceConnect_RaisesTheEventOnceAllVideoInfosAreBack()
    {
        Device dev = new Device { m_nUID = NewUID() };
        Video v1 = new Video { m_nUID = NewUID(), m_nParentPID = dev.m_nUID }, v2 = new Video { m_nUID = NewUID(), m_nParentPID = dev.m_nUID };
        List<RequestObj> held = new List<RequestObj>();
        f.Network.Answer = r =>
        {
            held.Add(r);
            return 0;
        };

        f.Network.SendEvent(new EventObj { m_nCommand = EVENT_TYPE.EVENT_DEVICE_CONNECT, m_nUID = dev.m_nUID, m_lstData = { v1, v2 } });
        // One REQ_VIDEO_GET_INFO per video in the event, each carrying the device UID in m_nParam.
        Assert.Equal(2, held.Count(r => r.m_nCommand == REQ_TYPE.REQ_VIDEO_GET_INFO && r.m_nParam == (int)dev.m_nUID));
        EventObj Raised() => Find(f[MAN_TYPE.SOLRALIX_STRG_SEQUENCE].m_lstEvent, e => e.m_nCommand == EVENT_TYPE.EVENT_DEVICE_CONNECT && e.m_nUID == dev.m_nUID);

        // After the first of the two replies the connect event is not passed on yet; after the
        // second it is, with m_bGet set on both videos.
        f.Network.OnResponseEx(held[0]);
        Assert.Null(Raised());
        f.Network.OnResponseEx(held[1]);
        Assert.True(Raised().m_lstData.Cast<Video>().All(v => v.m_VideoGetInfo.m_bGet));
    }

    [Fact]
    public void Snmp_PollsActiveDevicesAndRetriesTheUnreachableOne()
    {
        // The second device has an address that never resolves, so its polls fail and it is tried
        // again.
        Device reachable = new Device { m_nUID = NewUID(), m_strAddress = "127.0.0.1", m_nStatus = (int)ST_OBJ.ACTIVE };
        Device unreachable = new Device { m_nUID = NewUID(), m_strAddress = "no-such-device-" + NewUID(), m_nStatus = (int)ST_OBJ.ACTIVE };
        Camera cam1 = NewCamera(reachable.m_nUID), cam2 = NewCamera(unreachable.m_nUID);
        // SnmpMan.m_lstAskedAddress is static and keeps growing, so the loopback count is compared
        // with nBefore, taken before these devices were added.
        int Asked(string address) => All(SnmpMan.m_lstAskedAddress, a => a == address).Count;
        int nBefore = Asked("127.0.0.1");
        f.Add(reachable, unreachable, cam1, cam2);

        // Polling runs in the background: the test waits up to 15 s for the first round and up to
        // 20 s more for a second attempt at the unreachable device.
        Assert.True(WaitUntil(() => Asked(unreachable.m_strAddress) >= 1 && Asked("127.0.0.1") > nBefore, 15000));
        Assert.True(WaitUntil(() => Asked(unreachable.m_strAddress) >= 2, 20000));

        // The figures are kept per unit: the local storage's own, and each camera's from its device.
        Dictionary<uint, SnmpData> figures = (Dictionary<uint, SnmpData>)typeof(StrgSystemMan).GetField("m_dicSnmpData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f.Strg);
        // The dictionary is read while its lock is held, since polling goes on in the background.
        lock (figures)
        {
            Assert.True(figures[DEF_NETWORK.LOCAL_STORAGE_UID].m_nTotalSize > 0);
            Assert.Equal((int)NVR_SNMP_RESPONSE_CODE.OK, figures[cam1.m_nUID].m_nResCode);
            Assert.Equal((int)NVR_SNMP_RESPONSE_CODE.DEVICE_CH_CONNECT_FAIL, figures[cam2.m_nUID].m_nResCode);
        }
    }
}
