using System.Linq;
using CommonLib;
using CommonLib.Units;
using Xunit;
using static StrgFixture;

[Collection("StrgSystemMan")]
public class BookmarkTests
{
    readonly StrgFixture f;

    public BookmarkTests(StrgFixture fixture)
    {
        f = fixture;
        f.Clear();
    }

    /// <summary>
    /// The creation date is set equal to the start time; track 0 and unlocked unless given.
    /// </summary>
    static Bookmark BM(string oid, long start, int track = 0, int locked = 0) =>
        new Bookmark { m_strCameraOID = oid, m_nStartTime = start, m_nCreatedDate = start, m_nOverlapTrackID = track, m_nLockingFlag = locked };

    RequestObj AddBookmark(Bookmark bm) => f.Ask(Req(REQ_TYPE.REQ_ADD_BOOKMARK, bm));

    [Fact]
    public void Add_StoresBookmarkAndRefusesDuplicate()
    {
        string oid = "dup" + NewUID();
        Bookmark bm = BM(oid, 100);
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, AddBookmark(bm).m_nResCode);
        // The very same instance is stored, and by the time the add returns it carries the UID it
        // was stored under.
        Assert.Same(bm, f.Db.m_dicBookmark[bm.m_nUID]);

        // A second bookmark with the same camera and start time is refused as a duplicate, and
        // only the first row for this camera stays.
        Assert.Equal(RES_CODE.RES_CODE_BOOKMARK_DUP, AddBookmark(BM(oid, 100)).m_nResCode);
        Assert.Single(f.Db.m_dicBookmark.Values, b => b.m_strCameraOID == oid);
    }

    [Fact]
    public void Add_AtCapOf512DropsOldestUnlockedBookmark()
    {
        // Emptying first makes the count start at zero: 1 locked + 1 oldest + 509 from the loop +
        // last = 512, the cap.
        EmptyBookmarks();
        string oid = "cap" + NewUID();
        Bookmark locked = BM(oid, 999, 0, 1);
        AddBookmark(locked);
        Bookmark oldest = BM(oid, 1000);
        AddBookmark(oldest);
        for (int i = 1; i < 510; i++)
            AddBookmark(BM(oid, 1000 + i));
        Bookmark last = BM(oid, 5000);
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, AddBookmark(last).m_nResCode);

        Bookmark next = BM(oid, 6000);
        // At the cap the add still succeeds by dropping the row with the earliest start that is
        // not locked: the locked one starts at 999, earlier than oldest at 1000, yet it is kept.
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, AddBookmark(next).m_nResCode);
        Assert.False(f.Db.m_dicBookmark.ContainsKey(oldest.m_nUID));
        Assert.True(f.Db.m_dicBookmark.ContainsKey(locked.m_nUID));
        Assert.True(f.Db.m_dicBookmark.ContainsKey(next.m_nUID));
        EmptyBookmarks();
    }

    // A service stop empties the cache; the table is emptied here.
    void EmptyBookmarks()
    {
        f.Ask(Req(REQ_TYPE.SERVICE_STOP));
        // Locking f.Db keeps the clear from running in the middle of a query, since
        // DatabaseMan.Request runs every query under lock(this).
        lock (f.Db)
            f.Db.m_dicBookmark.Clear();
    }

    [Fact]
    public void AddForAllChannels_GoesThroughRecordingAndStoresItsTrack()
    {
        f.Record.Answer = r =>
        {
            if (r.m_nCommand == REQ_TYPE.REQ_ADVANCED && r.m_nParam == 125)
                r.m_nParam2 = 4;
            return f.Record.OnResponseEx(r);
        };
        // Track -1 is what sends the add through recording as an all-channel add.
        Bookmark bm = BM("all" + NewUID(), 200, -1);
        RequestObj res = AddBookmark(bm);

        Assert.Equal(SUB_REQ_TYPE.SUB_SRCH_BOOKMARK_ALL_CHANNEL_ADD, Got(f.Record, REQ_TYPE.REQ_ADVANCED).m_nSubCommand);
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, res.m_nResCode);
        Assert.Equal(4, f.Db.m_dicBookmark[bm.m_nUID].m_nOverlapTrackID);
    }

    [Fact]
    public void AddLocked_RolledBackWhenRecordingRefuses()
    {
        // Recording refuses the locked add; the test expects the manager to send REQ_BOOKMARK_DEL
        // to recording, leave no row behind, and give the client a single response.
        f.Record.Answer = r =>
        {
            if (r.m_nCommand == REQ_TYPE.REQ_ADD_BOOKMARK)
                r.m_nResCode = RES_CODE.RES_BOOKMARK_SAVE_FAIL;
            return f.Record.OnResponseEx(r);
        };
        Bookmark bm = BM("lock" + NewUID(), 300, 0, 1);
        RequestObj res = AddBookmark(bm);

        Assert.Equal(RES_CODE.RES_BOOKMARK_SAVE_FAIL, res.m_nResCode);
        Assert.NotNull(Got(f.Record, REQ_TYPE.REQ_BOOKMARK_DEL));
        Assert.False(f.Db.m_dicBookmark.ContainsKey(bm.m_nUID));
        Assert.Single(f.Client.m_lstResponse);
    }

    [Fact]
    public void UpdateAndDelete_ChangeTheStoredRow()
    {
        Bookmark bm = BM("upd" + NewUID(), 400);
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, AddBookmark(bm).m_nResCode);
        Bookmark changed = BM(bm.m_strCameraOID, 400);
        // With the same UID the update replaces the stored row; m_nMType 2 is how the change is
        // seen.
        changed.m_nUID = bm.m_nUID;
        changed.m_nMType = 2;
        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.REQ_BOOKMARK_UPDATE, changed)).m_nResCode);
        Assert.Equal(2, f.Db.m_dicBookmark[bm.m_nUID].m_nMType);
        // An unknown UID is refused with RES_UNIT_NOT_EXIST, and so is a second delete of the same
        // row further down.
        Assert.Equal(RES_CODE.RES_UNIT_NOT_EXIST, f.Ask(Req(REQ_TYPE.REQ_BOOKMARK_UPDATE, new Bookmark { m_nUID = 999999 })).m_nResCode);

        Assert.Equal(RES_CODE.RES_CODE_SUCCESS, f.Ask(Req(REQ_TYPE.REQ_BOOKMARK_DEL, changed)).m_nResCode);
        Assert.False(f.Db.m_dicBookmark.ContainsKey(bm.m_nUID));
        Assert.Equal(RES_CODE.RES_UNIT_NOT_EXIST, f.Ask(Req(REQ_TYPE.REQ_BOOKMARK_DEL, changed)).m_nResCode);
    }

    [Fact]
    public void Select_AnswersFromCacheThenFromDatabase()
    {
        string oid = "sel" + NewUID();
        Bookmark cached = BM(oid, 500);
        AddBookmark(cached);
        Bookmark onlyInDb = BM(oid, 600), otherCamera = BM("sel" + NewUID(), 600);
        onlyInDb.m_nUID = 900000 + NewUID();
        otherCamera.m_nUID = 900000 + NewUID();
        // These rows go into the table directly, not through the service, so its cache does not
        // hold them.
        lock (f.Db)
        {
            f.Db.m_dicBookmark[onlyInDb.m_nUID] = onlyInDb;
            f.Db.m_dicBookmark[otherCamera.m_nUID] = otherCamera;
        }
        BookmarkQuery Query(string cam = null) => new BookmarkQuery { m_strCameraOID = cam ?? oid, m_nStartTime = 0, m_nEndTime = 1000 };

        // Before the stop only the cached bookmark comes back, although onlyInDb also matches in
        // the table.
        Assert.Equal(new BaseObj[] { cached }, f.Ask(Req(REQ_TYPE.REQ_SEL_BOOKMARK, Query())).m_lstData);

        f.Ask(Req(REQ_TYPE.SERVICE_STOP));
        // After SERVICE_STOP the cache is empty and the select reads the table: cached at 500 and
        // onlyInDb at 600.
        RequestObj fromDb = f.Ask(Req(REQ_TYPE.REQ_SEL_BOOKMARK, Query()));
        Assert.Equal(2, fromDb.m_lstData.Count);
        Assert.Contains(onlyInDb, fromDb.m_lstData);
        // The first select after the cache was emptied loads the whole table, not just its rows.
        Assert.Equal(new BaseObj[] { otherCamera }, f.Ask(Req(REQ_TYPE.REQ_SEL_BOOKMARK, Query(otherCamera.m_strCameraOID))).m_lstData);
    }

    [Fact]
    public void SelectForAllTracks_IsForwardedToRecording()
    {
        // Track -1 selects across all tracks; the test expects a SELECT/BOOKMARK request to
        // recording with m_nParam 128.
        f.Ask(Req(REQ_TYPE.REQ_SEL_BOOKMARK, new BookmarkQuery { m_nOverlapTrackID = -1 }));
        RequestObj fwd = Got(f.Record, REQ_TYPE.SELECT);
        Assert.Equal(SUB_REQ_TYPE.BOOKMARK, fwd.m_nSubCommand);
        Assert.Equal(128, fwd.m_nParam);
    }

    [Fact]
    public void CameraOID_MovesBookmarksToTheNewCamera()
    {
        Camera from = NewCamera(), to = NewCamera();
        // The last OID byte is the camera's UID so the two OIDs differ; bookmarks name their
        // camera by BitConverter.ToString of the OID, hex pairs joined by dashes.
        from.m_byteOID = new byte[] { 1, 2, (byte)from.m_nUID };
        to.m_byteOID = new byte[] { 3, 4, (byte)to.m_nUID };
        Bookmark bm = BM(System.BitConverter.ToString(from.m_byteOID), 700);
        AddBookmark(bm);

        // The request carries the old and the new camera; both the OID string and m_nCameraUID of
        // the stored row are expected to move to the new camera.
        f.Client.Send(Req(REQ_TYPE.BOOKMARK_CAMERA_OID, from, to));
        Assert.Equal(System.BitConverter.ToString(to.m_byteOID), f.Db.m_dicBookmark[bm.m_nUID].m_strCameraOID);
        Assert.Equal(to.m_nUID, f.Db.m_dicBookmark[bm.m_nUID].m_nCameraUID);
    }

    [Fact]
    public void EvidenceLocking_SendsLockedBookmarksToRecording()
    {
        Bookmark locked = BM("ev" + NewUID(), 800, 0, 1), open = BM("ev" + NewUID(), 800);
        AddBookmark(locked);
        AddBookmark(open);

        // Only locked bookmarks are expected in the request forwarded to recording.
        f.Client.Send(Req(REQ_TYPE.EVIDENCE_LOCKING));
        RequestObj fwd = Got(f.Record, REQ_TYPE.EVIDENCE_LOCKING);
        Assert.Equal(128, fwd.m_nParam);
        Assert.Contains(locked, fwd.m_lstData);
        Assert.DoesNotContain(open, fwd.m_lstData);
    }
}
