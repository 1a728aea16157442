/*
 * Tests settings requests. Image tag rows go through ARB_INSERT, ARB_SELECT, ARB_UPDATE and
 * ARB_DELETE, with success judged by Client.Send's return code. Network disks are checked against
 * the database dictionary and the local server's disk list. Storage record, backup, network, DDNS,
 * system, NTP and analytics-camera settings are checked on f.Local and on what the recording and
 * NTP peers receive. Tests that delete the local server or move its address put it back in finally
 * blocks, so later tests still find the seeded state.
 */
using System.Linq;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using Xunit;
using static StrgFixture;

// An image tag row as a client sends it; the database stand-in tells rows apart by m_nUID.
public class ImageTag : BaseObj
{
    /// <summary>
    /// The database keeps rows apart by this UID, so a row with an existing UID updates that row.
    /// </summary>
    public uint m_nUID;
    public string m_strTag;
}

[Collection("StrgSystemMan")]
public class SettingTests
{
    readonly StrgFixture f;

    public SettingTests(StrgFixture fixture)
    {
        f = fixture;
        f.Clear();
    }

    [Fact]
    public void ImageTags_AddListUpdateDeleteOneAndAll()
    {
        ImageTag a = new ImageTag { m_nUID = 1, m_strTag = "a" }, b = new ImageTag { m_nUID = 2, m_strTag = "b" };
        // Send returns 0 when the row is accepted.
        Assert.Equal(0, f.Client.Send(Req(REQ_TYPE.ARB_INSERT, a)));
        Assert.Equal(0, f.Client.Send(Req(REQ_TYPE.ARB_INSERT, b)));

        RequestObj list = Req(REQ_TYPE.ARB_SELECT);
        Assert.Equal(0, f.Client.Send(list));
        // The rows are read from the sent request object after Send returns, in insert order.
        Assert.Equal(new BaseObj[] { a, b }, list.m_lstData);

        ImageTag a2 = new ImageTag { m_nUID = 1, m_strTag = "a2" };
        Assert.Equal(0, f.Client.Send(Req(REQ_TYPE.ARB_UPDATE, a2)));
        // The update replaces the row with UID 1 in place; the order stays a then b.
        Assert.Equal(new BaseObj[] { a2, b }, f.Db.m_lstImageTag);

        Assert.Equal(0, f.Client.Send(Req(REQ_TYPE.ARB_DELETE, SUB_REQ_TYPE.SINGLE, a2)));
        Assert.Equal(new BaseObj[] { b }, f.Db.m_lstImageTag);
        // Deleting a row that is already gone returns -1.
        Assert.Equal(-1, f.Client.Send(Req(REQ_TYPE.ARB_DELETE, SUB_REQ_TYPE.SINGLE, a2)));

        f.Client.Send(Req(REQ_TYPE.ARB_INSERT, a));
        // Without the SINGLE sub-command, ARB_DELETE removes every row; the empty tag only fills
        // the request.
        Assert.Equal(0, f.Client.Send(Req(REQ_TYPE.ARB_DELETE, new ImageTag())));
        Assert.Empty(f.Db.m_lstImageTag);
    }

