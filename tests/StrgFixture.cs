/*
 * Sets up the shared test environment. All test classes join one collection with parallel runs
 * turned off, so they take turns on one StrgSystemMan instance. The constructor connects peer
 * managers through Wiring.Connect, puts the local server row in the database peer, starts the
 * service and copies what every peer received. Req builds requests. Ask sends a request from a
 * peer and polls that peer's response list for the same request object. Find and All lock the
 * peers' lists while reading them, and WaitFor polls every 20 ms until a value appears or the time
 * runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using DllStrgSystemMan;
using ServiceHost;
using Xunit;

/// <summary>
/// Turning off parallel runs keeps test classes from using the single service instance at the same
/// time.
/// </summary>
[CollectionDefinition("StrgSystemMan", DisableParallelization = true)]
public class StrgCollection : ICollectionFixture<StrgFixture>
{
}

// StrgSystemMan is a process-wide singleton: it is wired to the stand-ins and started once for all
// tests, then stopped and released.
public class StrgFixture : IDisposable
{
    public readonly StrgSystemMan Strg = StrgSystemMan.GetInstance();
    public readonly WatchDog WatchDog = new WatchDog();
    public readonly Dictionary<MAN_TYPE, PeerMan> Peers;
    public readonly DatabaseMan Db;

    public StrgFixture()
    {
        Peers = Wiring.Connect(Strg);
        Db = (DatabaseMan)Peers[MAN_TYPE.SOLRALIX_RECORD_OPSYS];
        // Seeded before StartService so the service loads this row when it starts; ServiceTests
        // checks its name.
        Db.m_dicStorage[DEF_NETWORK.LOCAL_STORAGE_UID] = SeedServer();
        Strg.StartService();
        // All copies each list, so the snapshot survives the Clear calls in test constructors.
        // AtStart is declared below but, as a field initializer, already exists here.
        foreach (PeerMan p in Peers.Values)
            AtStart[p.m_nManType] = (All(p.m_lstRequest, r => true), All(p.m_lstEvent, e => true));
    }

    // What each stand-in had received when StartService returned.
    public readonly Dictionary<MAN_TYPE, (List<RequestObj> Requests, List<EventObj> Events)> AtStart = new Dictionary<MAN_TYPE, (List<RequestObj>, List<EventObj>)>();

    public void Dispose()
    {
        // The service is stopped first and then released.
        Strg.StopService();
        Strg.ReleaseService();
    }

    public PeerMan this[MAN_TYPE t] => Peers[t];
    public PeerMan Client => Peers[MAN_TYPE.CLIENT];
    public PeerMan Record => Peers[MAN_TYPE.SOLRALIX_RECORD_SEQUENCE];
    public PeerMan Network => Peers[MAN_TYPE.SOLRALIX_NETWORK_MANAGER];
    public PeerMan Monitor => Peers[MAN_TYPE.SOLRALIX_NETWORK_MONITOR];
    /// <summary>
    /// Null when the service holds no local server, as after a restart sent without settings.
    /// </summary>
    public StorageServer Local => (StorageServer)Strg.GetUnitWithUID(DEF_NETWORK.LOCAL_STORAGE_UID);

    /// <summary>
    /// Base64 of the UTF-8 bytes, the form in which these tests send passwords.
    /// </summary>
    public static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    // The local storage server row the database holds before the service starts.
    public static StorageServer SeedServer()
    {
        StorageServer s = new StorageServer { m_nUID = DEF_NETWORK.LOCAL_STORAGE_UID, m_strName = "seeded", m_strUserID = "admin", m_strPassword = Encode("4321") };
        s.m_NetworkInfo.m_strMulticastAddress = "239.1.1.1";
        s.m_NetworkInfo.m_nStorageControlPort = 9001;
        s.m_NetworkInfo.m_nStorageMediaPort = 9002;
        s.m_NetworkInfo.m_nMasterControlPort = 9000;
        s.m_NetworkInfo.m_nHTTPPort = 8080;
        s.m_SystemCfg.m_nEventDiscardDuration = 5;
        return s;
    }

    // A copy of the local server with its own network settings, as a client sends it back.
    public StorageServer LocalCopy()
    {
        // Beyond the copy, the network info is copied and rebuilt with new NicInfo objects holding
        // only NIC name, IP and MAC, so edits to the copy's cards change only those new objects.
        StorageServer s = (StorageServer)Local.Copy();
        s.m_NetworkInfo = (NetworkInfo)s.m_NetworkInfo.Copy();
        s.m_NetworkInfo.m_lstNicInfo = s.m_NetworkInfo.m_lstNicInfo
            .Select(n => new NicInfo { m_strNIC = n.m_strNIC, m_strIPAddress = n.m_strIPAddress, m_strMACAddress = n.m_strMACAddress }).ToList();
        return s;
    }

    // Forgets what the stand-ins received so far and drops their answer functions.
    public void Clear()
    {
        foreach (PeerMan p in Peers.Values)
        {
            // Each list is locked with the same object that Find and All lock.
            lock (p.m_lstRequest) p.m_lstRequest.Clear();
            lock (p.m_lstResponse) p.m_lstResponse.Clear();
            lock (p.m_lstEvent) p.m_lstEvent.Clear();
            lock (p.m_lstMedia) p.m_lstMedia.Clear();
            // Removes answer overrides such as the one the manual-record test installs.
            p.Answer = null;
        }
    }

    /// <summary>
    /// Uses sub-command 0.
    /// </summary>
    public static RequestObj Req(REQ_TYPE cmd, params BaseObj[] data) => Req(cmd, 0, data);

    public static RequestObj Req(REQ_TYPE cmd, SUB_REQ_TYPE sub, params BaseObj[] data)
    {
        RequestObj r = new RequestObj { m_nCommand = cmd, m_nSubCommand = sub };
        r.m_lstData.AddRange(data);
        return r;
    }

    // Sends the request from the client stand-in and returns its answer (null when none comes).
    public RequestObj Ask(RequestObj r, PeerMan from = null, int ms = 5000)
    {
        from = from ?? Client;
        // Send's return code is ignored; the result is the answer that shows up in the sending
        // peer's response list.
        from.Send(r);
        return Answer(from, r, ms);
    }

    /// <summary>
    /// Matches with == against the request that was sent and returns null if nothing matches within
    /// ms milliseconds.
    /// </summary>
    public static RequestObj Answer(PeerMan p, RequestObj r, int ms = 5000) => WaitFor(() => Find(p.m_lstResponse, x => x == r), ms);

    public static T Find<T>(List<T> lst, Func<T, bool> match) where T : class
    {
        lock (lst)
            return lst.FirstOrDefault(match);
    }

    public static List<T> All<T>(List<T> lst, Func<T, bool> match)
    {
        // ToList copies the matches while the lock is held, so callers can use the result while
        // peers keep adding.
        lock (lst)
            return lst.Where(match).ToList();
    }

    public static T WaitFor<T>(Func<T> f, int ms = 5000) where T : class
    {
        Stopwatch sw = Stopwatch.StartNew();
        T t;
        // With the default 5000 ms, f is polled about every 20 ms, roughly 250 times. The last
        // result is returned and may be null.
        while ((t = f()) == null && sw.ElapsedMilliseconds < ms)
            Thread.Sleep(20);
        return t;
    }

    /// <summary>
    /// Maps true to a non-null string because WaitFor needs a reference type; any non-null result
    /// counts as success.
    /// </summary>
    public static bool WaitUntil(Func<bool> f, int ms = 5000) => WaitFor(() => f() ? "" : null, ms) != null;

    /// <summary>
    /// Both helpers return only the first matching entry, or null.
    /// </summary>
    public static RequestObj Got(PeerMan p, REQ_TYPE cmd) => Find(p.m_lstRequest, r => r.m_nCommand == cmd);
    public static EventObj GotEvent(PeerMan p, EVENT_TYPE cmd) => Find(p.m_lstEvent, e => e.m_nCommand == cmd);

    // Adds units through the REQ_ADD_OBJECT request, as a client registers them.
    public void Add(params Unit[] units)
    {
        // All units go in one request; the answer is awaited but not checked.
        Ask(Req(REQ_TYPE.REQ_ADD_OBJECT, units));
    }

    static int s_nUID = 1000;
    /// <summary>
    /// Interlocked makes the counter safe across threads; starting from 1000, the first UID is
    /// 1001.
    /// </summary>
    public static uint NewUID() => (uint)Interlocked.Increment(ref s_nUID);

    /// <summary>
    /// A camera of type CAMERA, active and with video on, whose parent and activation are set by
    /// the arguments.
    /// </summary>
    public static Camera NewCamera(uint nParent = 0, bool bActive = true) => new Camera
    {
        m_nUID = NewUID(), m_nParentPID = nParent, m_nType = UNIT_TYPE.CAMERA, m_strName = "cam",
        m_bActivated = bActive ? 1u : 0u, m_bVideoOn = 1, m_nStatus = (int)ST_OBJ.ACTIVE,
    };
}
