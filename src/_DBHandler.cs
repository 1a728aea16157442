/*
 * Wraps database operations on storage servers, network disks, bookmarks and image tag records as
 * static calls. Each method fills a RequestDBObj with the DB command and one query mode, attaches
 * the record as m_qryObj, and passes it to the SYSTEM input of the StrgSystemMan singleton. Most
 * methods return the integer result of that Request call; QueryAllStorageServer and CompactDB
 * treat 0 as success. Select methods read result rows from the request's m_lstData and hand them
 * back through the caller's RequestObj, and the bookmark and image tag methods take their record
 * from the first element of the caller's m_lstData.
 */
using System.Collections.Generic;
using DllStrgSystemMan;

class _DBHandler
{
    public _DBHandler()
    {

    }
    /// <summary>
    /// Acts as insert-or-replace: every stored server whose UID matches the new one is deleted
    /// first, then the new record is inserted. Delete results are not checked, and if the listing
    /// returns null the insert still goes ahead without any deletion.
    /// </summary>
    public static int InsertStorageServer(CommonLib.Units.StorageServer storage)
    {
        CommonLib.IManager.IManInput iInput = StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM);
        CommonLib.RequestDBObj ReqObj = new CommonLib.RequestDBObj();

        // Example: with stored UIDs 3 and 5 and a new server of UID 5, server 5 is deleted and the
        // new 5 is inserted, leaving 3 and the new 5.
        List<CommonLib.Units.StorageServer> storageList = QueryAllStorageServer();
        if (storageList != null && storageList.Count > 0)
        {
            foreach (CommonLib.Units.StorageServer existing in storageList)
            {
                if (existing.m_nUID == storage.m_nUID)
                    DeleteStorageServer(existing);
            }
        }