    [Fact]
    public void NetworkDisks_CreateUpdateDeleteAndRefuseWithoutLocalServer()
    {
        // The disk dictionary is keyed by name and is kept across tests, so NewUID makes the name
        // unique.
        string name = @"N:\nas" + NewUID();
        NetworkDiskInfo disk = new NetworkDiskInfo { m_strName = name, m_nDriveType = DRIVE_TYPE.DRIVE_REMOTE };
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.NETWORK_DISK_CREATE, disk)).m_nResCode);
        // The created disk object is stored as sent, both in the database dictionary and in the
        // local disk list.
        Assert.Same(disk, f.Db.m_dicNetworkDisk[name]);
        Assert.Contains(disk, f.Local.m_lstDiskInfo);
        Assert.NotNull(Got(f.Record, REQ_TYPE.NETWORK_DISK_CREATE));

        NetworkDiskInfo changed = new NetworkDiskInfo { m_strName = name, m_nDriveType = DRIVE_TYPE.DRIVE_REMOTE, m_nTotalSpace = 5 };
        f.Ask(Req(REQ_TYPE.NETWORK_DISK_UPDATE, changed));
        Assert.Same(changed, f.Db.m_dicNetworkDisk[name]);
        Assert.Contains(changed, f.Local.m_lstDiskInfo);
        // An update replaces the disk entry with the same name rather than adding a second one.
        Assert.DoesNotContain(disk, f.Local.m_lstDiskInfo);

        f.Ask(Req(REQ_TYPE.NETWORK_DISK_DELETE, changed));
        Assert.False(f.Db.m_dicNetworkDisk.ContainsKey(name));
        Assert.DoesNotContain(f.Local.m_lstDiskInfo, d => d.m_strName == name);

        StorageServer local = f.Local;
        // Removes the local server so a disk create can be checked without it.
        f.Ask(Req(REQ_TYPE.DELETE, local));
        try
        {
            // Send returns a nonzero refusal code, and the disk is not stored.
            Assert.Equal(775, f.Client.Send(Req(REQ_TYPE.NETWORK_DISK_CREATE, disk)));
            Assert.False(f.Db.m_dicNetworkDisk.ContainsKey(name));
        }
        finally
        {
            // The finally block marks the server active and re-adds it even if an assertion fails,
            // because later tests need f.Local.
            local.m_nStatus = (int)ST_OBJ.ACTIVE;
            f.Add(local);
        }
    }

    [Fact]
    public void StorageRecordAndBackup_AreStoredAndForwarded()
    {
        RecordInfo record = new RecordInfo();
        Assert.NotNull(f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_RECORD, record)));
        Assert.Same(record, f.Local.m_RecordInfo);
        Assert.Equal(SUB_REQ_TYPE.STORAGE_RECORD, Got(f.Record, REQ_TYPE.UPDATE).m_nSubCommand);

        BackupInfo backup = new BackupInfo();
        f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_BACKUP, backup));
        Assert.Same(backup, f.Local.m_BackupInfo);

        // A RecordInfo sent under STORAGE_BACKUP is refused with INVALID_PARAM, and the stored
        // backup is left unchanged.
        Assert.Equal(RES_CODE.INVALID_PARAM, f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_BACKUP, record)).m_nResCode);
        Assert.Same(backup, f.Local.m_BackupInfo);
    }

    [Fact]
    public void StorageNetwork_RestartsOnlyWhenAddressesChange()
    {
        StorageServer same = f.LocalCopy();
        // Only the HTTP port changes. The client gets a NETWORK_INFO event, and no SYSTEM_INIT
        // goes to the recording peer.
        same.m_NetworkInfo.m_nHTTPPort = 8081;
        Assert.NotNull(f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_NETWORK, same)));
        EventObj evt = GotEvent(f.Client, EVENT_TYPE.NETWORK);
        Assert.Equal(SUB_EVENT_TYPE.NETWORK_INFO, evt.m_nSubCommand);
        Assert.Same(same.m_NetworkInfo, evt.m_lstData[0]);
        Assert.Null(Got(f.Record, REQ_TYPE.SYSTEM_INIT));

        StorageServer moved = f.LocalCopy();
        moved.m_NetworkInfo.m_lstNicInfo[0].m_strIPAddress = "127.0.0.2";
        // Taken before the move, so the finally block can put the original address back.
        StorageServer back = f.LocalCopy();
        using (DdnsServer ddns = new DdnsServer(SystemServiceTests.DdnsUrl, "good"))
        try
        {
            // With DDNS in use, the move registers the new address.
            f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_DDNS, new DDNSInfo { m_nDDNSType = DDNS_TYPE.VENDOR, m_nUseDDNS = 1 }));
            f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_NETWORK, moved));
            Assert.Same(moved.m_NetworkInfo, Got(f.Record, REQ_TYPE.SYSTEM_INIT).m_lstData[0]);
            Assert.Equal("127.0.0.2", f.Local.m_NetworkInfo.m_lstNicInfo[0].m_strIPAddress);
            Assert.Contains("&myip=127.0.0.2 ", ddns.Requests.Last());
        }
        finally
        {
            // Restores the address first, then turns DDNS off; m_nUseDDNS is left at its default.
            f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_NETWORK, back));
            f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.STORAGE_DDNS, new DDNSInfo { m_nDDNSType = DDNS_TYPE.VENDOR }));
        }
    }

    [Fact]
    public void SystemSetting_CopiesWindowsAndDiscardSettingsAndForwardsACopy()
    {
        StorageServer setting = new StorageServer();
        setting.m_SystemCfg.m_strWindowsID = "win" + NewUID();
        // Kept equal to the current value, so only the Windows ID and the record discard duration
        // differ.
        setting.m_SystemCfg.m_nEventDiscardDuration = f.Local.m_SystemCfg.m_nEventDiscardDuration;
        setting.m_RecordInfo.m_nFSEventDiscardDuration = 7;

        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.SYSTEM_SETTING, setting)).m_nResCode);
        Assert.Equal(setting.m_SystemCfg.m_strWindowsID, f.Local.m_SystemCfg.m_strWindowsID);
        Assert.Equal(7, f.Local.m_RecordInfo.m_nFSEventDiscardDuration);
        // The recording peer gets a separate object that has the local server's UID.
        StorageServer sent = (StorageServer)Find(f.Record.m_lstRequest, r => r.m_nSubCommand == SUB_REQ_TYPE.SYSTEM_SETTING).m_lstData[0];
        Assert.Equal(f.Local.m_nUID, sent.m_nUID);
        Assert.NotSame(f.Local, sent);
    }

    [Fact]
    public void NtpClientInfo_IsStoredAndSentToTheNtpManager()
    {
        StorageServer ntp = new StorageServer { m_NTPInfo = new BaseObj() };
        f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.NTP_CLIENT_INFO, ntp));
        // The NTP info object itself is stored on the local server, and the update is forwarded to
        // the NTP peer.
        Assert.Same(ntp.m_NTPInfo, f.Local.m_NTPInfo);
        Assert.Equal(SUB_REQ_TYPE.NTP_CLIENT_INFO, Got(f[MAN_TYPE.NTP], REQ_TYPE.UPDATE).m_nSubCommand);
    }

    [Fact]
    public void VaCameraList_SetsTheFlagOnKnownCameras()
    {
        Camera cam = NewCamera();
        f.Add(cam);
        // The second camera's UID is unregistered. The request still succeeds, and that camera is
        // not added.
        RequestObj res = f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.VA_CAMERA_LIST, new Camera { m_nUID = cam.m_nUID, m_bUseVA = true }, new Camera { m_nUID = 77777 }));
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, res.m_nResCode);
        Assert.True(((Camera)f.Strg.GetUnitWithUID(cam.m_nUID)).m_bUseVA);
        Assert.Null(f.Strg.GetUnitWithUID(77777));
    }
}
