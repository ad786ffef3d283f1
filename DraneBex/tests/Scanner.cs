using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DraneBex.Tests
{
    /// <summary>
    /// A barcode scanner played on the loopback: it accepts the links that the host opens to it,
    /// and dials the host's listen port as a scanner that links in. It answers commands with the
    /// replies that a test gives it.
    /// </summary>
    internal sealed class Scanner : IDisposable
    {
        #region Internal variables

        public readonly string Address;
        public readonly string Name;
        public readonly uint ClassOfDevice;
        public readonly bool Paired;
        public readonly string Pin;
        public int Accepted;                                            // links the host opened to this scanner
        const int AIR_TIME = 30;                                        // ms before a reply goes out, as over the radio
        readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<byte> m_Received = new List<byte>();
        readonly List<Reply> m_Replies = new List<Reply>();
        TcpClient m_Link;

        class Reply
        {
            public byte[] Trigger;
            public byte[] Answer;
            public bool Drop;
            public int From;
        }
        #endregion

        public Scanner(string address, string name, uint cod = 525568, bool paired = true, string pin = "0000")
        {
            Address = address;
            Name = name;
            ClassOfDevice = cod;
            Paired = paired;
            Pin = pin;
            m_Listener.Start();
            Thread t = new Thread(AcceptLoop) { IsBackground = true };
            t.Start();
        }

        /// <summary>
        /// The scanner's line of the radio file.
        /// </summary>
        public string Line
        {
            get
            {
                return "device " + Address + " 127.0.0.1:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port + " " + ClassOfDevice + " " +
                    (Paired ? "paired " : "unpaired ") + (Pin ?? "ssp") + " " + Name;
            }
        }

        #region Links

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient peer;
                try { peer = m_Listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (m_Received) { Accepted++; }
                Use(peer);
            }
        }

        /// <summary>
        /// Links in to the host, paging until it listens: the first line is the scanner's address.
        /// </summary>
        public void Dial(int hostPort)
        {
            TcpClient peer;
            DateTime end = DateTime.Now.AddSeconds(15);
            while (true)
            {
                peer = new TcpClient();
                try { peer.Connect(IPAddress.Loopback, hostPort); break; }
                catch (SocketException) { peer.Close(); if (DateTime.Now > end) { throw; } }
                Thread.Sleep(100);
            }
            byte[] hello = Encoding.ASCII.GetBytes(Address.Trim('(', ')') + "\n");
            peer.GetStream().Write(hello, 0, hello.Length);
            Use(peer);
        }

        void Use(TcpClient peer)
        {
            lock (m_Received) { m_Link = peer; }
            Thread t = new Thread(() => ReadLoop(peer)) { IsBackground = true };
            t.Start();
        }

        void ReadLoop(TcpClient peer)
        {
            byte[] buffer = new byte[4096];
            while (true)
            {
                int count;
                try { count = peer.GetStream().Read(buffer, 0, buffer.Length); }
                catch (Exception) { count = 0; }
                lock (m_Received)
                {
                    if (count <= 0)
                    {
                        if (m_Link == peer) { m_Link = null; }
                        Monitor.PulseAll(m_Received);
                        return;
                    }
                    for (int i = 0; i < count; i++) { m_Received.Add(buffer[i]); }
                    Answer(peer);
                    Monitor.PulseAll(m_Received);
                }
            }
        }

        /// <summary>
        /// Sends the first reply whose trigger has come in since the reply was given.
        /// </summary>
        void Answer(TcpClient peer)
        {
            foreach (Reply r in m_Replies)
            {
                if (IndexOf(m_Received, r.Trigger, r.From) < 0) { continue; }
                m_Replies.Remove(r);
                Thread.Sleep(AIR_TIME);
                if (r.Answer.Length > 0) { peer.GetStream().Write(r.Answer, 0, r.Answer.Length); }
                if (r.Drop) { peer.Close(); }
                return;
            }
        }

        /// <summary>
        /// Answers the next trigger once, then drops the link when asked to.
        /// </summary>
        public void OnCommand(byte[] trigger, byte[] answer, bool drop = false)
        {
            lock (m_Received) { m_Replies.Add(new Reply { Trigger = trigger, Answer = answer, Drop = drop, From = m_Received.Count }); }
        }

        public void Send(byte[] data)
        {
            TcpClient link = WaitLinked();
            link.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// Closes the link from the scanner's side.
        /// </summary>
        public void Drop()
        {
            WaitLinked();
            lock (m_Received) { m_Link.Close(); m_Link = null; }
        }

        public void Dispose()
        {
            m_Listener.Stop();
            lock (m_Received) { if (m_Link != null) { m_Link.Close(); m_Link = null; } }
        }

        #endregion

        #region Waiting

        public TcpClient WaitLinked()
        {
            lock (m_Received)
            {
                Until(() => m_Link != null, "a link to " + Name);
                return m_Link;
            }
        }

        public void WaitUnlinked()
        {
            lock (m_Received) { Until(() => m_Link == null, "the end of the link to " + Name); }
        }

        /// <summary>
        /// Waits until the pattern has come in, and returns all that came in.
        /// </summary>
        public byte[] WaitFor(byte[] pattern, int from = 0)
        {
            lock (m_Received)
            {
                Until(() => IndexOf(m_Received, pattern, from) >= 0, Encoding.ASCII.GetString(pattern) + " from the host");
                return m_Received.ToArray();
            }
        }

        void Until(Func<bool> done, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                if (DateTime.Now > end) { throw new TimeoutException("Timed out waiting for " + what); }
                Monitor.Wait(m_Received, 100);
            }
        }

        internal static int IndexOf(IList<byte> data, byte[] pattern, int from)
        {
            for (int i = from; i + pattern.Length <= data.Count; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) { j++; }
                if (j == pattern.Length) { return i; }
            }
            return -1;
        }

        #endregion
    }
}
