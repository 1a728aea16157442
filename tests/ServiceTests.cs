/*
 * Checks the service's control requests and how it fans them out to the other managers.
 * ServiceTests only reads what each peer received while StartService ran, as captured in
 * f.AtStart. ServiceControlTests clears the peers and then sends start, stop, restart, system
 * init, storage connect and disconnect, object add and delete, login, manual recording, upload and
 * configuration requests. It asserts which peers got a request or event and which result code came
 * back. Because all classes share one service instance, tests that remove or replace the local
 * server restore it before they end, since later tests read f.Local.
 */
using System.IO;
using System.Linq;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using PipeLibrary;
using Xunit;
using static StrgFixture;

[Collection("StrgSystemMan")]
public class ServiceTests
{
    readonly StrgFixture f;

    public ServiceTests(StrgFixture fixture)
    {
        // There is no Clear here. This class only reads the AtStart snapshot, which holds copied
        // lists, so clearing the peers would not change it anyway.
        f = fixture;
    }

    [Fact]
    public void StartService_LoadsServerFromDatabaseAndSendsNetworkSettings()
    {
        // Single requires exactly one REQ_SET_OBJECT at start-up. Its data is the local server the
        // service loaded from the seeded database row.
        StorageServer local = (StorageServer)f.AtStart[MAN_TYPE.SOLRALIX_NETWORK_MONITOR].Requests.Single(r => r.m_nCommand == REQ_TYPE.REQ_SET_OBJECT).m_lstData[0];
        Assert.Equal("seeded", local.m_strName);
        Assert.Equal(DEF_NETWORK.LOCAL_STORAGE_UID, local.m_nUID);
        Assert.Equal("127.0.0.1", local.m_NetworkInfo.m_lstNicInfo[0].m_strIPAddress);
        Assert.Equal("02:00:00:00:00:01", local.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress);
        Assert.Equal(2, local.m_NetworkInfo.m_nNicUseCount);
        // This machine's network cards and disks.
        Assert.Equal(SystemServiceTests.SystemMacs(), local.m_SystemCfg.m_lstNicInfo.Select(n => n.m_strMACAddress));
        // Only fixed, ready drives are checked. Each must appear in the server's disk list with
        // the same name and total size; extra entries are not rejected.
        foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            Assert.Contains(local.m_lstDiskInfo, d => d.m_strName == drive.Name && d.m_nTotalSpace == drive.TotalSize);

        RequestObj network = f.AtStart[MAN_TYPE.SOLRALIX_NETWORK_MANAGER].Requests.Single(r => r.m_nCommand == REQ_TYPE.REQ_SET_OBJECT_STORAGE_NETWORK);
        // The network manager got the same NetworkInfo object that the server sent to the monitor
        // holds.
        Assert.Same(local.m_NetworkInfo, network.m_lstData[0]);
        // Both the sequence peer and the network event peer were told the storage network changed.
        Assert.Contains(f.AtStart[MAN_TYPE.SOLRALIX_STRG_SEQUENCE].Events, e => e.m_nCommand == EVENT_TYPE.EVT_UPDATE_STORAGE_NETWORK);
        Assert.Contains(f.AtStart[MAN_TYPE.SOLRALIX_NETWORK_EVENT].Events, e => e.m_nCommand == EVENT_TYPE.EVT_UPDATE_STORAGE_NETWORK);
    }
}

[Collection("StrgSystemMan")]
public class ServiceControlTests
{
    readonly StrgFixture f;

    public ServiceControlTests(StrgFixture fixture)
    {
        f = fixture;
        // Clears the peers, which also drops any Answer override left by an earlier test.
        f.Clear();
    }

