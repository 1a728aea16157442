/*
 * Keeps an in-memory registry of units (devices, cameras, videos, alarms, archiving items, storage
 * servers) and a capped bookmark cache that mirrors the database. Adding a unit replaces any unit
 * with the same UID. Cameras also get an ObjectStatus record in a separate status center, and a
 * re-added camera carries its earlier event times over. Storage servers are written to the
 * database, and their NIC data is sent over a pipe to the WatchDog service. Bookmark changes go to
 * _DBHandler first and touch the cache only when that call returns 0, while the unit list serves
 * as the lock that Lock and UnLock expose to callers.
 */
namespace DllStrgSystemMan;

using System;
using System.Collections.Generic;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using PipeLibrary;

internal class ObjectCenter : IDisposable
{
    /// <summary>
    /// Stored units, searched linearly by UID; this list is also the monitor for every unit-list
    /// lock in the class and for Lock/UnLock.
    /// </summary>
    protected List<Unit> m_lstUnit;
    /// <summary>
    /// Bookmark cache, held at 512 entries at most by AddBookmark; SetBookmarkList fills it from
    /// the whole table, and once it is non-empty it answers SelectBookmark without the database.
    /// </summary>
    protected List<Bookmark> m_lstBookmark;
    /// <summary>
    /// Per-camera status records keyed by UID; AddObject creates them and they are removed together
    /// with camera units.
    /// </summary>
    protected ObjectStatusCenter m_CamStatusCenter;

    public ObjectCenter()
    {
        this.m_lstUnit = new List<Unit>();
        this.m_lstBookmark = new List<Bookmark>();
        this.m_CamStatusCenter = new ObjectStatusCenter();
    }

    private void ReleaseObjects()
    {
        this.DeleteAllObjects();
    }

