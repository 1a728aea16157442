using System.Linq;
using System.Reflection;
using CommonLib;
using CommonLib.Units;
using DllStrgSystemMan;
using Xunit;
using static StrgFixture;

[Collection("StrgSystemMan")]
public class EventTests
{
    readonly StrgFixture f;

    public EventTests(StrgFixture fixture)
    {
        f = fixture;
        f.Clear();
    }

    int Raise(EVENT_TYPE cmd, uint uid, int param = 0) => f.Network.SendEvent(new EventObj { m_nCommand = cmd, m_nUID = uid, m_nParam = param });

    int Raised(EVENT_TYPE cmd, uint uid) => All(f[MAN_TYPE.SOLRALIX_STRG_SEQUENCE].m_lstEvent, e => e.m_nCommand == cmd && e.m_nUID == uid).Count;

    [Fact]
    public void Motion_RaisedOnceInsideTheDiscardWindow()
    {
        Camera cam = NewCamera();
        f.Add(cam);
        // Both motion events are accepted with 0, but the second falls inside the discard window
        // and is not passed on.
        Assert.Equal(0, Raise(EVENT_TYPE.MOTION_DETECT, cam.m_nUID));
        Assert.Equal(0, Raise(EVENT_TYPE.MOTION_DETECT, cam.m_nUID));
        Assert.Equal(1, Raised(EVENT_TYPE.MOTION_DETECT, cam.m_nUID));
        // Audio keeps its own time, so it is not held back by the motion event.
        Raise(EVENT_TYPE.AUDIO_DETECT, cam.m_nUID);
        Assert.Equal(1, Raised(EVENT_TYPE.AUDIO_DETECT, cam.m_nUID));
    }

    [Fact]
    public void InactiveOrUnknownCamera_IsRefused()
    {
        // The camera is added as not activated; motion and video loss are refused with different
        // codes, and a UID that was never added gets RES_CODE_ERROR_NOT_EXIST_UID.
        Camera cam = NewCamera(0, false);
        f.Add(cam);
        Assert.Equal((int)RES_CODE.RES_CODE_ERROR_NOT_ACTIVATED_CAM, Raise(EVENT_TYPE.MOTION_DETECT, cam.m_nUID));
        Assert.Equal((int)MSG_ERR_CODE.EVENT_SINGLE_ACTIVATED_CAMERA, Raise(EVENT_TYPE.VIDEO_LOSS, cam.m_nUID));
        Assert.Equal((int)RES_CODE.RES_CODE_ERROR_NOT_EXIST_UID, Raise(EVENT_TYPE.FACE_DETECT, 88888));
        Assert.Equal(0, Raised(EVENT_TYPE.MOTION_DETECT, cam.m_nUID));
    }

    [Fact]
    public void AlarmIn_RaisesPresetPtzAndNotifiesDiskLogAndRemote()
    {
        Device dev = new Device { m_nUID = NewUID() };
        AlarmIn alarm = new AlarmIn { m_nUID = NewUID(), m_nParentPID = dev.m_nUID, m_nPreset = 3 };
        alarm.m_byteOID[8] = 1;
        Camera cam = NewCamera(dev.m_nUID);
        // The camera is tied to the alarm through its list of linked alarm-in UIDs, and the
        // alarm's preset 3 is expected as the index of the single PTZ item.
        cam.m_lstLinkedAlarmInUID.Add(alarm.m_nUID);
        f.Add(dev, alarm, cam);

        Raise(EVENT_TYPE.ALARM_IN, alarm.m_nUID);
        PtzCtrl ptz = (PtzCtrl)Got(f.Network, REQ_TYPE.PTZ_CTRL).m_lstData[0];
        Assert.Equal(cam.m_nUID, ptz.m_nUID);
        Assert.Equal(3u, ptz.m_lstItem.Single().m_nIndex);
        // The disk and log managers get the camera's UID, while the remote manager gets the
        // alarm's own UID.
        Assert.Equal(cam.m_nUID, GotEvent(f[MAN_TYPE.DISK_MAN], EVENT_TYPE.ALARM_IN).m_nUID);
        Assert.Equal(cam.m_nUID, GotEvent(f[MAN_TYPE.LOG_MAN], EVENT_TYPE.ALARM_IN).m_nUID);
        Assert.Equal(alarm.m_nUID, GotEvent(f[MAN_TYPE.REMOTE_MAN], EVENT_TYPE.ALARM_IN).m_nUID);

        // A second alarm inside the discard window raises nothing.
        f.Clear();
        Raise(EVENT_TYPE.ALARM_IN, alarm.m_nUID);
        Assert.Null(Got(f.Network, REQ_TYPE.PTZ_CTRL));
    }

    [Fact]
    public void IntelligentVideo_RemapsTheEventBits()
    {
        Camera cam = NewCamera();
        f.Add(cam);
        // Input bits 0, 10, 13 and 14 are expected as status bits 0, 6, 9 and 10: bit 0 stays, 10
        // becomes 6, 13 becomes 9 and 14 becomes 10.
        Raise(EVENT_TYPE.INTELLIGENT_VIDEO, cam.m_nUID, (1 << 0) | (1 << 10) | (1 << 13) | (1 << 14));
        Assert.Equal(1, Raised(EVENT_TYPE.INTELLIGENT_VIDEO, cam.m_nUID));

        // The private m_ObjCenter is read by reflection to see the status the manager keeps for
        // the camera.
        ObjectCenter center = (ObjectCenter)typeof(StrgSystemMan).GetField("m_ObjCenter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f.Strg);
        Assert.Equal((1u << 0) | (1u << 6) | (1u << 9) | (1u << 10), center.GetObjectStatus(cam.m_nUID).m_nIVEventType);
    }

    [Fact]
    public void TimeSync_AsksTheMediaManagerForTheCamerasTime()
    {
        Camera cam = NewCamera();
        f.Add(cam);
        Raise(EVENT_TYPE.TIME_SYNC, cam.m_nUID);
        Assert.Equal(cam.m_nUID, ((Unit)Got(f.Network, REQ_TYPE.REQ_ACK_TIMESYNC).m_lstData[0]).m_nUID);
    }
}