    [Fact]
    public void ServiceStartStopRestartRequests_FanOutAndAnswer()
    {
        // Kept so the restart below can be checked for holding on to this exact object.
        NetworkInfo info = f.Local.m_NetworkInfo;

        RequestObj start = f.Ask(Req(REQ_TYPE.SERVICE_START, info));
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, start.m_nResCode);
        Assert.NotNull(Got(f.Record, REQ_TYPE.SERVICE_START));
        // The start reaches the recording peer but not the database peer. Its event goes to the
        // sequence peer and not to the monitor or the client.
        Assert.Null(Got(f[MAN_TYPE.SOLRALIX_RECORD_OPSYS], REQ_TYPE.SERVICE_START));
        Assert.NotNull(GotEvent(f[MAN_TYPE.SOLRALIX_STRG_SEQUENCE], EVENT_TYPE.SERVICE_START));
        Assert.Null(GotEvent(f.Monitor, EVENT_TYPE.SERVICE_START));
        Assert.Null(GotEvent(f.Client, EVENT_TYPE.SERVICE_START));

        // A stream that two clients watch is closed at the device side once.
        Camera cam = NewCamera();
        // A camera with no parent device, registered directly.
        f.Add(cam);
        MediaReq media = new MediaReq { m_nUID = cam.m_nUID, m_nVideoUID = cam.m_nUID };
        f.Ask(Req(REQ_TYPE.REQUEST_MEDIA_OPEN1, media));
        // Opening the same camera from the master peer shares the stream opened just before.
        f.Ask(Req(REQ_TYPE.REQUEST_MEDIA_OPEN1, new MediaReq { m_nUID = cam.m_nUID, m_nVideoUID = cam.m_nUID }), f[MAN_TYPE.MAN_TYPE_NVR_MASTER]);
        Assert.NotNull(f.Ask(Req(REQ_TYPE.SERVICE_STOP)));
        Assert.NotNull(Got(f.Network, REQ_TYPE.SERVICE_STOP));
        // Filters by the agent ID read from the first open's request object, so only closes of
        // this shared stream are counted. Exactly one is expected, even though two clients had it
        // open.
        Assert.Single(All(f.Record.m_lstRequest, r => r.m_nCommand == REQ_TYPE.REQUEST_MEDIA_CLOSE1 && ((MediaReq)r.m_lstData[0]).m_nAgentMID == media.m_nAgentMID));
        // Stopping the service drops registered cameras but keeps the local server.
        Assert.Null(f.Strg.GetUnitWithUID(cam.m_nUID));
        Assert.NotNull(f.Local);

        // A restart that carries network settings sends SYSTEM_INIT to the network manager and
        // keeps the given NetworkInfo object itself.
        Assert.NotNull(f.Ask(Req(REQ_TYPE.SERVICE_RESTART, info)));
        Assert.NotNull(Got(f.Network, REQ_TYPE.SYSTEM_INIT));
        Assert.Same(info, f.Local.m_NetworkInfo);
        Assert.NotNull(GotEvent(f[MAN_TYPE.SOLRALIX_STRG_SEQUENCE], EVENT_TYPE.SERVICE_RESTART));

