/*
 * Three loopback servers the module under test talks to: an SMTP listener that records message
 * text, an SNTP responder that returns a fixed time, and an HTTP server for DDNS updates that
 * records request lines and Authorization headers. Each binds in its constructor and serves on a
 * background thread; Dispose closes the socket, which makes the blocking call throw, and the empty
 * catch ends the thread. The SMTP and SNTP servers bind port 0, so the system picks a free port,
 * read back through Port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Servers the tests run on 127.0.0.1 for the module to talk to.

// An SMTP server that accepts every message and keeps its text.
public sealed class SmtpListener : IDisposable
{
    readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly List<string> Messages = new List<string>();
    public int Port => ((IPEndPoint)m_Listener.LocalEndpoint).Port;

    public SmtpListener()
    {
        m_Listener.Start();
        // One thread accepts clients and serves them one after another, so a second client waits
        // until the first sends QUIT or disconnects.
        new Thread(() =>
        {
            try
            {
                while (true)
                    Serve(m_Listener.AcceptTcpClient());
            }
            catch (Exception)
            {
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (StreamReader reader = new StreamReader(client.GetStream()))
        using (StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true })
        {
            writer.WriteLine("220 localhost");
            string line;
            // Every command other than DATA and QUIT gets "250 ok", so greeting, sender and
            // recipient commands all succeed.
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("DATA"))
                {
                    writer.WriteLine("354 go on");
                    StringBuilder text = new StringBuilder();
                    // Text is read up to the line holding a single dot; that line itself is not
                    // kept.
                    while ((line = reader.ReadLine()) != null && line != ".")
                        text.AppendLine(line);
                    lock (Messages)
                        Messages.Add(text.ToString());
                    writer.WriteLine("250 queued");
                }
                else if (line.StartsWith("QUIT"))
                {
                    writer.WriteLine("221 bye");
                    return;
                }
                else
                {
                    writer.WriteLine("250 ok");
                }
            }
        }
    }

    public void Dispose() => m_Listener.Stop();
}

// An SNTP server that answers every request with the given time.
public sealed class SntpResponder : IDisposable
{
    readonly UdpClient m_Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    public int Port => ((IPEndPoint)m_Udp.Client.LocalEndPoint).Port;

    public SntpResponder(DateTime utc)
    {
        // Milliseconds since the NTP epoch, which NTP timestamps count from.
        ulong nMs = (ulong)(utc - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        // Seconds go in the upper 32 bits and the leftover milliseconds become a 32-bit fraction
        // of a second: 1500 ms gives 1 << 32 plus (500 << 32) / 1000 = 0x80000000, half a second.
        ulong nStamp = (nMs / 1000) << 32 | (nMs % 1000 << 32) / 1000;
        new Thread(() =>
        {
            try
            {
                IPEndPoint remote = null;
                // Only one datagram is received and answered; after that the thread ends.
                byte[] request = m_Udp.Receive(ref remote);
                byte[] answer = new byte[48];
                answer[0] = 0x1C; // version 3, mode 4 (server)
                // The stamp is written big-endian into bytes 40 to 47, the transmit timestamp a
                // client reads; every other field stays zero.
                for (int i = 0; i < 8; i++)
                    answer[40 + i] = (byte)(nStamp >> (56 - 8 * i));
                m_Udp.Send(answer, answer.Length, remote);
            }
            catch (Exception)
            {
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => m_Udp.Close();
}

// A DDNS update server: answers every request with the given text and keeps the request lines.
public sealed class DdnsServer : IDisposable
{
    readonly HttpListener m_Http = new HttpListener();
    public readonly List<string> Requests = new List<string>();

    public DdnsServer(string url, string answer)
    {
        // HttpListener prefixes must end with a slash, so one is added after trimming any already
        // there.
        m_Http.Prefixes.Add(url.TrimEnd('/') + "/");
        m_Http.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // Requests are served one at a time; Close in Dispose makes GetContext throw,
                    // which ends the thread.
                    HttpListenerContext ctx = m_Http.GetContext();
                    lock (Requests)
                        Requests.Add(ctx.Request.RawUrl + " " + ctx.Request.Headers["Authorization"]);
                    byte[] body = Encoding.ASCII.GetBytes(answer);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => m_Http.Close();
}
