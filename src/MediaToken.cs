/*
 * Holds the identifiers and stream settings for one media request, defaulting to zero UIDs, TCP, a
 * live stream and profile 1.
 */
namespace DllStrgSystemMan;

using CommonLib;

internal class MediaToken
{
    public uint m_nDeviceUID;
    public uint m_nCameraUID;
    public uint m_nVideoUID;
    public uint m_nMediaID;
    public uint m_nMulticastMID;
    public CLIENT_PROTOCOL_TYPE m_nPtclType;
    public STREAM_TYPE m_nStreamType;
    public MAN_TYPE m_nReqMan;
    public int m_nProfileID;

    public MediaToken()
    {
        this.m_nDeviceUID = 0u;
        this.m_nCameraUID = 0u;
        this.m_nVideoUID = 0u;
        this.m_nMediaID = 0u;
        this.m_nMulticastMID = 0u;
        this.m_nPtclType = CLIENT_PROTOCOL_TYPE.TYPE_TCP;
        this.m_nStreamType = STREAM_TYPE.STREAM_LIVE;
        this.m_nReqMan = MAN_TYPE.MANAGER_DBHANDLER_MIN;
        // Profile IDs start at 1 here, while every UID defaults to 0.
        this.m_nProfileID = 1;
    }
}
