// The host's link to another host on this machine: one TCP connection, one JSON message a line.
// Carries the hello (uid, name, world), object records (ZDOs) and routed calls.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Host
{
    internal sealed class Peer
    {
        private readonly TcpListener listener;
        private TcpClient client;
        private StreamWriter writer;
        private readonly object writeLock = new object();
        public readonly ConcurrentQueue<JObject> Inbox = new ConcurrentQueue<JObject>();
        public long Uid;
        public bool Connected => client != null && client.Connected;

        private Peer(TcpListener l) { listener = l; }

        private static IPEndPoint Parse(string address)
        {
            int colon = address.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(address.Substring(0, colon)), int.Parse(address.Substring(colon + 1)));
        }

        // Waits for one host to join in the background and greets it with hello.
        public static Peer Listen(string address, JObject hello)
        {
            var l = new TcpListener(Parse(address));
            l.Start();
            var p = new Peer(l);
            new Thread(() => { try { p.Attach(l.AcceptTcpClient()); p.Send(hello); } catch (Exception) { } }) { IsBackground = true }.Start();
            return p;
        }

        public static Peer Connect(string address)
        {
            var p = new Peer(null);
            IPEndPoint ep = Parse(address);
            var c = new TcpClient();
            c.Connect(ep.Address, ep.Port);
            p.Attach(c);
            return p;
        }

        private void Attach(TcpClient c)
        {
            c.NoDelay = true;
            writer = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            client = c;
            var reader = new StreamReader(c.GetStream(), Encoding.UTF8);
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) Inbox.Enqueue(JObject.Parse(line));
                }
                catch (Exception) { }
                Inbox.Enqueue(new JObject { ["t"] = "bye" });
            }) { IsBackground = true }.Start();
        }

        public void Send(JObject msg)
        {
            if (!Connected) return;
            lock (writeLock)
            {
                try { writer.WriteLine(msg.ToString(Formatting.None)); } catch (IOException) { }
            }
        }

        public void Close()
        {
            try { client?.Close(); } catch (Exception) { }
            try { listener?.Stop(); } catch (Exception) { }
        }
    }
}