        ReqObj.m_nCommand = CommonLib.REQ_TYPE.DB;
        ReqObj.m_nQryMode = CommonLib.QUERY_MODE.INS_STORAGE_SERVER;
        ReqObj.m_qryObj = storage;
        return iInput.Request(ReqObj);
    }

    public static int UpdateStorageServer(CommonLib.Units.StorageServer storage)
    {
        CommonLib.RequestDBObj ReqObj = new CommonLib.RequestDBObj();
        ReqObj.m_nCommand = CommonLib.REQ_TYPE.DB;
        ReqObj.m_nQryMode = CommonLib.QUERY_MODE.UPT_ALL_STORAGE_SERVER_INFO;
        ReqObj.m_qryObj = storage;
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(ReqObj);
    }

    public static int DeleteStorageServer(CommonLib.Units.StorageServer storage)
    {
        CommonLib.RequestDBObj ReqObj = new CommonLib.RequestDBObj();
        ReqObj.m_nCommand = CommonLib.REQ_TYPE.DB;
        ReqObj.m_nQryMode = CommonLib.QUERY_MODE.DEL_STORAGE_SERVER;
        ReqObj.m_qryObj = storage;
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(ReqObj);
    }

    /// <summary>
    /// The network disk and storage server helpers pass the record through unchanged and return the
    /// Request result without checks of their own.
    /// </summary>
    public static int InsertNetworkDisk(CommonLib.Control.NetworkDiskInfo disk)
    {
        CommonLib.RequestDBObj ReqObj = new CommonLib.RequestDBObj();
        ReqObj.m_nCommand = CommonLib.REQ_TYPE.DB;
        ReqObj.m_nQryMode = CommonLib.QUERY_MODE.INS_NETWORK_DISK_INFO;
        ReqObj.m_qryObj = disk;
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(ReqObj);
    }

    public static int UpdateNetworkDisk(CommonLib.Control.NetworkDiskInfo disk)
    {
        CommonLib.RequestDBObj ReqObj = new CommonLib.RequestDBObj();
        ReqObj.m_nCommand = CommonLib.REQ_TYPE.DB;
        ReqObj.m_nQryMode = CommonLib.QUERY_MODE.UPT_NETWORK_DISK_INFO;
        ReqObj.m_qryObj = disk;
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(ReqObj);
    }

    public static int DeleteNetworkDisk(CommonLib.Control.NetworkDiskInfo disk)
    {
        CommonLib.RequestDBObj ReqObj = new CommonLib.RequestDBObj();
        ReqObj.m_nCommand = CommonLib.REQ_TYPE.DB;
        ReqObj.m_nQryMode = CommonLib.QUERY_MODE.DEL_NETWORK_DISK_INFO;
        ReqObj.m_qryObj = disk;
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(ReqObj);
    }

    /// <summary>
    /// Needs at least one element in ReqObj.m_lstData, and only that first element is sent. Any
    /// rows the query returns stay in the local request object and are not handed back to the
    /// caller.
    /// </summary>
    public static int QueryBookmark(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.SEL_BOOK_MARK;
        reqDB.m_qryObj = ReqObj.m_lstData[0];
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);
    }

    public static int InsertBookmark(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.INS_BOOK_MARK;
        reqDB.m_qryObj = ReqObj.m_lstData[0];
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);
    }

    public static int UpdateBookmark(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.UPT_BOOK_MARK;
        reqDB.m_qryObj = ReqObj.m_lstData[0];
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);
    }
    public static int DeleteBookmark(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.DEL_BOOK_MARK;
        reqDB.m_qryObj = ReqObj.m_lstData[0];
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);
    }

    public static int SelectBookmark(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.SEL_BOOK_MARK_BY_NUID;
        reqDB.m_qryObj = ReqObj.m_lstData[0];
        // The request's return value is passed back, so callers can tell a failed query from one
        // with no rows.
        int retVal = StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);

        // Clear empties the caller's original list object, which matters if other code still holds
        // it; the assignment then makes the caller share the request's result list.
        ReqObj.m_lstData.Clear();
        ReqObj.m_lstData = reqDB.m_lstData;
        return retVal;
    }
    public static int SelectAllBookmark(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        // No query object is set; the query mode alone chooses the rows.
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.SEL_ALL_BOOK_MARK;
        int retVal = StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);

        ReqObj.m_lstData.Clear();
        ReqObj.m_lstData = reqDB.m_lstData;
        return retVal;
    }
    public static int UpdateBookmarkCameraOID(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.UPT_BOOK_MARK_CAM_UID;
        // Unlike the other bookmark calls, this one passes the whole RequestObj as the query
        // object, not its first element.
        reqDB.m_qryObj = ReqObj;
        StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);

        // Returns 0 whatever the Request call returned, so the caller cannot see the outcome of
        // this update.
        return 0;
    }

    /// <summary>
    /// Returns null when the request reports a nonzero code, and an empty list when it succeeds
    /// with no rows, so callers must check for null before counting. Each row is cast to
    /// StorageServer, and a row of any other type throws InvalidCastException.
    /// </summary>
    public static List<CommonLib.Units.StorageServer> QueryAllStorageServer()
    {
        List<CommonLib.Units.StorageServer> storagList = new List<CommonLib.Units.StorageServer>();

        CommonLib.IManager.IManInput iInput = StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM);
        CommonLib.RequestDBObj ReqObj = new CommonLib.RequestDBObj();
        ReqObj.m_nCommand = CommonLib.REQ_TYPE.DB;
        ReqObj.m_nQryMode = CommonLib.QUERY_MODE.SEL_ALL_STORAGE_SERVER;
        if (iInput.Request(ReqObj) != 0) return null;

        foreach (CommonLib.BaseObj o in ReqObj.m_lstData)
        {
            CommonLib.Units.StorageServer storage = (CommonLib.Units.StorageServer)o;
            storagList.Add(storage);
        }
        return storagList;
    }

    public static int SelectAllARB(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.SEL_IMAGE_TAG_INFO;
        // Like the bookmark selects, this method passes the request's return code back to the
        // caller.
        int retVal = StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);

        ReqObj.m_lstData.Clear();
        ReqObj.m_lstData = reqDB.m_lstData;
        return retVal;
    }
    public static int InsertARB(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.INS_IMAGE_TAG_INFO;
        // The record reference is saved into m_qryObj before Clear, so emptying the caller's list
        // does not lose it; the caller gets an empty m_lstData back whether or not the request
        // succeeds.
        reqDB.m_qryObj = ReqObj.m_lstData[0];
        ReqObj.m_lstData.Clear();
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);
    }
    public static int UpdateARB(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.UPT_IMAGE_TAG_INFO;
        reqDB.m_qryObj = ReqObj.m_lstData[0];
        ReqObj.m_lstData.Clear();
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);
    }
    public static int DeleteARB(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.DEL_IMAGE_TAG_INFO;
        reqDB.m_qryObj = ReqObj.m_lstData[0];
        ReqObj.m_lstData.Clear();
        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);
    }
    public static int DeleteAllARB(CommonLib.RequestObj ReqObj)
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.DEL_ALL_IMAGE_TAG_INFO;
        // Even for the delete-all mode, one element must be present in m_lstData; it is passed as
        // the query object.
        reqDB.m_qryObj = ReqObj.m_lstData[0];
        ReqObj.m_lstData.Clear();

        return StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);
    }

    /// <summary>
    /// Runs the compact query with no query object, writes a success or failure line through
    /// NVRUtil.OutputDebugString at level 1, and then returns the code.
    /// </summary>
    public static int CompactDB()
    {
        CommonLib.RequestDBObj reqDB = new CommonLib.RequestDBObj();
        reqDB.m_nCommand = CommonLib.REQ_TYPE.DB;
        reqDB.m_nQryMode = CommonLib.QUERY_MODE.COMPACT_DB;
        int retVal = StrgSystemMan.GetInstance().GetInput(CommonLib.MAN_TYPE.SYSTEM).Request(reqDB);

        if (retVal == 0)
        {
            CommonLib.Control.NVRUtil.OutputDebugString(1, "CompactDB", "#### Strg - Compact DB Success!! ");
        }
        else
        {
            CommonLib.Control.NVRUtil.OutputDebugString(1, "CompactDB", "#### Strg - Compact DB Failed!! ");
        }

        return retVal;
    }
}
