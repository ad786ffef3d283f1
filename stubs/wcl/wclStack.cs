// Stand-in for the wcl Bluetooth library and the radio: not the vendor's code. See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace wcl
{
    /// <summary>
    /// A remote device's line of the radio file.
    /// </summary>
    internal class wclDeviceEntry
    {
        public string Address;
        public IPEndPoint EndPoint;
        public uint ClassOfDevice;
        public bool Paired;
        /// <summary>
        /// null for secure simple pairing.
        /// </summary>
        public string Pin;
        public string Name;
    }

    /// <summary>
    /// The radio that the file named by WCL_RADIO describes, and what the stand-in shares between
    /// its objects: pairing state, the loaded APIs, and the one TCP listener of the servers.
    /// </summary>
    internal static class wclStack
    {
        #region Internal variables

        internal const int PAGE_TIMEOUT = 1000;                                 // ms before a page of an absent device fails
        internal const int DISCOVERY_TIME = 1000;                               // ms that a discovery pass takes
        internal const int AUTHENTICATION_TIME = 200;                           // ms that a client's authentication takes
        internal static readonly object Lock = new object();
        static readonly Dictionary<string, bool> m_Paired = new Dictionary<string, bool>();
        static readonly List<wclAPI> m_Loaded = new List<wclAPI>();
        static readonly List<wclServer> m_Servers = new List<wclServer>();     // listening and linked servers, oldest first
        static readonly List<wclClient> m_Clients = new List<wclClient>();
        static readonly List<wclAuthenticator> m_Authenticators = new List<wclAuthenticator>();
        static TcpListener m_Listener;
        static readonly Random m_Random = new Random();
        #endregion

        #region The radio file

        /// <summary>
        /// "(00:10:20:30:40:50)", "00:10:20:30:40:50" and "00:10:20:30:40:50" in lower case give
        /// the same key.
        /// </summary>
        internal static string Key(string address)
        {
            return (address ?? "").Replace("(", "").Replace(")", "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// The form in which addresses are reported: "(00:10:20:30:40:50)".
        /// </summary>
        internal static string Reported(string address)
        {
            return "(" + Key(address) + ")";
        }

        /// <summary>
        /// The file's lines without comments and blank lines, each split into words. No variable
        /// or no file gives no lines. The file is read without locking it, so that it can be
        /// edited while the radio is in use.
        /// </summary>
        static List<string[]> ReadLines()
        {
            List<string[]> lines = new List<string[]>();
            string path = Environment.GetEnvironmentVariable("WCL_RADIO");
            string[] raws;
            try
            {
                using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    raws = reader.ReadToEnd().Split('\n');
                }
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                return lines;
            }
            foreach (string raw in raws)
            {
                string line = raw;
                int comment = line.IndexOf('#');
                if (comment >= 0) { line = line.Substring(0, comment); }
                string[] words = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0) { lines.Add(words); }
            }
            return lines;
        }

        static IPEndPoint ParseEndPoint(string text)
        {
            int colon = text.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(text.Substring(0, colon)), Int32.Parse(text.Substring(colon + 1)));
        }

        /// <summary>
        /// The radios of the file, one a "radio API ADDRESS" line, available only while an API is
        /// loaded.
        /// </summary>
        internal static List<wclBluetoothRadio> Radios()
        {
            List<wclBluetoothRadio> radios = new List<wclBluetoothRadio>();
            if (!Loaded) { return radios; }
            wclBluetoothAPI api;
            foreach (string[] words in ReadLines())
            {
                if (words[0] == "radio" && words.Length >= 3 && Enum.TryParse(words[1], out api))
                {
                    radios.Add(new wclBluetoothRadio(api, Reported(words[2])));
                }
            }
            return radios;
        }

        /// <summary>
        /// The radio lines as they stand, to tell when a stack is plugged in or out.
        /// </summary>
        internal static string RadioLines()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string[] words in ReadLines())
            {
                if (words[0] == "radio") { sb.AppendLine(String.Join(" ", words)); }
            }
            return sb.ToString();
        }

        /// <summary>
        /// True while the radio is plugged in.
        /// </summary>
        internal static bool Present(wclBluetoothRadio radio)
        {
            if (radio == null) { return false; }
            foreach (wclBluetoothRadio r in Radios())
            {
                if (r.API == radio.API && r.Address == radio.Address) { return true; }
            }
            return false;
        }

        /// <summary>
        /// The "listen HOST:PORT" line, or null.
        /// </summary>
        internal static IPEndPoint ListenEndPoint()
        {
            foreach (string[] words in ReadLines())
            {
                if (words[0] == "listen" && words.Length >= 2) { return ParseEndPoint(words[1]); }
            }
            return null;
        }

        /// <summary>
        /// The devices of the file: "device ADDRESS HOST:PORT CLASS PAIRED PIN NAME...".
        /// </summary>
        internal static List<wclDeviceEntry> Devices()
        {
            List<wclDeviceEntry> devices = new List<wclDeviceEntry>();
            foreach (string[] words in ReadLines())
            {
                if (words[0] != "device" || words.Length < 6) { continue; }
                wclDeviceEntry entry = new wclDeviceEntry();
                entry.Address = Reported(words[1]);
                entry.EndPoint = ParseEndPoint(words[2]);
                entry.ClassOfDevice = UInt32.Parse(words[3]);
                entry.Pin = words[5] == "ssp" ? null : words[5];
                entry.Name = String.Join(" ", words, 6, words.Length - 6);
                lock (Lock)
                {
                    // The file's PAIRED column is the state until the device pairs or unpairs.
                    if (!m_Paired.TryGetValue(Key(entry.Address), out entry.Paired))
                    {
                        entry.Paired = words[4] == "paired";
                    }
                }
                devices.Add(entry);
            }
            return devices;
        }

        /// <summary>
        /// The device's line, or null.
        /// </summary>
        internal static wclDeviceEntry Device(string address)
        {
            string reported = Reported(address);
            foreach (wclDeviceEntry entry in Devices())
            {
                if (entry.Address == reported) { return entry; }
            }
            return null;
        }

        internal static void SetPaired(string address, bool paired)
        {
            lock (Lock) { m_Paired[Key(address)] = paired; }
        }

        #endregion

        #region Loaded APIs

        internal static bool Loaded
        {
            get { lock (Lock) { return m_Loaded.Count > 0; } }
        }

        internal static void Load(wclAPI api)
        {
            lock (Lock) { if (!m_Loaded.Contains(api)) { m_Loaded.Add(api); } }
        }

        /// <summary>
        /// Closes every link and listener: clients raise OnDisconnect, listening servers OnClosed.
        /// </summary>
        internal static void Unload(wclAPI api)
        {
            List<wclServer> servers;
            List<wclClient> clients;
            lock (Lock)
            {
                m_Loaded.Remove(api);
                servers = new List<wclServer>(m_Servers);
                clients = new List<wclClient>(m_Clients);
                m_Servers.Clear();
                m_Authenticators.Clear();
                StopListener();
            }
            foreach (wclServer server in servers) { server.Close(); }
            foreach (wclClient client in clients) { client.Disconnect(); }
        }

        internal static void AddClient(wclClient client)
        {
            lock (Lock) { if (!m_Clients.Contains(client)) { m_Clients.Add(client); } }
        }

        internal static void RemoveClient(wclClient client)
        {
            lock (Lock) { m_Clients.Remove(client); }
        }

        #endregion

        #region Authenticators

        internal static void OpenAuthenticator(wclAuthenticator authenticator)
        {
            lock (Lock) { m_Authenticators.Remove(authenticator); m_Authenticators.Add(authenticator); }
        }

        internal static void CloseAuthenticator(wclAuthenticator authenticator)
        {
            lock (Lock) { m_Authenticators.Remove(authenticator); }
        }

        /// <summary>
        /// Pairs a device that links in: through the newest authenticator open on the radio,
        /// with its PIN or, for secure simple pairing, a confirmed six-digit number. No
        /// authenticator refuses it.
        /// </summary>
        internal static bool Authenticate(wclBluetoothRadio radio, wclDeviceEntry entry)
        {
            wclAuthenticator authenticator = null;
            uint value;
            lock (Lock)
            {
                foreach (wclAuthenticator a in m_Authenticators)
                {
                    if (a.Radio != null && radio != null && a.Radio.Address == radio.Address) { authenticator = a; }
                }
                value = (uint)m_Random.Next(100000, 1000000);
            }
            if (authenticator == null) { return false; }

            bool accepted;
            wclBluetoothDevice device = new wclBluetoothDevice();
            device.Address = entry.Address;
            if (entry.Pin != null)
            {
                wclPINRequestEventArgs e = new wclPINRequestEventArgs(device);
                authenticator.RaisePINRequest(e);
                accepted = e.PIN == entry.Pin;
            }
            else
            {
                wclAuthenticationRequestEventArgs e = new wclAuthenticationRequestEventArgs(device, value);
                authenticator.RaiseAuthenticationRequest(e);
                accepted = e.Confirm && e.Answer == value;
            }
            if (accepted) { SetPaired(entry.Address, true); }
            return accepted;
        }

        #endregion

        #region The servers' listener

        /// <summary>
        /// Adds a listening server, opening the one TCP listener that all of them share.
        /// </summary>
        internal static int Listen(wclServer server)
        {
            IPEndPoint endPoint = ListenEndPoint();
            if (!Present(server.BluetoothParams.Radio) || endPoint == null) { return wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE; }
            lock (Lock)
            {
                if (m_Listener == null)
                {
                    try
                    {
                        m_Listener = new TcpListener(endPoint);
                        m_Listener.Start();
                    }
                    catch (SocketException)
                    {
                        m_Listener = null;
                        return wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE;
                    }
                    TcpListener listener = m_Listener;
                    Thread t = new Thread(() => AcceptLoop(listener));
                    t.IsBackground = true;
                    t.Start();
                }
                m_Servers.Remove(server);
                m_Servers.Add(server);
                server.State = wclServerState.ssListening;
            }
            return wclErrors.WCL_E_SUCCESS;
        }

        /// <summary>
        /// Puts a server whose link ended back to listening, while the listener is open.
        /// </summary>
        internal static void Relisten(wclServer server)
        {
            lock (Lock)
            {
                bool listening = m_Listener != null && m_Servers.Contains(server);
                server.State = listening ? wclServerState.ssListening : wclServerState.ssClosed;
            }
        }

        /// <summary>
        /// Takes a closed server out of the ones that links in go to.
        /// </summary>
        internal static void Unlisten(wclServer server)
        {
            lock (Lock) { m_Servers.Remove(server); }
        }

        static void StopListener()
        {
            if (m_Listener != null) { m_Listener.Stop(); m_Listener = null; }
        }

        static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient peer;
                try { peer = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                Thread t = new Thread(() => Incoming(peer));
                t.IsBackground = true;
                t.Start();
            }
        }

        /// <summary>
        /// A scanner links in: its first line is its address. The link goes to the newest idle
        /// listening server once the device is known and paired.
        /// </summary>
        static void Incoming(TcpClient peer)
        {
            wclServer server = null;
            try
            {
                NetworkStream stream = peer.GetStream();
                StringBuilder line = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) >= 0 && b != '\n')
                {
                    if (b != '\r') { line.Append((char)b); }
                }
                wclDeviceEntry entry = Device(line.ToString());
                lock (Lock)
                {
                    for (int i = m_Servers.Count - 1; i >= 0 && entry != null && server == null; i--)
                    {
                        if (m_Servers[i].State == wclServerState.ssListening) { server = m_Servers[i]; }
                    }
                    if (server != null) { server.State = wclServerState.ssAuthenticating; }
                }
                if (server == null) { peer.Close(); return; }
                if (!entry.Paired && !Authenticate(server.BluetoothParams.Radio, entry))
                {
                    peer.Close();
                    Relisten(server);
                    return;
                }
                server.Take(peer, entry);
            }
            catch (Exception)
            {
                peer.Close();
                if (server != null) { Relisten(server); }
            }
        }

        #endregion
    }
}