        // A restart with no settings leaves no local record: a start then fails with -1, as a
        // restart does, and a system init brings the record back.
        StorageServer local = f.Local;
        Assert.NotNull(f.Ask(Req(REQ_TYPE.SERVICE_RESTART)));
        Assert.Null(f.Local);
        // Uses Send's return code, because a refused start here is reported as -1 by Send.
        Assert.Equal(-1, f.Client.Send(Req(REQ_TYPE.SERVICE_START, info)));
        // System init with the saved server brings back the local record, which later tests need.
        f.Ask(Req(REQ_TYPE.SYSTEM_INIT, local));
        Assert.Same(local, f.Local);
    }

    [Fact]
    public void SystemInit_ReplacesLocalServerAndReinitialisesManagers()
    {
        // LocalCopy has its own network settings, so renaming it does not touch the current local
        // server until the request is handled.
        StorageServer su = f.LocalCopy();
        su.m_strName = "renamed";

        RequestObj res = f.Ask(Req(REQ_TYPE.SYSTEM_INIT, su));
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, res.m_nResCode);
        Assert.Equal("renamed", f.Local.m_strName);
        // The recording peer receives the new server's NetworkInfo object itself.
        Assert.Same(su.m_NetworkInfo, Got(f.Record, REQ_TYPE.SYSTEM_INIT).m_lstData[0]);
        // The rename also reaches the database peer's storage row.
        Assert.Equal("renamed", f.Db.m_dicStorage[DEF_NETWORK.LOCAL_STORAGE_UID].m_strName);
    }

    [Fact]
    public void StorageConnect_LogsInMasterAndDisconnectDeleteRemovesIt()
    {
        // The password is sent Base64-encoded. A wrong one is refused with the login error code
        // cast to RES_CODE, and no unit is created.
        StorageServer wrong = new StorageServer { m_nUID = 2, m_strUserID = "admin", m_strPassword = Encode("bad") };
        Assert.Equal((RES_CODE)MSG_ERR_CODE.SERVER_LOGIN_INVALID_PASSWORD, f.Ask(Req(REQ_TYPE.STORAGE_CONNECT, wrong)).m_nResCode);
        Assert.Null(f.Strg.GetUnitWithUID(2));

        StorageServer master = new StorageServer { m_nUID = 2, m_strUserID = "admin", m_strPassword = Encode("4321") };
        master.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress = "02:00:00:00:00:09";
        master.m_NetworkInfo.m_lstNicInfo[1].m_strMACAddress = "00:00:00:00:00:00";
        RequestObj res = f.Ask(Req(REQ_TYPE.STORAGE_CONNECT, master));
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, res.m_nResCode);
        Assert.Equal((int)ST_OBJ.ACTIVE, f.Strg.GetUnitWithUID(2).m_nStatus);
        // The service fills the disk list of the server object that was sent.
        Assert.NotEmpty(master.m_lstDiskInfo);
        // Its network cards differ from the local ones: the agent gets the settings, the users the event.
        Assert.NotNull(Got(f.Monitor, REQ_TYPE.SERVICE_START));
        Assert.NotNull(GotEvent(f[MAN_TYPE.USER], EVENT_TYPE.SERVICE_START));
        // Exactly two ADD requests reach the monitor peer for this connect.
        Assert.Equal(2, All(f.Monitor.m_lstRequest, r => r.m_nCommand == REQ_TYPE.ADD).Count);

        f.Ask(Req(REQ_TYPE.STORAGE_DISCONNECT, master));
        // Disconnect keeps the unit but marks it inactive; only DELETE removes it from the service
        // and the database row.
        Assert.Equal((int)ST_OBJ.INACTIVE, f.Strg.GetUnitWithUID(2).m_nStatus);
        f.Ask(Req(REQ_TYPE.DELETE, master));
        Assert.Null(f.Strg.GetUnitWithUID(2));
        Assert.False(f.Db.m_dicStorage.ContainsKey(2));

        // A server with one network card whose first address is the local one's.
        StorageServer single = new StorageServer { m_nUID = 3, m_strUserID = "admin", m_strPassword = Encode("4321") };
        single.m_NetworkInfo.m_lstNicInfo.RemoveAt(1);
        single.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress = f.Local.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress;
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.STORAGE_CONNECT, single)).m_nResCode);
        Assert.Equal((int)ST_OBJ.ACTIVE, f.Strg.GetUnitWithUID(3).m_nStatus);
        // Deleted so this UID is not left registered for later tests.
        f.Ask(Req(REQ_TYPE.DELETE, single));
    }

    [Fact]
    public void DeviceConnect_AssignsMulticastAndTellsRecordingAndCodec()
    {
        Device dev = new Device { m_nUID = NewUID(), m_strName = "dev" };
        Camera cam = NewCamera(dev.m_nUID);
        // The test sets activation index 3 and expects the address 239.1.1.3. The seeded server's
        // multicast address is 239.1.1.1.
        cam.m_nActivationIndex = 3;

        RequestObj res = f.Ask(Req(REQ_TYPE.REQ_DEVICE_CONNECT, dev, cam));
        Assert.NotNull(res);
        Assert.Equal("239.1.1.3", ((Camera)f.Strg.GetUnitWithUID(cam.m_nUID)).m_strMulticastAddress);
        // Looks for a REQ_ADD_OBJECT whose data list contains this camera.
        Assert.NotNull(Find(f.Record.m_lstRequest, r => r.m_nCommand == REQ_TYPE.REQ_ADD_OBJECT && r.m_lstData.Contains(cam)));
        Assert.NotNull(Got(f.Network, REQ_TYPE.REQ_DEVICE_CONNECT));
        Assert.NotNull(GotEvent(f[MAN_TYPE.MAN_SHARE], EVENT_TYPE.NOT_ADD_OBJECT));
    }

    [Fact]
    public void AddAndDeleteObject_FillUserListsAndNotifyManagers()
    {
        // Parent 55 makes this a client user; the second user's parent is the local storage UID.
        // NewUID in the names keeps them unique across tests.
        User client = new User { m_nUID = NewUID(), m_nParentPID = 55, m_nType = UNIT_TYPE.USER, m_strName = "viewer" + NewUID(), m_strPassword = Encode("pw") };
        User master = new User { m_nUID = NewUID(), m_nParentPID = DEF_NETWORK.LOCAL_STORAGE_UID, m_nType = UNIT_TYPE.USER, m_strName = "master" + NewUID(), m_strPassword = Encode("pw") };
        f.Add(client, master);
        Assert.NotNull(Got(f.Record, REQ_TYPE.REQ_ADD_OBJECT));
        // Adding goes to the recording peer as a request and to the share peer as an event, but
        // not to the database peer or as an event to the recording peer.
        Assert.Null(Got(f[MAN_TYPE.SOLRALIX_RECORD_OPSYS], REQ_TYPE.REQ_ADD_OBJECT));
        Assert.NotNull(GotEvent(f[MAN_TYPE.MAN_SHARE], EVENT_TYPE.NOT_ADD_OBJECT));
        Assert.Null(GotEvent(f.Record, EVENT_TYPE.NOT_ADD_OBJECT));

        // Only the client list is searched at login; a local user is there only in client mode.
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.CLIENT_LOGIN, new User { m_strName = client.m_strName, m_strPassword = Encode("pw") })).m_nResCode);
        Assert.Equal((RES_CODE)MSG_ERR_CODE.SERVER_LOGIN_INVALID_USER_ID, f.Ask(Req(REQ_TYPE.CLIENT_LOGIN, new User { m_strName = master.m_strName, m_strPassword = Encode("pw") })).m_nResCode);

        Assert.NotNull(f.Ask(Req(REQ_TYPE.REQ_DELETE_OBJECT, client)));
        // The delete is forwarded to the network manager and announced to the client peer.
        Assert.NotNull(Got(f.Network, REQ_TYPE.REQ_DELETE_OBJECT));
        Assert.NotNull(GotEvent(f[MAN_TYPE.CLIENT], EVENT_TYPE.NOT_DELETE_OBJECT));
    }

    [Fact]
    public void ClientLogin_ChecksDigestAnswer()
    {
        // The password is stored as plain text, not through Encode, because the digest below is
        // built from the same text. The permission value 7 is checked on the login answer.
        User stored = new User { m_nUID = NewUID(), m_nParentPID = 55, m_nType = UNIT_TYPE.USER, m_strName = "digest" + NewUID(), m_strPassword = "secret", m_nFuncPermission = 7 };
        f.Add(stored);

        // Builds the answer in HTTP digest form, without qop: MD5 of MD5(name:realm:password), the
        // nonce and MD5(method:uri). The password only enters the inner hash, so a wrong password
        // changes the response. An unknown name is refused with the invalid-user-ID code instead.
        User Login(string pw, string name) => new User
        {
            m_loginMode = LOGIN_MODE.MANUAL_LOGIN, m_strName = name, m_strRealm = "realm", m_strNonce = "n1", m_strCommand = "GET", m_strUri = "/",
            m_strResponse = CommonUtil.Utility.EncodeMD5(CommonUtil.Utility.EncodeMD5(name + ":realm:" + pw) + ":n1:" + CommonUtil.Utility.EncodeMD5("GET:/")),
        };

        RequestObj ok = f.Ask(Req(REQ_TYPE.CLIENT_LOGIN, Login("secret", stored.m_strName)));
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, ok.m_nResCode);
        Assert.Equal(stored.m_nUID, ((User)ok.m_lstData[0]).m_nUID);
        Assert.Equal(7u, ((User)ok.m_lstData[0]).m_nFuncPermission);
        Assert.Equal((RES_CODE)MSG_ERR_CODE.SERVER_LOGIN_INVALID_PASSWORD, f.Ask(Req(REQ_TYPE.CLIENT_LOGIN, Login("wrong", stored.m_strName))).m_nResCode);
        Assert.Equal((RES_CODE)MSG_ERR_CODE.SERVER_LOGIN_INVALID_USER_ID, f.Ask(Req(REQ_TYPE.CLIENT_LOGIN, Login("secret", "nobody"))).m_nResCode);
    }

    [Fact]
    public void ManualRecord_NoDiskAnswerRaisesDiskUsageEvent()
    {
        // Replaces the recording peer's reply. It sets the no-disk code and adds a record naming
        // disk 3, then passes the request through OnResponseEx. Clear in the next test's
        // constructor removes this override.
        f.Record.Answer = r =>
        {
            r.m_nResCode = RES_CODE.RES_CODE_NO_DISK_FOR_CONT_RECORDING;
            r.m_lstData.Add(new CommonLib.Units.Record { m_CurrRecDisk = 3 });
            return f.Record.OnResponseEx(r);
        };
        RequestObj res = f.Ask(Req(REQ_TYPE.MANUAL_RECORD));
        Assert.Equal(RES_CODE.RES_CODE_NO_DISK_FOR_CONT_RECORDING, res.m_nResCode);
        // The disk number from the reply reaches the UI peer as the parameter of a disk-usage
        // event.
        Assert.Equal(3, GotEvent(f[MAN_TYPE.MAN_TYPE_UI], EVENT_TYPE.EVT_DISK_USAGE_CHANGED).m_nParam);
    }

    [Fact]
    public void SoftwareUploadAndConfiguration_RouteCamerasToCodecAndAnswerServer()
    {
        // A camera upload is forwarded to the network manager, while a storage-server upload is
        // answered without forwarding.
        f.Ask(Req(REQ_TYPE.SW_UPLOAD, new SwUpgrade { m_nUnitType = UNIT_TYPE.UNIT_CAMERA_NCAM, m_nUID = 9 }));
        Assert.NotNull(Got(f.Network, REQ_TYPE.SW_UPLOAD));
        Assert.NotNull(f.Ask(Req(REQ_TYPE.SW_UPLOAD, new SwUpgrade { m_nUnitType = UNIT_TYPE.UNIT_SERVER_STRG })));

        f.Ask(Req(REQ_TYPE.CONFIG_IMPORT, new CfgImport { m_nUnitType = UNIT_TYPE.UNIT_CAMERA_PIX }));
        Assert.NotNull(Got(f.Network, REQ_TYPE.CONFIG_IMPORT));
        Assert.NotNull(f.Ask(Req(REQ_TYPE.CONFIG_EXPORT, new CfgExport { m_nUnitType = UNIT_TYPE.UNIT_SERVER_STRG })));
        // Checked before the camera export is sent, because Got finds any CONFIG_EXPORT in the
        // list.
        Assert.Null(Got(f.Network, REQ_TYPE.CONFIG_EXPORT));
        f.Ask(Req(REQ_TYPE.CONFIG_EXPORT, new CfgExport { m_nUnitType = UNIT_TYPE.UNIT_CAMERA_ENC }));
        Assert.NotNull(Got(f.Network, REQ_TYPE.CONFIG_EXPORT));
    }
}
