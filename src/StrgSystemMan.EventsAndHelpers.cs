/*
 * Turns camera and alarm events into forwarded events, logs in masters and clients, and holds
 * helpers for network settings, multicast addressing, PTZ presets, pipe messages and the
 * SNMP-failure list. Most event handlers follow one path. They load the local StorageServer,
 * creating and registering it through GetSystemInfo when it is missing, and check that the unit is
 * an activated camera with video on. They pass the event on through OnEventEx only when
 * m_nEventDiscardDuration seconds have passed since the last event of that kind, and record the
 * new tick in the camera's ObjectStatus. Alarm inputs fan out to their linked cameras, and an
 * alarm with a preset also sends a PTZ request through Request.
 */
using System;

using System.IO.Pipes;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;

using System.Xml.Serialization;
using System.Net;
using System.Net.NetworkInformation;

using Microsoft.Win32;

using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using CommonLib.IManager;

using CommonUtil;
using MSLib;

using PipeLibrary;
using SnmpLib;

namespace DllStrgSystemMan
{
    public partial class StrgSystemMan : BaseMan
    {
        #region Evt_DigitalAutoTracking

        // ----------------------------------------------------------------------
        protected int Evt_DigitalAutoTracking(EventObj EvtObj)
        {
            Unit objUnit;
            StorageServer objStrgUnit;

            objUnit = m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID);
            objStrgUnit = null;

            // Read StorageServe
            objStrgUnit = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            // The local server record is created before the event is checked, so even an event for
            // an unknown UID leaves a StorageServer registered in the object center.
            if (null == objStrgUnit)
            {
                objStrgUnit = new StorageServer();

                GetSystemInfo(ref objStrgUnit);

                m_ObjCenter.AddObject(objStrgUnit);
            }
            
            // Only cameras are handled: other unit types and unknown UIDs give BASE_ERR, and
            // inactive or video-off cameras give their own codes without any status being touched.
            if (null == objUnit) { return (int)MSG_ERR_CODE.BASE_ERR; }
            if (objUnit.GetType() != typeof(Camera)) { return (int)MSG_ERR_CODE.BASE_ERR; }

            if (0 == ((Camera)objUnit).m_bActivated)
            {
                return (int)MSG_ERR_CODE.EVENT_SINGLE_ACTIVATED_CAMERA;
            }

            if (0 == ((Camera)objUnit).m_bVideoOn)
            {
                return (int)MSG_ERR_CODE.EVENT_SINGLE_CAMERA_VIDEO_OFF;
            }
            
            ObjectStatus objStatus = m_ObjCenter.GetObjectStatus(objUnit.m_nUID);

            // With no status record for the camera the event is dropped and 0 is returned, the
            // same as for a throttled event.
            if (null != objStatus)
            {
                // 장비가 최초 디지털 입력을 받았을 때와 입력을 잃었을 때 이벤트 발생시켜버림으로 인해
                // 이벤트 처리측에서 녹화 설정 무시가 발생함.
                // 이를 막기 위해
                // 도입부에 혼잡도 체크를 추가
                uint nCurTime = Win32API.GetTickCount();

                // The event passes only when the tick difference since
                // m_nDigitalAutoTrackingEventTime reaches the discard duration in milliseconds.
                // With a duration of 5, 5000 ticks are needed, so a repeat 3000 ticks later is
                // dropped with 0. Only passed events are stamped, so dropped ones do not extend
                // the wait.
                if (Win32API.GetTickDiff(objStatus.m_nDigitalAutoTrackingEventTime, nCurTime) >= ((uint)objStrgUnit.m_SystemCfg.m_nEventDiscardDuration * 1000))
                {
                    if (true == m_bDispEventLog)
                    {
                        NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]",
                                                                             EvtObj.m_nCommand,
                                                                             EvtObj.m_nSubCommand,
                                                                             EvtObj.m_nUID,
                                                                             EvtObj.m_nParam,
                                                                             EvtObj.m_tEvent.ToLocalTime()));
                    }

                    objStatus.m_nDigitalAutoTrackingEventTime = nCurTime;
                    m_ObjCenter.UpdateObjectStatus(objStatus);