    /// <summary>
    /// Inserts a unit, replacing any unit with the same UID. Monitor locks are reentrant, so the
    /// nested locks taken in GetUnitWithUID and DeleteObject do not deadlock under this one.
    /// </summary>
    public void AddObject(Unit Obj)
    {
        ObjectStatus objectStatus;
        NicInfoUnit nicInfoUnit;
        NetworkInfo networkInfo;
        uint[] Alarm = null;

        ObjectStatus oldStatus = null;
        {
            lock (this.m_lstUnit)
            {
                bool bRestoreTimes = false;
                uint MotionTime = 0;
                uint AudioTime = 0;
                uint VideoLossTime = 0;
                uint FaceTime = 0;
                uint IVTime = 0;
                uint DefocusdTime = 0;
                // For a camera being replaced, its event times are saved before DeleteObject drops
                // its status record, so the new record can carry them over.
                if (this.GetUnitWithUID(Obj.m_nUID) != null)
                {
                    if (Obj.GetType() == typeof(Camera))
                    {
                        uint nUID = Obj.m_nUID;
                        oldStatus = this.m_CamStatusCenter.GetStatus(nUID);
                        if (oldStatus != null)
                        {
                            MotionTime = oldStatus.m_nMotionEventTime;
                            AudioTime = oldStatus.m_nAudioDetectionTime;
                            VideoLossTime = oldStatus.m_nVideoLossEventTime;
                            // Eight alarm slots are saved from the old status, read by index.
                            Alarm = new uint[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                            for (int i = 0; i < Alarm.Length; i++)
                            {
                                Alarm[i] = oldStatus.m_arAlarmEventTime[i];
                            }

                            IVTime = oldStatus.m_nIVEventTime;
                            FaceTime = oldStatus.m_nFaceDetectionOccurEventTime;
                            DefocusdTime = oldStatus.m_nDefocusedEventTime;
                            bRestoreTimes = true;
                        }
                    }

                    this.DeleteObject(Obj.m_nUID);
                }

                Unit unit;
                // Types are matched exactly with GetType(), so a subclass of any of these types
                // skips Copy() and is stored as the passed instance, just like StorageServer and
                // any other type.
                if (Obj.GetType() == typeof(Device))
                {
                    unit = ((Device)Obj).Copy();
                }
                else
                {
                    if (Obj.GetType() == typeof(Camera))
                    {
                        unit = ((Camera)Obj).Copy();
                    }
                    else
                    {
                        if (Obj.GetType() == typeof(Video))
                        {
                            unit = ((Video)Obj).Copy();
                        }
                        else
                        {
                            if (Obj.GetType() == typeof(AlarmIn))
                            {
                                unit = ((AlarmIn)Obj).Copy();
                            }
                            else
                            {
                                if (Obj.GetType() == typeof(AlarmOut))
                                {
                                    unit = ((AlarmOut)Obj).Copy();
                                }
                                else
                                {
                                    if (Obj.GetType() == typeof(ArchivingSchedule))
                                    {
                                        unit = ((ArchivingSchedule)Obj).Copy();
                                    }
                                    else
                                    {
                                        unit = ((Obj.GetType() == typeof(ArchivingTask)) ? ((ArchivingTask)Obj).Copy() : Obj);
                                    }
                                }
                            }
                        }
                    }
                }

                if (unit != null)
                {
                    this.m_lstUnit.Add(unit);
                    if (Obj.GetType() == typeof(StorageServer))
                    {
                        // The server row is inserted and then updated before the NIC data is read;
                        // entry 0 of m_lstNicInfo is read unconditionally, so the list must hold
                        // at least one NIC.
                        _DBHandler.InsertStorageServer((StorageServer)unit);
                        _DBHandler.UpdateStorageServer((StorageServer)unit);
                        networkInfo = ((StorageServer)unit).m_NetworkInfo;
                        // The first two NIC entries are read; a server with one NIC leaves the
                        // second entry's fields empty.
                        nicInfoUnit = new NicInfoUnit
                        {
                            strNic1 = networkInfo.m_lstNicInfo[0].m_strNIC,
                            strMacAddress1 = networkInfo.m_lstNicInfo[0].m_strMACAddress,
                            strIPAddress1 = networkInfo.m_lstNicInfo[0].m_strIPAddress,
                            strNic2 = networkInfo.m_lstNicInfo.Count > 1 ? networkInfo.m_lstNicInfo[1].m_strNIC : null,
                            strMacAddress2 = networkInfo.m_lstNicInfo.Count > 1 ? networkInfo.m_lstNicInfo[1].m_strMACAddress : null,
                            strIPAddress2 = networkInfo.m_lstNicInfo.Count > 1 ? networkInfo.m_lstNicInfo[1].m_strIPAddress : null,
                            nNicUseCount = networkInfo.m_nNicUseCount
                        };
                        // A pipe failure is only logged; the server stays in the list and in the
                        // database.
                        if (NiwPipe.Send("WatchDog", PipeUtility.ObjectManager.ObjectToBytes(nicInfoUnit)) != PipeErrCode.Success)
                        {
                            NVRUtil.OutputDebugString("AddObject - Fail to send NicInfo to Watchdog Service");
                        }
                    }
                    else
                    {
                        if (Obj.GetType() == typeof(Camera))
                        {
                            objectStatus = new ObjectStatus();
                            objectStatus.m_nUID = ((Camera)Obj).m_nUID;
                            // The event duration comes from the new Camera object, even when the
                            // event times are restored from the old record.
                            objectStatus.m_nEventDuration = (uint)((Camera)Obj).m_nEventDuration;
                            if (bRestoreTimes)
                            {
                                objectStatus.m_nMotionEventTime = MotionTime;
                                objectStatus.m_nAudioDetectionTime = AudioTime;
                                objectStatus.m_nVideoLossEventTime = VideoLossTime;
                                for (int j = 0; j < objectStatus.m_arAlarmEventTime.Length; j++)
                                {
                                    objectStatus.m_arAlarmEventTime[j] = Alarm[j];
                                }

                                objectStatus.m_nIVEventTime = IVTime;
                                objectStatus.m_nFaceDetectionOccurEventTime = FaceTime;
                                objectStatus.m_nDefocusedEventTime = DefocusdTime;
                            }

                            this.m_CamStatusCenter.AddStatus(objectStatus);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holding the lock across the loop means other threads that use the unit lock see the whole
    /// batch at once; each item goes through AddObject's replace logic.
    /// </summary>
    public void AddObjects(List<Unit> lstObj)
    {
        lock (this.m_lstUnit)
        {
            foreach (Unit obj in lstObj)
            {
                this.AddObject(obj);
            }
        }
    }

    /// <summary>
    /// Removes the first unit with the given UID, and an unknown UID does nothing. Storage servers
    /// are also deleted from the database, and cameras lose their status record. The break right
    /// after Remove is needed, because the foreach enumerator would throw if the loop went on over
    /// the changed list.
    /// </summary>
    public void DeleteObject(uint nUID)
    {
        lock (this.m_lstUnit)
        {
            foreach (Unit unit in this.m_lstUnit)
            {
                if (unit.m_nUID == nUID)
                {
                    this.m_lstUnit.Remove(unit);
                    if (unit.GetType() == typeof(StorageServer))
                    {
                        _DBHandler.DeleteStorageServer((StorageServer)unit);
                        break;
                    }

                    if (unit.GetType() != typeof(Camera))
                    {
                        break;
                    }

                    this.m_CamStatusCenter.DeleteStatus(nUID);

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Same removal as DeleteObject, matched by UID only, but the lock is taken once per item, so
    /// other threads can run between items.
    /// </summary>
    public void DeleteObjects(List<Unit> lstObj)
    {
        foreach (Unit unit in lstObj)
        {
            var nUID = unit.m_nUID;
            lock (this.m_lstUnit)
            {
                foreach (Unit existing in this.m_lstUnit)
                {
                    if (existing.m_nUID == nUID)
                    {
                        this.m_lstUnit.Remove(existing);
                        if (existing.GetType() == typeof(StorageServer))
                        {
                            _DBHandler.DeleteStorageServer((StorageServer)existing);
                            break;
                        }

                        if (existing.GetType() != typeof(Camera))
                        {
                            break;
                        }

                        this.m_CamStatusCenter.DeleteStatus(nUID);

                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes every unit whose m_nParentPID equals nUID. The loop runs backwards so RemoveAt does
    /// not shift the indices still to visit: with matches at 2 and 3, removing 3 first leaves 2 in
    /// place. Only camera statuses are cleaned up, and no database call is made.
    /// </summary>
    public void DeleteObjectsWithParentUID(uint nUID)
    {
        lock (this.m_lstUnit)
        {
            for (int i = this.m_lstUnit.Count - 1; i >= 0; i--)
            {
                Unit unit = this.m_lstUnit[i];
                if (unit.m_nParentPID == nUID)
                {
                    this.m_lstUnit.RemoveAt(i);
                    if (unit.GetType() == typeof(Camera))
                    {
                        this.m_CamStatusCenter.DeleteStatus(unit.m_nUID);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The unit list, the bookmark cache and the status center are cleared under separate locks, so
    /// another thread can see one cleared before the others.
    /// </summary>
    public void DeleteAllObjects()
    {
        lock (this.m_lstUnit)
        {
            this.m_lstUnit.Clear();
        }

        lock (this.m_lstBookmark)
        {
            this.m_lstBookmark.Clear();
        }

        this.m_CamStatusCenter.DeleteAllStatus();
    }

    /// <summary>
    /// AddObject already replaces a unit with the same UID, so an update is a full re-add.
    /// </summary>
    public void UpdateObject(Unit Obj)
    {
        this.AddObject(Obj);
    }

    public void UpdateObjects(List<Unit> lstObj)
    {
        this.AddObjects(lstObj);
    }

    /// <summary>
    /// Returns the stored instance of the first match, or null; a caller that changes it changes
    /// the registry entry.
    /// </summary>
    public Unit GetUnitWithUID(uint nUID)
    {
        lock (this.m_lstUnit)
        {
            foreach (Unit unit in this.m_lstUnit)
            {
                if (unit.m_nUID == nUID)
                {
                    return unit;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Types are matched exactly, so units of a subclass of type are not returned. The list is new
    /// but holds the stored instances.
    /// </summary>
    public List<Unit> GetUnits(Type type)
    {
        List<Unit> list = new List<Unit>();
        lock (this.m_lstUnit)
        {
            foreach (Unit unit in this.m_lstUnit)
            {
                if (unit.GetType() == type)
                {
                    list.Add(unit);
                }
            }
        }

        return list;
    }

    public List<Unit> GetUnitsWithParentUID(uint nUID)
    {
        List<Unit> list = new List<Unit>();
        lock (this.m_lstUnit)
        {
            foreach (Unit unit in this.m_lstUnit)
            {
                if (unit.m_nParentPID == nUID)
                {
                    list.Add(unit);
                }
            }
        }

        return list;
    }

    public ObjectStatus GetObjectStatus(uint nUID)
    {
        return this.m_CamStatusCenter.GetStatus(nUID);
    }

    public void UpdateObjectStatus(ObjectStatus Status)
    {
        this.m_CamStatusCenter.UpdateStatus(Status);
    }

    /// <summary>
    /// Enters the same monitor as the internal lock statements, so a caller can hold the unit list
    /// across several calls. Each Lock must be paired with UnLock on the same thread, as
    /// Monitor.Exit throws otherwise.
    /// </summary>
    public void Lock()
    {
        Monitor.Enter(this.m_lstUnit);
    }

    public void UnLock()
    {
        Monitor.Exit(this.m_lstUnit);
    }

    /// <summary>
    /// Returns -1 when the cache already holds a bookmark with the same camera OID, start time and
    /// overlap track ID, and 0 otherwise; only the cache is checked, not the database.
    /// </summary>
    public int QueryBookmark(RequestObj ReqObj)
    {
        if (ReqObj == null)
        {
            return -1;
        }

        var retVal = 0;
        lock (this.m_lstBookmark)
        {
            var bookmark = (Bookmark)ReqObj.m_lstData[0];
            if (ReqObj.m_lstData != null && bookmark != null)
            {
                foreach (Bookmark cached in this.m_lstBookmark)
                {
                    if (cached.m_strCameraOID == bookmark.m_strCameraOID
                        && cached.m_nStartTime == bookmark.m_nStartTime
                        && cached.m_nOverlapTrackID == bookmark.m_nOverlapTrackID)
                    {
                        retVal = -1;

                        break;
                    }
                }
            }
        }

        return retVal;
    }

    /// <summary>
    /// Inserts the bookmark in m_lstData[0] into the database and the cache. At 512 cached entries
    /// the oldest unlocked bookmark is deleted first. The same request is reused for that delete,
    /// so its data slot and command are swapped, then set back to the new bookmark with an insert
    /// command.
    /// </summary>
    public int AddBookmark(RequestObj ReqObj)
    {
        if (ReqObj == null)
        {
            return -1;
        }

        var retVal = -1;
        lock (this.m_lstBookmark)
        {
            Bookmark oldest;
            if (this.m_lstBookmark.Count >= 512)
            {
                var newBookmark = (Bookmark)ReqObj.m_lstData[0];
                oldest = this.GetDeleteBookmarkItem();
                if (oldest != null)
                {
                    ReqObj.m_lstData[0] = oldest;
                    ReqObj.m_nCommand = REQ_TYPE.REQ_DB_DELETE_BOOKMARK;
                    if (_DBHandler.DeleteBookmark(ReqObj) == 0)
                    {
                        foreach (Bookmark cached in this.m_lstBookmark)
                        {
                            if (cached.m_nUID == oldest.m_nUID)
                            {
                                this.m_lstBookmark.Remove(cached);

                                break;
                            }
                        }
                    }
                }

                ReqObj.m_lstData[0] = newBookmark;
                ReqObj.m_nCommand = REQ_TYPE.REQ_DB_INSERT_BOOKMARK;
            }

            // If eviction found no unlocked bookmark or the database delete failed, the count is
            // still 512, nothing is inserted and -1 is returned. Example: with 512 cached, the
            // oldest unlocked one is deleted, 511 remain, the insert runs and the cache is back at
            // 512.
            if (this.m_lstBookmark.Count < 512 && _DBHandler.InsertBookmark(ReqObj) == 0)
            {
                this.m_lstBookmark.Add((Bookmark)ReqObj.m_lstData[0]);
                retVal = 0;
            }
        }

        return retVal;
    }

    /// <summary>
    /// Updates the database first, and touches the cache only on success: a cached entry with the
    /// same UID is swapped for the request's bookmark object. 0 is returned only when such a cached
    /// entry was found.
    /// </summary>
    public int UpdateBookmark(RequestObj ReqObj)
    {
        if (ReqObj == null)
        {
            return -1;
        }

        var retVal = -1;
        lock (this.m_lstBookmark)
        {
            if (_DBHandler.UpdateBookmark(ReqObj) == 0)
            {
                Bookmark bookmark = (Bookmark)ReqObj.m_lstData[0];
                if (ReqObj.m_lstData != null && bookmark != null)
                {
                    foreach (Bookmark cached in this.m_lstBookmark)
                    {
                        if (cached.m_nUID == bookmark.m_nUID)
                        {
                            this.m_lstBookmark.Remove(cached);
                            retVal = 0;

                            break;
                        }
                    }
                }

                this.m_lstBookmark.Add(bookmark);
            }
        }

        return retVal;
    }

    /// <summary>
    /// Deletes from the database first, then drops the cached entry with the same UID; 0 means both
    /// steps happened.
    /// </summary>
    public int DeleteBookmark(RequestObj ReqObj)
    {
        if (ReqObj == null)
        {
            return -1;
        }

        var retVal = -1;
        lock (this.m_lstBookmark)
        {
            if (_DBHandler.DeleteBookmark(ReqObj) == 0)
            {
                Bookmark bookmark = (Bookmark)ReqObj.m_lstData[0];
                if (ReqObj.m_lstData != null && bookmark != null)
                {
                    foreach (Bookmark cached in this.m_lstBookmark)
                    {
                        if (cached.m_nUID == bookmark.m_nUID)
                        {
                            this.m_lstBookmark.Remove(cached);
                            retVal = 0;

                            break;
                        }
                    }
                }
            }
        }

        return retVal;
    }

    /// <summary>
    /// Expects a BookmarkQuery in m_lstData[0], and replaces the request's data with the result.
    /// </summary>
    public void SelectBookmark(RequestObj ReqObj)
    {
        if (ReqObj != null)
        {
            lock (this.m_lstBookmark)
            {
                if (this.m_lstBookmark.Count > 0)
                {
                    List<BaseObj> list = new List<BaseObj>();
                    var bookmarkQuery = (BookmarkQuery)ReqObj.m_lstData[0];
                    foreach (Bookmark bookmark in this.m_lstBookmark)
                    {
                        // Matches on camera OID and overlap track ID, then keeps start times
                        // within the query's range, both ends included: for a range of 100 to 200,
                        // a start of 200 is kept and 201 is not.
                        if (bookmark.m_strCameraOID == bookmarkQuery.m_strCameraOID
                            && bookmark.m_nOverlapTrackID == bookmarkQuery.m_nOverlapTrackID)
                        {
                            var nStartTime = bookmark.m_nStartTime;
                            if (nStartTime >= bookmarkQuery.m_nStartTime && nStartTime <= bookmarkQuery.m_nEndTime)
                            {
                                list.Add(bookmark);
                            }
                        }
                    }

                    ReqObj.m_lstData.Clear();
                    ReqObj.m_lstData = list;
                }
                else
                {
                    // With an empty cache, the database is queried instead. Its rows are left in
                    // the request as the result, and the whole table fills the cache, so later
                    // queries for other cameras or times find their bookmarks there.
                    this.m_lstBookmark.Clear();
                    if (_DBHandler.SelectBookmark(ReqObj) == 0)
                    {
                        this.SetBookmarkList();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Selection sort by m_nCreatedDate, oldest first, in place. Each pass finds the smallest
    /// remaining date and swaps it to position i, and the strict comparison keeps the earlier of
    /// equal dates. Example: 30, 10, 20 becomes 10, 30, 20, then 10, 20, 30.
    /// </summary>
    public void BookmarkDateSort(List<Bookmark> lstBookmark)
    {
        Bookmark item;
        for (int i = 0; i < lstBookmark.Count; i++)
        {
            var nOldest = i;
            for (int j = i + 1; j < lstBookmark.Count; j++)
            {
                if (lstBookmark[j].m_nCreatedDate < lstBookmark[nOldest].m_nCreatedDate)
                {
                    nOldest = j;
                }
            }

            item = lstBookmark[nOldest];
            lstBookmark[nOldest] = lstBookmark[i];
            lstBookmark[i] = item;
        }
    }

    /// <summary>
    /// Reloads the whole cache from the database and returns the bookmarks whose m_nLockingFlag is
    /// exactly 1. If the query fails, the cache stays empty and an empty list is returned.
    /// </summary>
    public List<BaseObj> SetBookmarkList()
    {
        List<BaseObj> list = new List<BaseObj>();
        lock (this.m_lstBookmark)
        {
            this.m_lstBookmark.Clear();
            var reqObj = new RequestObj();
            if (_DBHandler.SelectAllBookmark(reqObj) == 0)
            {
                foreach (BaseObj baseObj in reqObj.m_lstData)
                {
                    var bookmark = (Bookmark)baseObj;
                    if (bookmark.m_nLockingFlag == 1)
                    {
                        list.Add(bookmark);
                    }

                    this.m_lstBookmark.Add(bookmark);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Expects the old bookmark at m_lstData[0] and the new one at [1]. Once the database update
    /// succeeds, every cached bookmark with the old camera OID takes the new OID and camera UID.
    /// Returns those with a locking flag above 0, an empty list if the database call fails, and
    /// null for a null request.
    /// </summary>
    public List<BaseObj> UpdateBookmarkCameraOID(RequestObj ReqObj)
    {
        if (ReqObj == null)
        {
            return null;
        }

        List<BaseObj> list = new List<BaseObj>();
        lock (this.m_lstBookmark)
        {
            if (_DBHandler.UpdateBookmarkCameraOID(ReqObj) == 0)
            {
                List<BaseObj> lstData = ReqObj.m_lstData;
                if (lstData != null)
                {
                    Bookmark oldBookmark = (Bookmark)lstData[0];
                    var newBookmark = (Bookmark)ReqObj.m_lstData[1];
                    var strOldCameraOID = oldBookmark.m_strCameraOID;
                    var strNewCameraOID = newBookmark.m_strCameraOID;
                    foreach (Bookmark cached in this.m_lstBookmark)
                    {
                        if (cached.m_strCameraOID == strOldCameraOID)
                        {
                            cached.m_strCameraOID = strNewCameraOID;
                            cached.m_nCameraUID = newBookmark.m_nCameraUID;
                            if (cached.m_nLockingFlag > 0)
                            {
                                list.Add(cached);
                            }
                        }
                    }
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Sorts the cache itself oldest first as a side effect, then returns the oldest bookmark with
    /// m_nLockingFlag 0, or null when the cache is empty or every entry is locked.
    /// </summary>
    public Bookmark GetDeleteBookmarkItem()
    {
        Bookmark bookmark = null;
        lock (this.m_lstBookmark)
        {
            this.BookmarkDateSort(this.m_lstBookmark);
            foreach (Bookmark cached in this.m_lstBookmark)
            {
                if (cached.m_nLockingFlag == 0)
                {
                    bookmark = cached;

                    break;
                }
            }
        }

        return bookmark;
    }

    /// <summary>
    /// Applies the same rule as AddBookmark without changing the database: below 512 entries there
    /// is room, and at 512 an unlocked bookmark must exist to evict. It also reorders the cache
    /// through GetDeleteBookmarkItem.
    /// </summary>
    public bool IsAvailableAddBookmark()
    {
        var result = false;
        lock (this.m_lstBookmark)
        {
            if (this.m_lstBookmark.Count >= 512)
            {
                if (this.GetDeleteBookmarkItem() != null)
                {
                    result = true;
                }
            }
            else
            {
                result = true;
            }
        }

        return result;
    }

    /// <summary>
    /// Clears units, bookmarks and statuses only when called with disposing true, as Dispose()
    /// does.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.ReleaseObjects();
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}
