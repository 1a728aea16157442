/*
 * Applies bookmark, ARB, network-disk and storage-server setting requests to this manager's cached
 * units and database, then either forwards them to another manager or answers the caller. The
 * Req2_ handlers first check the exact runtime type of the first payload item and reply
 * INVALID_PARAM on a mismatch. Most handlers then change the units held by m_ObjCenter, publish
 * each change with UpdateObject, and pass the same request on with RequestEx, usually to the
 * storage manager. Network and DDNS changes also update m_DDNSRegURL, the long-lived registrar.
 * Every network-disk change resets m_LastDiskAllocInfoTick to zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using CommonUtil;
using MSLib;
using MSLib.Control;
using PipeLibrary;
using CommonLib.IManager;
namespace DllStrgSystemMan
{
	public partial class StrgSystemMan : CommonLib.IManager.BaseMan
	{
		/// <summary>
		/// Needs at least one payload item and returns -1 when the first one is null. A query whose
		/// m_nOverlapTrackID is -1 is rewritten as a SELECT/BOOKMARK request and forwarded to
		/// storage. Any other query is filled in by m_ObjCenter and answered at once.
		/// </summary>
		protected int Req_SelectBookmark(CommonLib.RequestObj ReqObj)
		{
			CommonLib.Units.BookmarkQuery bookmarkQuery = (CommonLib.Units.BookmarkQuery)ReqObj.m_lstData[0];
			if (bookmarkQuery == null)
			{
				return -1;
			}
			if (bookmarkQuery.m_nOverlapTrackID == -1)
			{
				ReqObj.m_nCommand = CommonLib.REQ_TYPE.SELECT;
				ReqObj.m_nSubCommand = CommonLib.SUB_REQ_TYPE.BOOKMARK;
				// The answer comes back to Res_GetOverlapTrackNum, which matches on this tag.
				ReqObj.m_nParam = (int)CommonLib.REQ_TYPE.REQ_SEL_BOOKMARK;
				return RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
			}
			this.m_ObjCenter.SelectBookmark(ReqObj);
			return base.OnResponseEx(ReqObj);
		}
		/// <summary>
		/// Needs two payload items, the old unit and then the new unit. Only when both are cameras
		/// does it build a separate request holding two bookmarks, old first and new second. Each
		/// bookmark carries that camera's UID and its OID converted from bytes to a string, and
		/// m_ObjCenter.UpdateBookmarkCameraOID receives the request. It always returns 0 and sends
		/// no response.
		/// </summary>
		protected int Req_UpdateBookmarkCameraOID(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj != null)
			{
				CommonLib.Units.Unit oldUnit = (CommonLib.Units.Unit)ReqObj.m_lstData[0];
				CommonLib.Units.Unit newUnit = (CommonLib.Units.Unit)ReqObj.m_lstData[1];
				CommonLib.RequestObj requestObj = new CommonLib.RequestObj();
				if (oldUnit != null && oldUnit.m_nType == CommonLib.UNIT_TYPE.CAMERA && newUnit != null && newUnit.m_nType == CommonLib.UNIT_TYPE.CAMERA)
				{
					requestObj.m_lstData.Clear();
					CommonLib.Units.Bookmark oldBookmark = new CommonLib.Units.Bookmark();
					CommonLib.Units.Camera oldCamera = (CommonLib.Units.Camera)oldUnit;
					if (oldCamera != null)
					{
						oldBookmark.m_nCameraUID = oldCamera.m_nUID;
						// The converter writes the string OID straight into the bookmark's field
						// through the ref argument.
						CommonLib.Control.NVRUtil.ConvertbyteOIDTostrOID(ref oldBookmark.m_strCameraOID, oldCamera.m_byteOID);
						requestObj.m_lstData.Add(oldBookmark);
					}
					CommonLib.Units.Bookmark newBookmark = new CommonLib.Units.Bookmark();
					CommonLib.Units.Camera newCamera = (CommonLib.Units.Camera)newUnit;
					if (newCamera != null)
					{
						newBookmark.m_nCameraUID = newCamera.m_nUID;
						CommonLib.Control.NVRUtil.ConvertbyteOIDTostrOID(ref newBookmark.m_strCameraOID, newCamera.m_byteOID);
						requestObj.m_lstData.Add(newBookmark);
					}
					this.m_ObjCenter.UpdateBookmarkCameraOID(requestObj);
				}
			}
			return 0;
		}
		/// <summary>
		/// Sends nothing and returns 0 when SetBookmarkList gives null or an empty list. Otherwise
		/// the list becomes the payload of a new EVIDENCE_LOCKING request with a fresh sequence ID,
		/// sent to storage.
		/// </summary>
		protected int Req_AddEvidenceLockingList()
		{
			List<CommonLib.BaseObj> list = this.m_ObjCenter.SetBookmarkList();
			if (list != null && list.Count > 0)
			{
				CommonLib.RequestObj requestObj = new CommonLib.RequestObj();
				requestObj.m_nCommand = CommonLib.REQ_TYPE.EVIDENCE_LOCKING;
				requestObj.m_nSeqID = base.GetNextSeqID();
				// Uses the same REQ_SEL_BOOKMARK tag that Req_SelectBookmark puts on its forwarded
				// select.
				requestObj.m_nParam = (int)CommonLib.REQ_TYPE.REQ_SEL_BOOKMARK;
				requestObj.m_lstData = list;
				return RequestEx(requestObj, CommonLib.MAN_TYPE.STORAGE);
			}
			return 0;
		}
		/// <summary>
		/// The four ARB handlers pass the request to _DBHandler and return whatever it returns.
		/// </summary>
		protected int Req_GetARBFromDB(CommonLib.RequestObj ReqObj)
		{
			return _DBHandler.SelectAllARB(ReqObj);
		}
		protected int Req_AddARBFromDB(CommonLib.RequestObj ReqObj)
		{
			return _DBHandler.InsertARB(ReqObj);
		}
		protected int Req_UpdateARBFromDB(CommonLib.RequestObj ReqObj)
		{
			return _DBHandler.UpdateARB(ReqObj);
		}
		protected int Req_DeleteARBFromDB(CommonLib.RequestObj ReqObj)
		{
			// Only SINGLE deletes one record; any other subcommand deletes every ARB record.
			if (ReqObj.m_nSubCommand == CommonLib.SUB_REQ_TYPE.SINGLE)
			{
				return _DBHandler.DeleteARB(ReqObj);
			}
			return _DBHandler.DeleteAllARB(ReqObj);
		}
		/// <summary>
		/// Returns 775, and changes nothing, when the disk info or the local storage server is
		/// missing. Otherwise it writes to the database, appends the disk to the cached server's
		/// disk list, publishes the server and forwards the request. It returns 0 whatever
		/// RequestEx returns.
		/// </summary>
		protected int Req_CreateNetworkDisk(CommonLib.RequestObj ReqObj)
		{
			CommonLib.Control.NetworkDiskInfo networkDiskInfo = (CommonLib.Control.NetworkDiskInfo)ReqObj.m_lstData[0];
			CommonLib.Units.StorageServer storageServer = (CommonLib.Units.StorageServer)this.m_ObjCenter.GetUnitWithUID(CommonLib.DEF_NETWORK.LOCAL_STORAGE_UID);
			if (networkDiskInfo == null || storageServer == null)
			{
				return 775;
			}
			_DBHandler.InsertNetworkDisk(networkDiskInfo);
			storageServer.m_lstDiskInfo.Add(networkDiskInfo);
			this.m_ObjCenter.UpdateObject(storageServer);
			// The update and delete handlers reset this tick in the same way after they change the
			// disk list.
			this.m_LastDiskAllocInfoTick = 0u;
			RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
			return 0;
		}
		/// <summary>
		/// Updates the database first, then replaces the first cached disk whose type is NETWORK
		/// and whose name matches exactly. If no name matches, the cache stays as it is, but the
		/// request is still forwarded and 0 is returned.
		/// </summary>
		protected int Req_UpdateNetworkDisk(CommonLib.RequestObj ReqObj)
		{
			CommonLib.Control.NetworkDiskInfo networkDiskInfo = (CommonLib.Control.NetworkDiskInfo)ReqObj.m_lstData[0];
			CommonLib.Units.StorageServer storageServer = (CommonLib.Units.StorageServer)this.m_ObjCenter.GetUnitWithUID(CommonLib.DEF_NETWORK.LOCAL_STORAGE_UID);
			if (networkDiskInfo == null || storageServer == null)
			{
				return 775;
			}
			_DBHandler.UpdateNetworkDisk(networkDiskInfo);
			for (int i = 0; i < storageServer.m_lstDiskInfo.Count; i++)
			{
				CommonLib.Control.DiskInfo diskInfo = storageServer.m_lstDiskInfo[i];
				if (diskInfo.m_nDriveType == CommonLib.DRIVE_TYPE.NETWORK && diskInfo.m_strName.Equals(networkDiskInfo.m_strName))
				{
					storageServer.m_lstDiskInfo[i] = networkDiskInfo;
					this.m_ObjCenter.UpdateObject(storageServer);
					break;
				}
			}
			this.m_LastDiskAllocInfoTick = 0u;
			RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
			return 0;
		}
		/// <summary>
		/// Works like the update handler but removes the first matching NETWORK disk. A disk with
		/// the same name and a different drive type is left in place.
		/// </summary>
		protected int Req_DeleteNetworkDisk(CommonLib.RequestObj ReqObj)
		{
			CommonLib.Control.NetworkDiskInfo networkDiskInfo = (CommonLib.Control.NetworkDiskInfo)ReqObj.m_lstData[0];
			CommonLib.Units.StorageServer storageServer = (CommonLib.Units.StorageServer)this.m_ObjCenter.GetUnitWithUID(CommonLib.DEF_NETWORK.LOCAL_STORAGE_UID);
			if (networkDiskInfo == null || storageServer == null)
			{
				return 775;
			}
			_DBHandler.DeleteNetworkDisk(networkDiskInfo);
			for (int i = 0; i < storageServer.m_lstDiskInfo.Count; i++)
			{
				CommonLib.Control.DiskInfo diskInfo = storageServer.m_lstDiskInfo[i];
				if (diskInfo.m_nDriveType == CommonLib.DRIVE_TYPE.NETWORK && diskInfo.m_strName.Equals(networkDiskInfo.m_strName))
				{
					storageServer.m_lstDiskInfo.RemoveAt(i);
					this.m_ObjCenter.UpdateObject(storageServer);
					break;
				}
			}
			this.m_LastDiskAllocInfoTick = 0u;
			RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
			return 0;
		}
		/// <summary>
		/// The check is GetType equality, so a subclass of Camera is rejected too. A valid request
		/// goes on to storage unchanged.
		/// </summary>
		protected int Req2_DeviceMacAddr(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Units.Camera))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
		}
		/// <summary>
		/// Only the first payload item is type-checked, but the loop casts every item to DiskInfo.
		/// For the storage server whose UID equals m_nStorageUID, each incoming disk replaces the
		/// cached disk of the same name at the same index. Incoming disks with no name match are
		/// not added. The request is forwarded even when nothing was replaced.
		/// </summary>
		protected int Req2_StorageDiskAlloc(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Control.DiskInfo))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			foreach (CommonLib.Units.StorageServer storage in this.m_ObjCenter.GetUnits(typeof(CommonLib.Units.StorageServer)))
			{
				// Reset for each server, so UpdateObject runs only for a server whose list
				// actually changed.
				bool bReplaced = false;
				if (storage.m_nUID == ReqObj.m_nStorageUID)
				{
					foreach (CommonLib.Control.DiskInfo diskInfo in ReqObj.m_lstData)
					{
						for (int i = 0; i < storage.m_lstDiskInfo.Count; i++)
						{
							// Example: a cached list [C, D, E] and a payload [D'] give [C, D', E],
							// because RemoveAt followed by Insert at i keeps the order.
							if (storage.m_lstDiskInfo[i].m_strName == diskInfo.m_strName)
							{
								storage.m_lstDiskInfo.RemoveAt(i);
								storage.m_lstDiskInfo.Insert(i, diskInfo);
								bReplaced = true;
								break;
							}
						}
					}
					if (bReplaced)
					{
						this.m_ObjCenter.UpdateObject(storage);
					}
				}
			}
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
		}
		/// <summary>
		/// Sets m_RecordInfo on every cached storage server, not only the local one, then forwards.
		/// The two handlers below do the same for backup and scheduled remote backup info.
		/// </summary>
		protected int Req2_StorageRecord(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Control.RecordInfo))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			foreach (CommonLib.Units.StorageServer storage in this.m_ObjCenter.GetUnits(typeof(CommonLib.Units.StorageServer)))
			{
				storage.m_RecordInfo = (CommonLib.Control.RecordInfo)ReqObj.m_lstData[0];
				this.m_ObjCenter.UpdateObject(storage);
			}
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
		}
		protected int Req2_StorageBackupCommon(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Control.BackupInfo))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			foreach (CommonLib.Units.StorageServer storage in this.m_ObjCenter.GetUnits(typeof(CommonLib.Units.StorageServer)))
			{
				storage.m_BackupInfo = (CommonLib.Control.BackupInfo)ReqObj.m_lstData[0];
				this.m_ObjCenter.UpdateObject(storage);
			}
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
		}
		protected int Req2_StorageScheduleRemoteBackupCommon(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Control.ScheduleRemoteBackupInfo))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			foreach (CommonLib.Units.StorageServer storage in this.m_ObjCenter.GetUnits(typeof(CommonLib.Units.StorageServer)))
			{
				storage.m_SRBackupInfo = (CommonLib.Control.ScheduleRemoteBackupInfo)ReqObj.m_lstData[0];
				this.m_ObjCenter.UpdateObject(storage);
			}
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
		}
		/// <summary>
		/// Compares the incoming network settings with the local server's cached ones. A difference
		/// in NIC count, remote port, or the MAC or IP of NIC 0 or NIC 1 leads to the restart path.
		/// Both NIC lists must hold at least two entries. The caller is always answered at the end.
		/// </summary>
		protected int Req2_StorageNetwork(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Units.StorageServer))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			CommonLib.Units.StorageServer storageServer = (CommonLib.Units.StorageServer)ReqObj.m_lstData[0];
			CommonLib.Units.StorageServer localStorage = (CommonLib.Units.StorageServer)this.m_ObjCenter.GetUnitWithUID(CommonLib.DEF_NETWORK.LOCAL_STORAGE_UID);
			CommonLib.Control.NetworkInfo networkInfo = storageServer.m_NetworkInfo;
			CommonLib.Control.NetworkInfo localNetworkInfo = localStorage.m_NetworkInfo;
			bool bRestart = false;
			// Example: if only the HTTP port changed, no restart is done; clients get an event,
			// and the registrar gets the new HTTP port.
			if (localNetworkInfo.m_nNicUseCount != networkInfo.m_nNicUseCount || localNetworkInfo.m_nStorageRemotePort != networkInfo.m_nStorageRemotePort || localNetworkInfo.m_lstNicInfo[0].m_strMACAddress != networkInfo.m_lstNicInfo[0].m_strMACAddress || localNetworkInfo.m_lstNicInfo[1].m_strMACAddress != networkInfo.m_lstNicInfo[1].m_strMACAddress || localNetworkInfo.m_lstNicInfo[0].m_strIPAddress != networkInfo.m_lstNicInfo[0].m_strIPAddress || localNetworkInfo.m_lstNicInfo[1].m_strIPAddress != networkInfo.m_lstNicInfo[1].m_strIPAddress)
			{
				bRestart = true;
			}
			// The incoming server is published before either path runs, so the cache holds the new
			// settings in both cases.
			this.m_ObjCenter.UpdateObject(storageServer);
			if (bRestart)
			{
				// The restart path runs Req_ServiceRestart synchronously with the new network
				// info. It then copies the master control and HTTP ports into the registrar's DDNS
				// info.
				CommonLib.RequestObj requestObj = new CommonLib.RequestObj();
				requestObj.m_nCommand = CommonLib.REQ_TYPE.SERVICE_RESTART;
				requestObj.m_nSeqID = base.GetNextSeqID();
				requestObj.m_lstData.Add(networkInfo);
				this.Req_ServiceRestart(requestObj);
				this.m_DDNSRegURL.GetDdnsInfo().m_nMasterControlPort = networkInfo.m_nMasterControlPort;
				this.m_DDNSRegURL.GetDdnsInfo().m_nHTTPPort = networkInfo.m_nHTTPPort;
				// The registrar takes NIC 0's new address, or none for an all-zero MAC, as at the start.
				this.m_DDNSRegURL.SetDDNSInfo(this.m_DDNSRegURL.GetDdnsInfo(), (networkInfo.m_lstNicInfo[0].m_strMACAddress != "00:00:00:00:00:00") ? networkInfo.m_lstNicInfo[0].m_strIPAddress : null);
				// Re-registers only when DDNS is enabled (m_nUseDDNS equals 1), after clearing the
				// registrar's connected flag.
				if (this.m_DDNSRegURL.GetDdnsInfo().m_nUseDDNS == 1u)
				{
					this.m_DDNSRegURL.SetConnectedDalbeRex(false);
					this.m_DDNSRegURL.RegisterURL();
				}
			}
			else
			{
				// The no-restart path sends a NETWORK/NETWORK_INFO event only to the CLIENT
				// manager. It updates the registrar's HTTP port but not its master control port.
				CommonLib.EventObj eventObj = new CommonLib.EventObj();
				eventObj.m_nCommand = CommonLib.EVENT_TYPE.NETWORK;
				eventObj.m_nSubCommand = CommonLib.SUB_EVENT_TYPE.NETWORK_INFO;
				eventObj.m_nUID = storageServer.m_nUID;
				eventObj.m_lstData.Add(networkInfo);
				List<CommonLib.MAN_TYPE> list = new List<CommonLib.MAN_TYPE>();
				list.Add(CommonLib.MAN_TYPE.CLIENT);
				OnEventEx(eventObj, list);
				this.m_DDNSRegURL.GetDdnsInfo().m_nHTTPPort = networkInfo.m_nHTTPPort;
			}
			return base.OnResponseEx(ReqObj);
		}
		/// <summary>
		/// Completes the incoming DDNS info with the local server's ports, MAC and, when needed,
		/// host name. It then stores a copy on the server, registers once with a new
		/// DDNSRegisterURL, and gives the same info to m_DDNSRegURL. The response code is the
		/// result of that one-off registration.
		/// </summary>
		protected int Req2_StorageDdns(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Control.DDNSInfo))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				CommonLib.Control.NVRUtil.OutputDebugString(5, this, Utility.NiwFormat("DDNSRegisterURL::Req2_StorageDdns [{0}]", CommonLib.RES_CODE.INVALID_PARAM));
				return base.OnResponseEx(ReqObj);
			}
			CommonLib.Units.StorageServer storageServer = (CommonLib.Units.StorageServer)this.m_ObjCenter.GetUnitWithUID(CommonLib.DEF_NETWORK.LOCAL_STORAGE_UID);
			CommonLib.Control.DDNSInfo dDNSInfo = (CommonLib.Control.DDNSInfo)ReqObj.m_lstData[0];
			dDNSInfo.m_nMasterControlPort = storageServer.m_NetworkInfo.m_nMasterControlPort;
			dDNSInfo.m_nHTTPPort = storageServer.m_NetworkInfo.m_nHTTPPort;
			// With no NIC entries in SystemCfg, enabling DDNS is refused with NETWORK_UNAVAILABLE.
			// Disabling it only updates the registrar, with no address, and its result is cast to
			// the response code.
			if (storageServer.m_SystemCfg.m_lstNicInfo.Count == 0)
			{
				if (dDNSInfo.m_nUseDDNS != 0u)
				{
					ReqObj.m_nResCode = CommonLib.RES_CODE.NETWORK_UNAVAILABLE;
				}
				else
				{
					ReqObj.m_nResCode = (CommonLib.RES_CODE)this.m_DDNSRegURL.SetDDNSInfo(dDNSInfo, null);
				}
				CommonLib.Control.NVRUtil.OutputDebugString(5, this, Utility.NiwFormat("DDNSRegisterURL::Req2_StorageDdns NicInfoCount 0 [{0}]", ReqObj.m_nResCode));
				return base.OnResponseEx(ReqObj);
			}
			// Takes the MAC from NIC 0 of the network info, or from SystemCfg's NIC 0 when that
			// MAC is all zeros.
			if (storageServer.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress != "00:00:00:00:00:00")
			{
				dDNSInfo.m_strMACAddress = Utility.NiwFormat(storageServer.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress);
			}
			else
			{
				dDNSInfo.m_strMACAddress = Utility.NiwFormat(storageServer.m_SystemCfg.m_lstNicInfo[0].m_strMACAddress);
			}
			// A VENDOR entry with no host name gets one built from the six MAC pairs in lower
			// case. The offsets assume the form "xx:xx:xx:xx:xx:xx". Example: "00:1A:2B:3C:4D:5E"
			// gives "z001a2b3c4d5e.ddns-service.example".
			if (dDNSInfo.m_nDDNSType == CommonLib.DDNS_TYPE.VENDOR && (dDNSInfo.m_strHostName == null || dDNSInfo.m_strHostName.Length == 0))
			{
				dDNSInfo.m_strHostName = Utility.NiwFormat("z{0}{1}{2}{3}{4}{5}.ddns-service.example",
					dDNSInfo.m_strMACAddress.Substring(0, 2).ToLower(),
					dDNSInfo.m_strMACAddress.Substring(3, 2).ToLower(),
					dDNSInfo.m_strMACAddress.Substring(6, 2).ToLower(),
					dDNSInfo.m_strMACAddress.Substring(9, 2).ToLower(),
					dDNSInfo.m_strMACAddress.Substring(12, 2).ToLower(),
					dDNSInfo.m_strMACAddress.Substring(15, 2).ToLower());
			}
			storageServer.m_DDNSInfo = dDNSInfo.Copy();
			this.m_ObjCenter.UpdateObject(storageServer);
			// Registers with NIC 0's IP address unless NIC 0's MAC is all zeros, in which case no
			// address is passed, matching the address given to m_DDNSRegURL.
			if (storageServer.m_NetworkInfo.m_lstNicInfo[0].m_strMACAddress != "00:00:00:00:00:00")
			{
				DDNSRegisterURL RegURL = new DDNSRegisterURL(dDNSInfo, storageServer.m_NetworkInfo.m_lstNicInfo[0].m_strIPAddress);
				ReqObj.m_nResCode = (CommonLib.RES_CODE)RegURL.RegisterURL();
				this.m_DDNSRegURL.SetDDNSInfo(dDNSInfo, storageServer.m_NetworkInfo.m_lstNicInfo[0].m_strIPAddress);
			}
			else
			{
				DDNSRegisterURL RegURL = new DDNSRegisterURL(dDNSInfo, null);
				ReqObj.m_nResCode = (CommonLib.RES_CODE)RegURL.RegisterURL();
				this.m_DDNSRegURL.SetDDNSInfo(dDNSInfo, null);
			}
			return base.OnResponseEx(ReqObj);
		}
		/// <summary>
		/// Copies the incoming record info onto the local server and replaces its disk list
		/// wholesale with the incoming one, using Clear then AddRange. It then publishes the server
		/// and forwards the request.
		/// </summary>
		protected int Req2_StorageDiskRecord(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Units.StorageServer))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			CommonLib.Units.StorageServer storageServer = (CommonLib.Units.StorageServer)ReqObj.m_lstData[0];
			CommonLib.Units.StorageServer localStorage = (CommonLib.Units.StorageServer)this.m_ObjCenter.GetUnitWithUID(CommonLib.DEF_NETWORK.LOCAL_STORAGE_UID);
			localStorage.m_RecordInfo = storageServer.m_RecordInfo;
			localStorage.m_lstDiskInfo.Clear();
			localStorage.m_lstDiskInfo.AddRange(storageServer.m_lstDiskInfo);
			this.m_ObjCenter.UpdateObject(localStorage);
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
		}
		/// <summary>
		/// Publishes each payload item whose exact type is Camera and skips the rest. For a camera
		/// whose m_bActivated is 0, it deletes the media agents for its live, second live, record
		/// and mobile sources. Each source resolves to the camera's own UID when set to SELF,
		/// otherwise to the configured source UID. All four lookups use STREAM_TYPE.LIVE. The
		/// request is then forwarded to storage.
		/// </summary>
		protected int Req2_CameraActivate(CommonLib.RequestObj ReqObj)
		{
			foreach (CommonLib.Units.Unit unit in ReqObj.m_lstData)
			{
				if (unit.GetType() == typeof(CommonLib.Units.Camera))
				{
					this.m_ObjCenter.UpdateObject(unit);
					if ((unit as CommonLib.Units.Camera).m_bActivated == 0u)
					{
						uint nLiveUID;
						if ((unit as CommonLib.Units.Camera).m_LiveVideoSource != CommonLib.VIDEO_SOURCE.SELF)
						{
							nLiveUID = (unit as CommonLib.Units.Camera).m_nLiveVideoSourceUID;
						}
						else
						{
							nLiveUID = (unit as CommonLib.Units.Camera).m_nUID;
						}
						MediaAgent liveAgent = this.m_MedProvider.GetMediaAgentWithVideoUID(nLiveUID, CommonLib.STREAM_TYPE.LIVE);
						if (liveAgent != null)
						{
							this.m_MedProvider.DeleteMediaAgent(liveAgent.m_nAgentMID, true);
						}
						uint nLive2UID;
						if ((unit as CommonLib.Units.Camera).m_LiveVideoSource2 != CommonLib.VIDEO_SOURCE.SELF)
						{
							nLive2UID = (unit as CommonLib.Units.Camera).m_nLiveVideoSource2UID;
						}
						else
						{
							nLive2UID = (unit as CommonLib.Units.Camera).m_nUID;
						}
						MediaAgent live2Agent = this.m_MedProvider.GetMediaAgentWithVideoUID(nLive2UID, CommonLib.STREAM_TYPE.LIVE);
						if (live2Agent != null)
						{
							this.m_MedProvider.DeleteMediaAgent(live2Agent.m_nAgentMID, true);
						}
						uint nRecordUID;
						if ((unit as CommonLib.Units.Camera).m_RecordVideoSource != CommonLib.VIDEO_SOURCE.SELF)
						{
							nRecordUID = (unit as CommonLib.Units.Camera).m_nRecordVideoSourceUID;
						}
						else
						{
							nRecordUID = (unit as CommonLib.Units.Camera).m_nUID;
						}
						MediaAgent recordAgent = this.m_MedProvider.GetMediaAgentWithVideoUID(nRecordUID, CommonLib.STREAM_TYPE.LIVE);
						if (recordAgent != null)
						{
							this.m_MedProvider.DeleteMediaAgent(recordAgent.m_nAgentMID, true);
						}
						uint nMobileUID;
						if ((unit as CommonLib.Units.Camera).m_MobileVideoSource != CommonLib.VIDEO_SOURCE.SELF)
						{
							nMobileUID = (unit as CommonLib.Units.Camera).m_nMobileVideoSourceUID;
						}
						else
						{
							nMobileUID = (unit as CommonLib.Units.Camera).m_nUID;
						}
						MediaAgent mobileAgent = this.m_MedProvider.GetMediaAgentWithVideoUID(nMobileUID, CommonLib.STREAM_TYPE.LIVE);
						if (mobileAgent != null)
						{
							this.m_MedProvider.DeleteMediaAgent(mobileAgent.m_nAgentMID, true);
						}
					}
				}
			}
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
		}
		/// <summary>
		/// Copies only four fields onto the local server: the Windows ID and password, the event
		/// discard duration and the record info's FS event discard duration. It then sends storage
		/// an UPDATE/SYSTEM_SETTING request holding a Copy() of the whole local server. It answers
		/// the caller and returns 0. An empty payload or another type gets INVALID_PARAM.
		/// </summary>
		protected int Req2_SystemSetting(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData.Count != 0 && ReqObj.m_lstData[0].GetType() == typeof(CommonLib.Units.StorageServer))
			{
				CommonLib.Units.StorageServer localStorage = (CommonLib.Units.StorageServer)this.m_ObjCenter.GetUnitWithUID(CommonLib.DEF_NETWORK.LOCAL_STORAGE_UID);
				CommonLib.Units.StorageServer reqStorage = (CommonLib.Units.StorageServer)ReqObj.m_lstData[0];
				localStorage.m_SystemCfg.m_strWindowsID = reqStorage.m_SystemCfg.m_strWindowsID;
				localStorage.m_SystemCfg.m_strWindowsPassword = reqStorage.m_SystemCfg.m_strWindowsPassword;
				localStorage.m_SystemCfg.m_nEventDiscardDuration = reqStorage.m_SystemCfg.m_nEventDiscardDuration;
				localStorage.m_RecordInfo.m_nFSEventDiscardDuration = reqStorage.m_RecordInfo.m_nFSEventDiscardDuration;
				this.m_ObjCenter.UpdateObject(localStorage);
				CommonLib.RequestObj requestObj = new CommonLib.RequestObj();
				requestObj.m_nCommand = CommonLib.REQ_TYPE.UPDATE;
				requestObj.m_nSubCommand = CommonLib.SUB_REQ_TYPE.SYSTEM_SETTING;
				requestObj.m_nSeqID = base.GetNextSeqID();
				requestObj.m_lstData.Add(localStorage.Copy());
				RequestEx(requestObj, CommonLib.MAN_TYPE.STORAGE);
				base.OnResponseEx(ReqObj);
			}
			else
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			return 0;
		}
		protected int Req2_BackupSchedule(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Units.BackupSchedule))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.STORAGE);
		}
		/// <summary>
		/// Forwarded to the VIDEO manager without any type check.
		/// </summary>
		protected int Req2_VideoInfo(CommonLib.RequestObj ReqObj)
		{
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.VIDEO);
		}
		/// <summary>
		/// Copies the incoming NTP info onto every cached storage server, then forwards the request
		/// to the NTP manager rather than to storage.
		/// </summary>
		protected int Req2_StorageNTPClientInfo(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData[0].GetType() != typeof(CommonLib.Units.StorageServer))
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			foreach (CommonLib.Units.StorageServer storage in this.m_ObjCenter.GetUnits(typeof(CommonLib.Units.StorageServer)))
			{
				storage.m_NTPInfo = (ReqObj.m_lstData[0] as CommonLib.Units.StorageServer).m_NTPInfo;
				this.m_ObjCenter.UpdateObject(storage);
			}
			return RequestEx(ReqObj, CommonLib.MAN_TYPE.NTP);
		}
		/// <summary>
		/// For each incoming camera, only m_bUseVA is copied onto the cached camera with the same
		/// UID; unknown UIDs are skipped. When any cameras exist, all of them are then written as a
		/// single debug line at level 5. It answers the caller and returns 0, and an empty payload
		/// or another type gets INVALID_PARAM.
		/// </summary>
		protected int Req2_VACameraList(CommonLib.RequestObj ReqObj)
		{
			if (ReqObj.m_lstData.Count != 0 && ReqObj.m_lstData[0].GetType() == typeof(CommonLib.Units.Camera))
			{
				foreach (CommonLib.Units.Camera reqCamera in ReqObj.m_lstData)
				{
					if (reqCamera != null)
					{
						CommonLib.Units.Camera camera = (CommonLib.Units.Camera)this.m_ObjCenter.GetUnitWithUID(reqCamera.m_nUID);
						if (camera != null)
						{
							camera.m_bUseVA = reqCamera.m_bUseVA;
							this.m_ObjCenter.UpdateObject(camera);
						}
					}
				}
				StringBuilder stringBuilder = new StringBuilder(4096);
				List<CommonLib.Units.Unit> units = this.m_ObjCenter.GetUnits(typeof(CommonLib.Units.Camera));
				if (units.Count > 0)
				{
					stringBuilder.Append("#### VA Setting Info - ");
					foreach (CommonLib.Units.Camera camera in units)
					{
						if (camera != null)
						{
							stringBuilder.Append(string.Format("uid[{0}]name[{1}]bUseVA[{2}], ", camera.m_nUID, camera.m_strName, camera.m_bUseVA));
						}
					}
					CommonLib.Control.NVRUtil.OutputDebugString(5, this, stringBuilder.ToString());
				}
				base.OnResponseEx(ReqObj);
			}
			else
			{
				ReqObj.m_nResCode = CommonLib.RES_CODE.INVALID_PARAM;
				return base.OnResponseEx(ReqObj);
			}
			return 0;
		}
	}
}
