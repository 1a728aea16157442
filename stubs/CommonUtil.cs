// Stand-in for the outside library CommonUtil: formatting, hashing, tick counts and this
// machine's usage figures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CommonUtil
{
    public static class Utility
    {
        public static string NiwFormat(string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static string SolralixFormat(string format, params object[] args)
        {
            return NiwFormat(format, args);
        }

        public static string EncodeMD5(string strData)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(strData)).Select(b => b.ToString("x2")));
        }

        // Drive index 0 is "A:", 2 is "C:"; an index past Z has no drive.
        public static string ConvertDriveIndexToDiskName(uint nIndex)
        {
            return nIndex < 26 ? ((char)('A' + nIndex)).ToString() + ":" : "";
        }

        static long s_nLastNetBytes;
        static DateTime s_tLastNet;

        // Memory and CPU in percent, network throughput in bytes per second since the previous
        // call, and the size and free space of the root file system. False where /proc is not
        // readable.
        public static bool getUsageData(ref double nMemory, ref double nBps, ref double nCpu, ref long nTotalSpace, ref long nFreeSpace)
        {
            try
            {
                Dictionary<string, long> mem = File.ReadAllLines("/proc/meminfo")
                    .Select(l => l.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .ToDictionary(f => f[0], f => long.Parse(f[1]));
                nMemory = 100.0 * (mem["MemTotal"] - mem["MemAvailable"]) / mem["MemTotal"];

                long[] cpu = File.ReadAllLines("/proc/stat")[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1).Select(long.Parse).ToArray();
                nCpu = 100.0 * (cpu.Sum() - cpu[3]) / cpu.Sum();

                long nBytes = File.ReadAllLines("/proc/net/dev").Skip(2)
                    .Select(l => l.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Sum(f => long.Parse(f[1]) + long.Parse(f[9]));
                DateTime now = DateTime.UtcNow;
                if (s_tLastNet != default(DateTime))
                    nBps = (nBytes - s_nLastNetBytes) / Math.Max((now - s_tLastNet).TotalSeconds, 0.001);
                s_nLastNetBytes = nBytes;
                s_tLastNet = now;

                DriveInfo root = new DriveInfo("/");
                nTotalSpace = root.TotalSize;
                nFreeSpace = root.AvailableFreeSpace;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class Win32API
    {
        // Milliseconds since the machine started; wraps like the Windows call.
        public static uint GetTickCount()
        {
            return (uint)Environment.TickCount;
        }

        public static uint GetTickDiff(uint nFrom, uint nTo)
        {
            return unchecked(nTo - nFrom);
        }
    }
}