                    // A null sender list is passed, as for the other single-camera events here.
                    return OnEventEx(EvtObj, null);
                }   
            }                
            return 0;
        }
        
        #endregion Evt_DigitalAutoTracking

        #region Evt_DigitalAutoTrackingEnd

        // ----------------------------------------------------------------------
        protected int Evt_DigitalAutoTrackingEnd(EventObj EvtObj)
        {
            Unit objUnit;
            StorageServer objStrgUnit;

            objUnit = m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID);
            objStrgUnit = null;

            // Read StorageServe
            objStrgUnit = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            if (null == objStrgUnit)
            {
                objStrgUnit = new StorageServer();

                GetSystemInfo(ref objStrgUnit);

                m_ObjCenter.AddObject(objStrgUnit);
            }
            
            if (null == objUnit)
            {
                return (int)MSG_ERR_CODE.BASE_ERR;
            }
            if (objUnit.GetType() != typeof(Camera))
            {
                return (int)MSG_ERR_CODE.BASE_ERR;
            }

            if (0 == ((Camera)objUnit).m_bActivated)
            {
                return (int)MSG_ERR_CODE.EVENT_SINGLE_ACTIVATED_CAMERA;
            }

            if (0 == ((Camera)objUnit).m_bVideoOn)
            {
                return (int)MSG_ERR_CODE.EVENT_SINGLE_CAMERA_VIDEO_OFF;
            }

            // ++ 해당 이벤트의 로그를 출력.....
            if (true == m_bDispEventLog)
            {
                NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]",
                                                                     EvtObj.m_nCommand,
                                                                     EvtObj.m_nSubCommand,
                                                                     EvtObj.m_nUID,
                                                                     EvtObj.m_nParam,
                                                                     EvtObj.m_tEvent.ToLocalTime()));
            }

            // Unlike the start event, no discard window applies and no status time is written, so
            // every end event for an activated camera with video on is forwarded.
            return OnEventEx(EvtObj, null);
        }
        
        #endregion Evt_DigitalAutoTrackingEnd

        #region Evt_VideoLoss

        // ----------------------------------------------------------------------
        protected int Evt_VideoLoss(EventObj EvtObj)
        {
            Unit objUnit = m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID);
            StorageServer objStrgUnit = null;

            // Read StorageServe
            objStrgUnit = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            if (null == objStrgUnit)
            {
                objStrgUnit = new StorageServer();

                GetSystemInfo(ref objStrgUnit);

                m_ObjCenter.AddObject(objStrgUnit);
            }

            if (null == objUnit)
            {
                return (int)MSG_ERR_CODE.BASE_ERR;
            }
            if (objUnit.GetType() != typeof(Camera))
            {
                return (int)MSG_ERR_CODE.BASE_ERR;
            }

            if (0 == ((Camera)objUnit).m_bActivated)
            {
                return (int)MSG_ERR_CODE.EVENT_SINGLE_ACTIVATED_CAMERA;
            }

            if (0 == ((Camera)objUnit).m_bVideoOn)
            {
                return (int)MSG_ERR_CODE.EVENT_SINGLE_CAMERA_VIDEO_OFF;
            }

            ObjectStatus objStatus = m_ObjCenter.GetObjectStatus(objUnit.m_nUID);

            if (null != objStatus)
            {
                // 장비가 최초 디지털 입력을 받았을 때와 입력을 잃었을 때 이벤트 발생시켜버림으로 인해
                // 이벤트 처리측에서 녹화 설정 무시가 발생함.
                // 이를 막기 위해
                // 도입부에 혼잡도 체크를 추가
                uint nCurTime = Win32API.GetTickCount();

                // Video loss is forwarded only while the camera's m_nStatus is nonzero; with 0 the
                // event is dropped and 0 is returned. Its own m_nVideoLossEventTime keeps this
                // window apart from the other event kinds.
                if (0 != ((Camera)objUnit).m_nStatus)
                {
                    if (Win32API.GetTickDiff(objStatus.m_nVideoLossEventTime, nCurTime) >= ((uint)objStrgUnit.m_SystemCfg.m_nEventDiscardDuration * 1000))
                    {
                        if (true == m_bDispEventLog)
                        {
                            NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]",
                                                                                    EvtObj.m_nCommand,
                                                                                    EvtObj.m_nSubCommand,
                                                                                    EvtObj.m_nUID,
                                                                                    EvtObj.m_nParam,
                                                                                    EvtObj.m_tEvent.ToLocalTime()));
                        }

                        objStatus.m_nVideoLossEventTime = nCurTime;
                        m_ObjCenter.UpdateObjectStatus(objStatus);

                        return OnEventEx(EvtObj, null);
                    }
                }
            }           
            return 0;
        }

        #endregion Evt_VideoLoss

        #region Evt_AlarmIn

        // ----------------------------------------------------------------------
        protected int Evt_AlarmIn(EventObj EvtObj)
        {
            Unit objUnit;
            // One tick value is taken up front and used for every camera in the loop, so all
            // cameras stamped by this event get the same time.
            uint nCurTime = Win32API.GetTickCount();

            StorageServer objStrgUnit = null;

            // Read StorageServe
            objStrgUnit = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            if (null == objStrgUnit)
            {
                objStrgUnit = new StorageServer();

                GetSystemInfo(ref objStrgUnit);

                m_ObjCenter.AddObject(objStrgUnit);
            }

            objUnit = m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID);
            if (null == objUnit) { return (int)MSG_ERR_CODE.BASE_ERR; }
            // Only AlarmIn units are accepted; the units whose parent UID is the alarm's parent
            // PID are then searched for cameras linked to it.
            if (objUnit.GetType() != typeof(AlarmIn)) { return (int)MSG_ERR_CODE.BASE_ERR; }

            List<Unit> lstCam = m_ObjCenter.GetUnitsWithParentUID(objUnit.m_nParentPID);
            // A null list ends with BASE_ERR, while an empty list falls through to 0.
            if (null == lstCam) { return (int)MSG_ERR_CODE.BASE_ERR; }

            foreach (Unit objCam in lstCam)
            {
                if (objCam.GetType() != typeof(Camera)) { continue; }
                if (0 == ((Camera)objCam).m_bActivated) { continue; }
                if (0 == ((Camera)objCam).m_bVideoOn) { continue; }

                // A camera may list several alarm inputs. Only the entry equal to this alarm's UID
                // is acted on, and the break at the end of the inner loop stops after that first
                // match whether or not the event was forwarded.
                foreach (uint nAlarmInUID in ((Camera)objCam).m_lstLinkedAlarmInUID)
                {
                    if (nAlarmInUID != objUnit.m_nUID) { continue; }

                    ObjectStatus objStatus = m_ObjCenter.GetObjectStatus(objCam.m_nUID);
                    if (null == objStatus) { continue; }

                    // The slot in the camera's per-alarm time array is m_byteOID[8] minus 1: a
                    // value of 1 selects slot 0, and a value of 0 gives -1, which stops checking
                    // this camera.
                    int nAlarmInIndx = ((AlarmIn)objUnit).m_byteOID[8] - 1;

                    if (0 > nAlarmInIndx) { break; }

                    uint[] arAlarmEventTime = objStatus.m_arAlarmEventTime;

                    // A slot past the end of the array also stops this camera without an event,
                    // but the next camera is still tried.
                    if (nAlarmInIndx >= arAlarmEventTime.Length) { break; }

                    // 장비가 최초 디지털 입력을 받았을 때와 입력을 잃었을 때 이벤트 발생시켜버림으로 인해
                    // 이벤트 처리측에서 녹화 설정 무시가 발생함.
                    // 이를 막기 위해
                    // 도입부에 혼잡도 체크를 추가

                    if (Win32API.GetTickDiff(arAlarmEventTime[nAlarmInIndx], nCurTime) >= ((uint)objStrgUnit.m_SystemCfg.m_nEventDiscardDuration * 1000))
                    {
                        if (true == m_bDispEventLog)
                        {
                            NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]",
                                                                                    EvtObj.m_nCommand,
                                                                                    EvtObj.m_nSubCommand,
                                                                                    EvtObj.m_nUID,
                                                                                    EvtObj.m_nParam,
                                                                                    EvtObj.m_tEvent.ToLocalTime()));
                        }

                        EventObj objEvt, objEvt2;
                        List<MAN_TYPE> lstSender, lstSender2;

                        // Each camera keeps a separate time per alarm slot, so one alarm input
                        // linked to two cameras is throttled on each independently. The stamp is
                        // stored before the events are sent.
                        objStatus.m_arAlarmEventTime[nAlarmInIndx] = nCurTime;
                        m_ObjCenter.UpdateObjectStatus(objStatus);

                        // The event for recording and logging names the camera in m_nUID and the
                        // alarm input in m_nParam, and goes only to DISK_MAN and LOG_MAN.
                        objEvt = new EventObj();
                        lstSender = new List<MAN_TYPE>();

                        objEvt.m_nCommand = EVENT_TYPE.ALARM_IN;
                        objEvt.m_nUID = objCam.m_nUID;
                        objEvt.m_nParam = (int)objUnit.m_nUID;
                        objEvt.m_strLogMsg = EvtObj.m_strLogMsg;

                        lstSender.Add(MAN_TYPE.DISK_MAN);
                        lstSender.Add(MAN_TYPE.LOG_MAN);

                        // The preset move is requested before either event goes out.
                        CheckAlarmPreset(objUnit, objCam);

                        OnEventEx(objEvt, lstSender);

                        // 뷰어 알림
                        objEvt2 = new EventObj();
                        // The viewer copy names the alarm input in both m_nUID and m_nParam and
                        // goes only to REMOTE_MAN. Remote clients therefore get one such event for
                        // each linked camera that passed the window.
                        lstSender2 = new List<MAN_TYPE>();

                        objEvt2.m_nCommand = EVENT_TYPE.ALARM_IN;
                        objEvt2.m_nUID = objUnit.m_nUID;
                        objEvt2.m_nParam = (int)objUnit.m_nUID;
                        objEvt2.m_strLogMsg = EvtObj.m_strLogMsg;

                        lstSender2.Add(MAN_TYPE.REMOTE_MAN);

                        OnEventEx(objEvt2, lstSender2);
                    }

                    break;
                }
            }           
            // The result is 0 however many cameras were matched or forwarded; the codes from
            // OnEventEx are not returned.
            return 0;
        }
        
        #endregion Evt_AlarmIn

        #region Evt_AlarmOut

        // ----------------------------------------------------------------------
        protected int Evt_AlarmOut(EventObj EvtObj)
        {
            // Alarm outputs skip the unit checks and the discard window: the original event goes
            // to DISK_MAN and REMOTE_MAN, and the code from OnEventEx is returned.
            List<MAN_TYPE> lstSender = new List<MAN_TYPE>();

            lstSender.Add(MAN_TYPE.DISK_MAN);
            lstSender.Add(MAN_TYPE.REMOTE_MAN);

            return OnEventEx(EvtObj, lstSender);
        }
        
        #endregion Evt_AlarmOut

        #region Evt_IntelliVideo

        // ----------------------------------------------------------------------
        protected int Evt_IntelliVideo(EventObj EvtObj)
        {
            Unit objUnit;
            StorageServer objStrgUnit;

            objUnit = m_ObjCenter.GetUnitWithUID(EvtObj.m_nUID);
            objStrgUnit = null;

            // Read StorageServe
            objStrgUnit = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            if (null == objStrgUnit)
            {
                objStrgUnit = new StorageServer();

                GetSystemInfo(ref objStrgUnit);

                m_ObjCenter.AddObject(objStrgUnit);
            }
            
            if (null == objUnit)
            {
                return (int)MSG_ERR_CODE.BASE_ERR;
            }
            if (objUnit.GetType() != typeof(Camera))
            {
                return (int)MSG_ERR_CODE.BASE_ERR;
            }

            if (0 == ((Camera)objUnit).m_bActivated)
            {
                return (int)MSG_ERR_CODE.EVENT_SINGLE_ACTIVATED_CAMERA;
            }

            if (0 == ((Camera)objUnit).m_bVideoOn)
            {
                return (int)MSG_ERR_CODE.EVENT_SINGLE_CAMERA_VIDEO_OFF;
            }

            ObjectStatus objStatus = m_ObjCenter.GetObjectStatus(objUnit.m_nUID);

            if (null != objStatus)
            {
                // 장비가 최초 디지털 입력을 받았을 때와 입력을 잃었을 때 이벤트 발생시켜버림으로 인해
                // 이벤트 처리측에서 녹화 설정 무시가 발생함.
                // 이를 막기 위해
                // 도입부에 혼잡도 체크를 추가

                uint nCurTime = Win32API.GetTickCount();

                // Intelligent-video events keep their own window in m_nIVEventTime, separate from
                // the other event kinds.
                if (Win32API.GetTickDiff(objStatus.m_nIVEventTime, nCurTime) >= ((uint)objStrgUnit.m_SystemCfg.m_nEventDiscardDuration * 1000))
                {
                    if (true == m_bDispEventLog)
                    {
                        NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]",
                                                                                EvtObj.m_nCommand,
                                                                                EvtObj.m_nSubCommand,
                                                                                EvtObj.m_nUID,
                                                                                EvtObj.m_nParam,
                                                                                EvtObj.m_tEvent.ToLocalTime()));
                    }

                    objStatus.m_nIVEventTime = nCurTime;

                    int nTemp;
                    uint bitPC, bitLT, bitAB, bitPD, bitIP, bitLD, bitAD, bitTD, bitMT;

                    // The param bits are rearranged before being stored in m_nIVEventType. Bits 0
                    // to 5 stay in place, bit 13 moves to 9, bit 14 moves to 10, bit 10 moves to
                    // 6, and every other bit is dropped. For example, 0x2001 (bits 0 and 13)
                    // becomes 0x201 (bits 0 and 9).
                    nTemp = EvtObj.m_nParam;

                    // Event Param을 Setup 설정과 매치되도록 변속
                    bitMT = (uint)((nTemp & (1 << 0)));
                    bitTD = (uint)((nTemp & (1 << 1)));
                    bitAD = (uint)((nTemp & (1 << 2)));
                    bitLD = (uint)((nTemp & (1 << 3)));
                    bitIP = (uint)((nTemp & (1 << 4)));
                    bitPD = (uint)((nTemp & (1 << 5)));
                    bitAB = (uint)((nTemp >> 4) & (1 << 9));
                    bitLT = (uint)((nTemp >> 4) & (1 << 10));
                    bitPC = (uint)((nTemp >> 4) & (1 << 6));

                    objStatus.m_nIVEventType = bitPC | bitLT | bitAB | bitPD | bitIP | bitLD | bitAD | bitTD | bitMT;

                    // The time and the type are written back together in one status update before
                    // the original event is forwarded.
                    m_ObjCenter.UpdateObjectStatus(objStatus);

                    return OnEventEx(EvtObj, null);
                }
            }                
            return 0;
        }
        
        #endregion Evt_IntelliVideo

        #region LoginMasterService

        // ----------------------------------------------------------------------
        protected int LoginMasterService(uint nUID, string strUserID, string strPassword)
        {
            // The master account is the user ID and password stored on the local StorageServer;
            // both passwords arrive encrypted and are compared after DecryptString.
            StorageServer objUnit = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);
            string strStrgPassword = MSLib.Utility.Encrypt.DecryptString(objUnit.m_strPassword);
            string strInputPassword = MSLib.Utility.Encrypt.DecryptString(strPassword);

            // The user ID is checked first, so a request wrong in both fields reports an invalid
            // user ID; 0 means success.
            if (objUnit.m_strUserID != strUserID)
            {
                return (int)MSG_ERR_CODE.SERVER_LOGIN_INVALID_USER_ID;
            }

            if (strStrgPassword != strInputPassword)
            {
                return (int)MSG_ERR_CODE.SERVER_LOGIN_INVALID_PASSWORD;
            }

            return 0;
        }
        
        #endregion LoginMasterService

        #region LoginClient

        // ----------------------------------------------------------------------
        protected int LoginClient(User inUser, ref User user)
        {
            List<Unit> lstUser = m_ClientUser.GetUnits(typeof(User));

            // Every client user's name and authorized camera UIDs are written to the debug output
            // before the check.
            foreach (Unit objUnit in lstUser)
            {
                NVRUtil.OutputDebugString(Utility.NiwFormat("LoginClient usr({0})", ((User)objUnit).m_strName));
                foreach (uint nUID in ((User)objUnit).m_lstAuthCameraUID)
                {
                    NVRUtil.OutputDebugString(Utility.NiwFormat("LoginClient usr Cam ({0})", nUID));
                }
            }

            User objTempUser = null;

            // The first user whose name matches decides the result; a wrong response returns at
            // once, without trying later users of the same name.
            foreach (Unit objUnit in lstUser)
            {
                if (objUnit.m_nType == UNIT_TYPE.USER && objUnit.m_strName == inUser.m_strName)
                {
                    objTempUser = (User)objUnit;

                    // 계정 비교
                    string strData = Utility.NiwFormat("{0}:{1}:{2}", inUser.m_strName, inUser.m_strRealm, objTempUser.m_strPassword);
                    string strAuthData = Utility.NiwFormat("{0}:{1}", inUser.m_strCommand, inUser.m_strUri);
                    // The expected response is MD5(MD5(name:realm:stored
                    // password):nonce:MD5(command:uri)). The stored password is used as held,
                    // without DecryptString, while realm, nonce, command and uri come from the
                    // request.
                    string strCreateResponse = Utility.EncodeMD5(Utility.EncodeMD5(strData) + ":" + inUser.m_strNonce + ":" + Utility.EncodeMD5(strAuthData));

                    if (strCreateResponse != inUser.m_strResponse)
                    {
                        return (int)MSG_ERR_CODE.SERVER_LOGIN_INVALID_PASSWORD;
                    }
                    else
                    {
                        // On success the permissions, UID, parent IDs and description are copied
                        // into the caller's user, and m_lstAuthCameraUID is set to the stored
                        // user's list.
                        user.m_nType = UNIT_TYPE.USER;
                        user.m_nFuncPermission = objTempUser.m_nFuncPermission;
                        user.m_nUID = objTempUser.m_nUID;

                        user.m_nParentPID = objTempUser.m_nParentPID;
                        user.m_nParentLID = objTempUser.m_nParentLID;
                        user.m_strDescription = objTempUser.m_strDescription;

                        // 권한 정보 업데이트
                        user.m_lstAuthCameraUID = objTempUser.m_lstAuthCameraUID;

                        return (int)MSG_ERR_CODE.SUCCESS;
                    }
                }
            }

            return (int)MSG_ERR_CODE.SERVER_LOGIN_INVALID_USER_ID;
        }

        // ----------------------------------------------------------------------
        protected int LoginClient(string strUserID, string strPassword, ref User user)
        {
            List<Unit> lstUser = m_ClientUser.GetUnits(typeof(User));
            string strInputPassword, strPermitPassword;
            User objTempUser;

            // Add Temporary Default User
            objTempUser = new User();

            // A user named by VirtualAccount.GetVirtualAccount is appended to the list returned by
            // GetUnits so that this name can also be matched; no password is set on it.
            objTempUser.m_strName = MSLib.Control.Account.VirtualAccount.GetVirtualAccount();
            objTempUser.m_nType = UNIT_TYPE.USER;

            lstUser.Add(objTempUser);
            objTempUser = null;

            foreach (Unit objUnit in lstUser)
            {
                if (objUnit.m_nType == UNIT_TYPE.USER)
                {
                    strPermitPassword = ((User)objUnit).m_strPassword;

                    // The first user whose name matches decides the result; a wrong password
                    // returns at once.
                    if (((User)objUnit).m_strName == strUserID)
                    {
                        strInputPassword = MSLib.Utility.Encrypt.DecryptString(strPassword);
                        strPermitPassword = MSLib.Utility.Encrypt.DecryptString(strPermitPassword);

                        int strPermitPWLength = strInputPassword.Length + 1;
                        // When the decrypted stored password is exactly one character longer than
                        // the input, a NUL is appended to the input. For example, the input abc (3
                        // characters) against a 4-character stored value becomes abc followed by
                        // NUL, and matches only if the stored value is exactly that.
                        if (strPermitPassword.Length == strPermitPWLength)
                        {
                            // for keep logcompatibility, encryption & decryption was treated together
                            strInputPassword += "\0";
                        }

                        if (strPermitPassword != strInputPassword)
                        {
                            return (int)MSG_ERR_CODE.SERVER_LOGIN_INVALID_PASSWORD;
                        }
                        else
                        {
                            // Unlike the digest overload, this one does not copy the authorized
                            // camera list.
                            user.m_nType = UNIT_TYPE.USER;
                            user.m_nFuncPermission = ((User)objUnit).m_nFuncPermission;
                            user.m_nUID = ((User)objUnit).m_nUID;

                            user.m_nParentPID = ((User)objUnit).m_nParentPID;
                            user.m_nParentLID = ((User)objUnit).m_nParentLID;
                            user.m_strDescription = ((User)objUnit).m_strDescription;

                            return (int)MSG_ERR_CODE.SUCCESS;
                        }
                    }
                }
            }
            return (int)MSG_ERR_CODE.SERVER_LOGIN_INVALID_USER_ID;
        }
        
        #endregion LoginClient

        #region SetNetworkInfo

        // ----------------------------------------------------------------------
        protected int SetNetworkInfo(NetworkInfo Info)
        {
            int i;

            NicInfo objNicInfoOld, objNicInfoNew;
            StorageServer objUnit = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

            // Entries are paired by index, new entry i against stored entry i, so both lists need
            // at least m_nNicUseCount entries. Only changed adapters are applied, keyed by the new
            // entry's MAC, with the whole Info passed each time.
            for (i = 0; i < Info.m_nNicUseCount; i++)
            {
                objNicInfoNew = Info.m_lstNicInfo[i];
                objNicInfoOld = objUnit.m_NetworkInfo.m_lstNicInfo[i];

                // 네트워크 어댑터 정보가 다른경우만 설정
                if (objNicInfoNew.IsDiff(objNicInfoOld) == true)
                {
                    _SystemInfo.SetNetworkInfo(objNicInfoNew.m_strMACAddress, ref Info);
                }
            }

            // SUCCESS is returned regardless, and the stored StorageServer's NetworkInfo is not
            // updated here.
            return (int)MSG_ERR_CODE.SUCCESS;
        }
        
        #endregion SetNetworkInfo

        #region AssignMulticastAddress

        // ----------------------------------------------------------------------
        protected string AssignMulticastAddress(int nIndex)
        {
            StorageServer objUnit = (StorageServer)GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);
            // IPAddress.Address packs the first octet into the lowest byte. HostToNetworkOrder on
            // a little-endian host reverses that so the first octet is the highest, and adding
            // then counts up from the last octet.
            int nBaseAddr = (int)IPAddress.Parse(objUnit.m_NetworkInfo.m_strMulticastAddress).Address;
            int nAddr;

            nAddr = nIndex + IPAddress.HostToNetworkOrder(nBaseAddr) - 1;
            // The masks are uint, so each expression is evaluated as long; the top octet stays in
            // 0 to 255 even when nAddr is negative, as it is for any first octet of 128 or more.
            return Utility.NiwFormat("{0}.{1}.{2}.{3}", ((nAddr & 0xff000000) >> 24), 
                                                        ((nAddr & 0x00ff0000) >> 16), 
                                                        ((nAddr & 0x0000ff00) >> 8), 
                                                        ((nAddr & 0x000000ff)));
        }
        
        #endregion AssignMulticastAddress

        #region CheckAlarmPreset

        protected void CheckAlarmPreset(Unit alarmIn, Unit camera)
        {
            // A preset below 0 means the alarm has none, and nothing is sent.
            if (((AlarmIn)alarmIn).m_nPreset > -1)
            {
                // 원격PTZ 명령 생성 후 요청
                PtzCtrl ptzCtrl = new PtzCtrl();
                RequestObj requestObj;
                PtzCtrl.ListItem ptzListCtrl = new PtzCtrl.ListItem();

                requestObj = new RequestObj();

                // The PTZ command is addressed to the camera and its parent device, with one list
                // item carrying the preset index.
                ptzCtrl.m_nParentUID = camera.m_nParentPID;
                ptzCtrl.m_nUID = camera.m_nUID;

                ptzCtrl.m_nCommand = PTZ_COMMAND.PRESET;
                ptzCtrl.m_nAction = PTZ_ACTION.IN;

                ptzListCtrl.m_nIndex = (uint)((AlarmIn)alarmIn).m_nPreset;
                ptzCtrl.m_lstItem.Add(ptzListCtrl);

                requestObj.m_nCommand = REQ_TYPE.PTZ_CTRL;
                requestObj.m_nSeqID = GetInstance().GetNextSeqID();

                requestObj.m_lstData.Add(ptzCtrl);

                // A fresh sequence ID is taken from the same instance, and the request goes
                // through its Request, whose PTZ_CTRL case forwards it with RequestEx; the result
                // is not checked.
                GetInstance().Request(requestObj);
            }
        }

        #endregion CheckAlarmPreset

        #region NiwPipe_OnReceive

        /// <summary>
        /// Runs for every message on the pipe that ConnectToRecord listens on.
        /// </summary>
        protected void NiwPipe_OnReceive(byte[] array)
        {
            // The bytes are read back as a NicInfoUnit, and a null result is ignored.
            PipeLibrary.NicInfoUnit nicInfo = (PipeLibrary.NicInfoUnit)PipeUtility.ObjectManager.BytesToObject(array);

            if (null == nicInfo)
                return;

            // Only the bSignalToStorage flag is used from the message; when it is set, the NIC
            // list is read again from the system rather than taken from the message.
            if(nicInfo.bSignalToStorage == true)
            {
                Debug.WriteLine("##############################");
                List<CommonLib.Control.NicInfo> sysNicInfoList = new List<CommonLib.Control.NicInfo>();
                _SystemInfo.GetNicInfoList(ref sysNicInfoList);

                StorageServer objStrgUnit = (StorageServer)m_ObjCenter.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);
                if(objStrgUnit != null) {

                    // The fresh list replaces m_SystemCfg.m_lstNicInfo and the object center is
                    // updated. A SYSTEM_EVENT with UPDATE_NIC_INFO, carrying the storage object,
                    // then goes only to DISK_MAN.
                    objStrgUnit.m_SystemCfg.m_lstNicInfo = sysNicInfoList;

                    m_ObjCenter.UpdateObject(objStrgUnit);

                    EventObj EvtObj = new EventObj();

                    EvtObj.m_nCommand = EVENT_TYPE.SYSTEM_EVENT;
                    EvtObj.m_nSubCommand = SUB_EVENT_TYPE.UPDATE_NIC_INFO;
                    EvtObj.m_lstData.Add(objStrgUnit);

                    List<MAN_TYPE> lstSender = new List<MAN_TYPE>();
                    lstSender.Add(MAN_TYPE.DISK_MAN);
                    NVRUtil.OutputDebugString(3, this, Utility.NiwFormat("[EVT] CMD[{0}/{1}],UID[{2}],PARAM[{3}],EVT_TIME[{4}]", EvtObj.m_nCommand, EvtObj.m_nSubCommand, EvtObj.m_nUID, EvtObj.m_nParam, EvtObj.m_tEvent.ToLocalTime()));
                    OnEventEx(EvtObj, lstSender);                    

                } else {
                    // Without a local StorageServer nothing is updated and no event is sent; only
                    // an error line is written.
                    NVRUtil.OutputDebugString(1, this, "!!!! OnTimerHeartBeat storage is null !!!!");
                }


            }
        }

        #endregion NiwPipe_OnReceive

        #region GetValidIPAddress

        /// <summary>
        /// Returns strTargetIPAddress only when it is bound to the adapter whose MAC matches. In
        /// every other case strDefaultIPAddress comes back: a null MAC, no matching adapter, or the
        /// address not on that adapter.
        /// </summary>
        protected string GetValidIPAddress(string strMacAddress, string strTargetIPAddress, string strDefaultIPAddress)
        {
            if (null == strMacAddress)
            {
                return strDefaultIPAddress;
            }

            NetworkInterface[] arNic = NetworkInterface.GetAllNetworkInterfaces();
            // Colons are removed because PhysicalAddress.ToString gives bare uppercase hex, so
            // 00:1A:2B:3C:4D:5E becomes 001A2B3C4D5E. The comparison is case-sensitive, so a
            // lowercase MAC never matches.
            string strMac = strMacAddress.Replace(":", "");

            if (null == arNic)
            {
                return strDefaultIPAddress;
            }

            foreach (NetworkInterface objNic in arNic)
            {
                if (null != objNic && strMac.Equals(objNic.GetPhysicalAddress().ToString()))
                {
                    foreach (UnicastIPAddressInformation objAddr in objNic.GetIPProperties().UnicastAddresses)
                    {
                        if (objAddr.Address.ToString().Equals(strTargetIPAddress))
                        {
                            return strTargetIPAddress;
                        }
                    }

                    // Only the first adapter with that MAC is examined; the search ends here even
                    // if the address is not on it.
                    return strDefaultIPAddress;
                }
            }

            return strDefaultIPAddress;
        }

        #endregion GetValidIPAddress

        #region KillRecordService

        protected void KillRecordService()
        {
            try
            {
                StorageHeartBeatUnit msg;


                try
                {
                    // The message carries the current tick with DoRestartRecord set, and is sent
                    // to the pipe named WatchDog.
                    msg = new StorageHeartBeatUnit();

                    msg.time = CommonUtil.Win32API.GetTickCount();
                    msg.DoRestartRecord = true;

                    // A send that does not return SUCCESS is only logged. Exceptions while
                    // building or sending are logged and swallowed, so callers never see a
                    // failure.
                    if (PipeErrCode.SUCCESS != NiwPipe.Send("WatchDog", PipeUtility.ObjectManager.ObjectToBytes(msg))) 
                    {
                        NVRUtil.OutputDebugString("KillRecordService Failed.");
                    }
                    else
                    {
                        NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[KillRecordService] RECORD_FAIL"));
                    }
                }
                catch (System.Exception e)
                {
                    NVRUtil.OutputDebugString(2, this, Utility.NiwFormat("[EXCEPTION] [KillRecordService] : {0}", e.Message));
                }
            }
            finally
            {
            }
        }
        #endregion KillRecordService

        #region GetDeviceFromSnmpFailList
        protected Device GetDeviceFromSnmpFailList(int nUID)
        {
            // Monitor.Enter on the list object takes the same lock as the lock statements in the
            // other SNMP-list helpers, so a search never overlaps a walk or a removal.
            System.Threading.Monitor.Enter(m_lstSnmpFailedDevice);
            try
            {
                LinkedList<Device> lst = m_lstSnmpFailedDevice;
                if (null != lst)
                {
                    LinkedListNode<Device> node = lst.First;
                    // A linear scan returns the first device whose UID, cast to int, equals nUID;
                    // the finally block still releases the lock on that return.
                    while (null != node)
                    {
                        if ((int)node.Value.m_nUID == nUID)
                        {
                            return node.Value;
                        }
                        node = node.Next;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception during the scan is logged, and the method then returns null, the
                // same as not found.
                NVRUtil.OutputDebugString(2, this, new StackFrame(true), Utility.NiwFormat("[Exception] : {0}", ex));
            }
            finally
            {
                System.Threading.Monitor.Exit(m_lstSnmpFailedDevice);
            }
            return null;
        }

        #endregion GetDeviceFromSnmpFailList
        #region GetDelayTimeFromSnmpFailList
        protected int GetDelayTimeFromSnmpFailList()
        {
            int nListCount = m_lstSnmpFailedDevice.Count;
            if (nListCount > 0)
            {
                // SNMP_FAIL_MAX_DELAY times 1000 is split evenly over the failed devices with
                // integer division, with a floor of 1000. If the maximum were 30, 3 devices would
                // give 10000, and 60 devices would give 500, raised to 1000.
                int nDelayTime = (DEF_NETWORK.SNMP_FAIL_MAX_DELAY * 1000) / nListCount;
                if (nDelayTime >= 1000)
                {
                    return nDelayTime;
                }
                return 1000;
            }
            // An empty list gets the whole delay.
            return DEF_NETWORK.SNMP_FAIL_MAX_DELAY * 1000;
        }
        #endregion GetDelayTimeFromSnmpFailList
    }
}
