// Stand-in for the outside library PipeLibrary: the units the services exchange over named pipes,
// their serialisation, and the named-pipe sender and listener.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace PipeLibrary
{
    public enum PipeErrCode
    {
        SUCCESS = 0, Success = SUCCESS,
        CONNECT_FAIL,
        SEND_FAIL,
    }

    [Serializable]
    public class NicInfoUnit
    {
        public string strNic1;
        public string strMacAddress1;
        public string strIPAddress1;
        public string strNic2;
        public string strMacAddress2;
        public string strIPAddress2;
        public int nNicUseCount;
        // Set by the watchdog when the storage server must reread its network cards.
        public bool bSignalToStorage;
    }

    [Serializable]
    public class StorageHeartBeatUnit
    {
        public uint time;
        public bool DoRestartRecord;
    }

    public static class PipeUtility
    {
        public static class ObjectManager
        {
            public static byte[] ObjectToBytes(object obj)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(ms, obj);
                    return ms.ToArray();
                }
            }

            public static object BytesToObject(byte[] array)
            {
                using (MemoryStream ms = new MemoryStream(array))
                    return new BinaryFormatter().Deserialize(ms);
            }
        }
    }

    public static class NiwPipe
    {
        // Writes one message to the named pipe; fails when nobody listens within a second.
        public static PipeErrCode Send(string strPipeName, byte[] data)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", strPipeName, PipeDirection.Out))
                {
                    client.Connect(1000);
                    client.Write(data, 0, data.Length);
                }
                return PipeErrCode.SUCCESS;
            }
            catch (TimeoutException)
            {
                return PipeErrCode.CONNECT_FAIL;
            }
            catch (IOException)
            {
                return PipeErrCode.SEND_FAIL;
            }
        }

        // Listens on the named pipe on a background thread and hands each message to OnReceive.
        public static Thread Listen(string strPipeName, Action<byte[]> OnReceive)
        {
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    NamedPipeServerStream server = null;
                    try
                    {
                        server = new NamedPipeServerStream(strPipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                        server.WaitForConnection();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("NiwPipe.Listen " + strPipeName + " : " + e.Message);
                        server?.Dispose();
                        Thread.Sleep(100);
                        continue;
                    }
                    NamedPipeServerStream connected = server;
                    // The message is read on another thread, so the next client finds a listener.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        using (connected)
                        using (MemoryStream ms = new MemoryStream())
                        {
                            try
                            {
                                connected.CopyTo(ms);
                                OnReceive(ms.ToArray());
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine("NiwPipe.Listen " + strPipeName + " : " + e.Message);
                            }
                        }
                    });
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }
    }

    public static class SolralixPipe
    {
        public static PipeErrCode Send(string strPipeName, byte[] data)
        {
            return NiwPipe.Send(strPipeName, data);
        }
    }
}
