/*
 * Tests the service's live-stream handling. Each test registers a camera with its parent device,
 * opens streams with REQUEST_MEDIA_OPEN1 from the client peer or the master peer, and then checks
 * what reached the recording peer (f.Record), what other peers received and which result codes
 * came back. The fixture holds one service instance for all test classes, so every test starts by
 * clearing what the peers have recorded. DeviceRequests filters the recording peer's requests by
 * command and video UID, so a count only covers the camera under test.
 */
using System.Linq;
using CommonLib;
using CommonLib.Units;
using ServiceHost;
using Xunit;
using static StrgFixture;

[Collection("StrgSystemMan")]
public class MediaTests
{
    readonly StrgFixture f;
    readonly PeerMan master;

    public MediaTests(StrgFixture fixture)
    {
        f = fixture;
        // The collection fixture is shared by all test classes. Without this Clear, requests and
        // events from earlier tests would still be in the peers' lists and would skew every count
        // below.
        f.Clear();
        // The NVR master peer acts as a second client, so two opens of one camera come from
        // different peers.
        master = f[MAN_TYPE.MAN_TYPE_NVR_MASTER];
    }

    /// <summary>
    /// Builds a device with a fresh UID and a camera whose parent is that device, and registers
    /// both in one REQ_ADD_OBJECT request. Passing bActive false gives the camera m_bActivated 0.
    /// </summary>
    Camera AddCamera(bool bActive = true)
    {
        Device dev = new Device { m_nUID = NewUID() };
        Camera cam = NewCamera(dev.m_nUID, bActive);
        f.Add(dev, cam);
        return cam;
    }

