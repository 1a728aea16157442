// The service host's part: creates the stand-ins of the sibling managers and of the watchdog,
// wires them to StrgSystemMan, starts it and prints what the stand-ins receive. Enter (or the end
// of input) stops and releases it.
using System;
using DllStrgSystemMan;
using ServiceHost;

class Host
{
    static void Main()
    {
        WatchDog watchDog = new WatchDog { Log = Console.WriteLine };
        StrgSystemMan strg = StrgSystemMan.GetInstance();
        foreach (PeerMan peer in Wiring.Connect(strg).Values)
            peer.Log = Console.WriteLine;

        strg.StartService();
        Console.WriteLine("StrgSystemMan started; press Enter to stop.");
        Console.ReadLine();

        strg.StopService();
        strg.ReleaseService();
        Console.WriteLine("StrgSystemMan stopped.");
    }
}