    /// <summary>
    /// Asserts success here, so a refused open fails the calling test at this point. Returns the
    /// first data item of the answer, which carries the agent and media IDs the service assigned. A
    /// null client means the request goes from the client peer.
    /// </summary>
    MediaReq Open(Camera cam, PeerMan client = null, CLIENT_PROTOCOL_TYPE ptcl = CLIENT_PROTOCOL_TYPE.TYPE_TCP)
    {
        RequestObj res = f.Ask(Req(REQ_TYPE.REQUEST_MEDIA_OPEN1, new MediaReq { m_nParentUID = cam.m_nParentPID, m_nUID = cam.m_nUID, m_nVideoUID = cam.m_nUID, m_nPtclType = ptcl }), client);
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, res.m_nResCode);
        return (MediaReq)res.m_lstData[0];
    }

    /// <summary>
    /// Sends back the IDs from an earlier open. The answer is returned without checks so tests can
    /// assert refusal codes.
    /// </summary>
    RequestObj Close(MediaReq media, PeerMan client = null) =>
        f.Ask(Req(REQ_TYPE.REQUEST_MEDIA_CLOSE1, new MediaReq { m_nAgentMID = media.m_nAgentMID, m_nMediaID = media.m_nMediaID, m_nUID = media.m_nUID, m_nVideoUID = media.m_nVideoUID }), client);

    /// <summary>
    /// Counts only the requests of this command whose first data item has this camera's UID as its
    /// video UID.
    /// </summary>
    int DeviceRequests(REQ_TYPE cmd, Camera cam) =>
        All(f.Record.m_lstRequest, r => r.m_nCommand == cmd && ((MediaReq)r.m_lstData[0]).m_nVideoUID == cam.m_nUID).Count;

    [Fact]
    public void OpenForTwoClients_OpensTheStreamOnceWithAMediaIdEachAndOneMulticastGroup()
    {
        Camera cam = AddCamera();
        MediaReq first = Open(cam, null, CLIENT_PROTOCOL_TYPE.PROTOCOL_UDP_MULTI);
        MediaReq second = Open(cam, master, CLIENT_PROTOCOL_TYPE.PROTOCOL_UDP_MULTI);

        // Two opens of one camera reach the device side only once, because the stream is shared.
        Assert.Equal(1, DeviceRequests(REQ_TYPE.REQUEST_MEDIA_OPEN1, cam));
        // The agent ID is shared by both clients, while each client gets its own media ID,
        // distinct from the agent ID.
        Assert.NotEqual(0u, first.m_nAgentMID);
        Assert.Equal(first.m_nAgentMID, second.m_nAgentMID);
        Assert.NotEqual(first.m_nMediaID, second.m_nMediaID);
        Assert.NotEqual(first.m_nAgentMID, first.m_nMediaID);
        // The multicast group has an ID of its own in the same space, shared by both clients.
        Assert.Equal(first.m_nMulticastMID, second.m_nMulticastMID);
        Assert.DoesNotContain(first.m_nMulticastMID, new[] { 0u, first.m_nAgentMID, first.m_nMediaID, second.m_nMediaID });
    }

    [Fact]
    public void CloseOneThenTheOther_ClosesTheStreamAfterTheLast()
    {
        Camera cam = AddCamera();
        MediaReq first = Open(cam), second = Open(cam, master);

        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, Close(first).m_nResCode);
        // With one client still watching, the device side has not been asked to close yet.
        Assert.Equal(0, DeviceRequests(REQ_TYPE.REQUEST_MEDIA_CLOSE1, cam));
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, Close(second, master).m_nResCode);
        Assert.Equal(1, DeviceRequests(REQ_TYPE.REQUEST_MEDIA_CLOSE1, cam));

        // The agent is gone, so the media ID is no longer known.
        Assert.Equal(RES_CODE.RES_UNIT_NOT_EXIST, Close(first).m_nResCode);
    }

    [Fact]
    public void OpenOnInactiveOrUnknownCamera_IsRefused()
    {
        Camera off = AddCamera(false);
        Assert.Equal(RES_CODE.RES_DEVICE_INACTIVATE, f.Ask(Req(REQ_TYPE.REQUEST_MEDIA_OPEN1, new MediaReq { m_nUID = off.m_nUID, m_nVideoUID = off.m_nUID })).m_nResCode);
        // This UID is never registered, so the service has no unit for it.
        Assert.Equal(RES_CODE.RES_UNIT_NOT_EXIST, f.Ask(Req(REQ_TYPE.REQUEST_MEDIA_OPEN1, new MediaReq { m_nUID = 66666 })).m_nResCode);
        // Neither refused open was passed on to the recording peer.
        Assert.Equal(0, DeviceRequests(REQ_TYPE.REQUEST_MEDIA_OPEN1, off));
    }

    [Fact]
    public void MediaControl_RoundTripsThroughTheDeviceManager()
    {
        Camera cam = AddCamera();
        MediaReq media = Open(cam);
        MediaCtrl ctrl = new MediaCtrl();
        // The control request names the stream by the client's media ID.
        ctrl.m_lstMediaID.Add(media.m_nMediaID);

        Assert.NotNull(f.Ask(Req(REQ_TYPE.MEDIA_CONTROL, ctrl)));
        // The device manager knows the stream by its agent.
        Assert.Equal(media.m_nAgentMID, ((MediaCtrl)Got(f.Record, REQ_TYPE.MEDIA_CONTROL).m_lstData[0]).m_lstMediaID[0]);
    }

    [Fact]
    public void DeviceDisconnectClosesAndConnectReopensTheStream()
    {
        Camera cam = AddCamera();
        Open(cam);
        // A disconnect event for the camera, raised from the network manager peer, closes its open
        // stream on the device side.
        f.Network.SendEvent(new EventObj { m_nCommand = EVENT_TYPE.EVENT_DEVICE_DISCONNECT, m_lstData = { cam } });
        Assert.Equal(1, DeviceRequests(REQ_TYPE.REQUEST_MEDIA_CLOSE1, cam));
        Assert.NotNull(GotEvent(f[MAN_TYPE.SOLRALIX_STRG_SEQUENCE], EVENT_TYPE.EVENT_DEVICE_DISCONNECT));

        f.Network.SendEvent(new EventObj { m_nCommand = EVENT_TYPE.EVENT_DEVICE_CONNECT, m_lstData = { cam } });
        // The count is 2 because the first open at the start of the test is still in the list; the
        // reconnect added one more.
        Assert.Equal(2, DeviceRequests(REQ_TYPE.REQUEST_MEDIA_OPEN1, cam));
    }

    [Fact]
    public void StrgUpdateDisconnect_GoesToRecordingThenClosesTheStreamAndTellsTheManagers()
    {
        Camera cam = AddCamera();
        Open(cam);
        // Uses the Req overload that takes a sub-command.
        RequestObj res = f.Ask(Req(REQ_TYPE.REQ_SET_STRG_UPDATE, SUB_REQ_TYPE.SUB_REQ_DEVICE_DISCONNECT, cam));
        Assert.NotNull(res);
        Assert.NotNull(Got(f.Record, REQ_TYPE.REQ_SET_STRG_UPDATE));
        Assert.Equal(1, DeviceRequests(REQ_TYPE.REQUEST_MEDIA_CLOSE1, cam));
        // Assert.Same checks that the event carries the very camera object sent in the request.
        Assert.Same(cam, GotEvent(f.Network, EVENT_TYPE.EVT_DEVICE_DISCONNECT).m_lstData[0]);
        Assert.NotNull(GotEvent(master, EVENT_TYPE.EVT_DEVICE_DISCONNECT));
    }

    [Fact]
    public void DeactivatingACamera_RemovesItsStreams()
    {
        Camera cam = AddCamera();
        MediaReq media = Open(cam);
        // The update carries a camera with the same UID and m_bActivated set to 0.
        Camera off = (Camera)cam.Copy();
        off.m_bActivated = 0;

        f.Ask(Req(REQ_TYPE.UPDATE, SUB_REQ_TYPE.CAMERA_ACTIVATE, off));
        // The client peer is told the stream closed, by an event that names the camera's UID.
        Assert.Equal(cam.m_nUID, GotEvent(f.Client, EVENT_TYPE.EVENT_MEDIA_CLOSE).m_nUID);
        Assert.Equal(1, DeviceRequests(REQ_TYPE.REQUEST_MEDIA_CLOSE1, cam));
        Assert.Equal(SUB_REQ_TYPE.CAMERA_ACTIVATE, Got(f.Record, REQ_TYPE.UPDATE).m_nSubCommand);
        // After deactivation the service no longer knows the media ID from the earlier open.
        Assert.Equal(RES_CODE.RES_UNIT_NOT_EXIST, Close(media).m_nResCode);
    }

    [Fact]
    public void QueuedEmail_IsMailedWhenTheCamerasNextFrameArrives()
    {
        // A local SMTP listener receives the mail; the using block disposes it when the test ends.
        using (SmtpListener smtp = new SmtpListener())
        {
            // The camera records its own video: its record source UID is 0.
            Camera cam = AddCamera();
            MediaReq media = Open(cam);
            Email mail = new Email { m_Camera = cam, m_strSmtpServer = "127.0.0.1", m_nSmtpPort = smtp.Port, m_strSender = "nvr@localhost", m_strReceiver = "guard@localhost", m_strSubject = "motion" };

            Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.SEND_EMAIL, mail)).m_nResCode);
            // The email request is accepted, but nothing is mailed until a frame arrives.
            Assert.Empty(smtp.Messages);

            // A frame for the stream's agent, sent from the recording peer, is what triggers the
            // queued mail.
            f.Record.SendMedia(new MediaObj { m_nAgentMID = media.m_nAgentMID });
            // Mailing happens asynchronously, so the test polls with WaitFor for up to the default
            // 5000 ms.
            Assert.NotNull(WaitFor(() => Find(smtp.Messages, m => m.Contains("Subject: motion"))));
            // The same frame is also passed on to the MAN_REALTIME peer.
            Assert.NotNull(WaitFor(() => Find(f[MAN_TYPE.MAN_REALTIME].m_lstMedia, m => m.m_nAgentMID == media.m_nAgentMID)));
        }
    }
}
