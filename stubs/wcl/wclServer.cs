// Stand-in for the wcl Bluetooth library and the radio: not the vendor's code. See README.md.
using System;
using System.Net.Sockets;

namespace wcl
{
    public class wclServerBluetoothParams
    {
        public wclBluetoothRadio Radio;
        public Guid Service;
        public bool Encryption;
        public byte Channel;
    }

    /// <summary>
    /// Waits for a remote device to link in. All listening servers share the TCP listener of the
    /// radio file's "listen" line; see wclStack.Incoming.
    /// </summary>
    public class wclServer
    {
        readonly wclServerBluetoothParams m_Params = new wclServerBluetoothParams();
        wclLink m_Link;
        string m_Address = "";
        string m_DeviceName = "";

        public wclServerTransport Transport;
        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;
        public event EventHandler OnClosed;
        public event wclDataEventHandler OnData;

        public wclServerBluetoothParams BluetoothParams
        {
            get { return m_Params; }
        }

        public wclServerState State { get; internal set; }

        /// <summary>
        /// The address of the device linked now or last.
        /// </summary>
        public string Address
        {
            get { return m_Address; }
        }

        public string DeviceName
        {
            get { return m_DeviceName; }
        }

        public int Listen()
        {
            return wclStack.Listen(this);
        }

        public int Write(byte[] data, uint length)
        {
            wclLink link = m_Link;
            if (State != wclServerState.ssConnected || link == null) { return wclErrors.WCL_E_UNABLE_CONNECT; }
            return link.Write(data, length);
        }

        /// <summary>
        /// Takes an authenticated link from the device.
        /// </summary>
        internal void Take(TcpClient peer, wclDeviceEntry entry)
        {
            lock (this)
            {
                m_Address = entry.Address;
                m_DeviceName = entry.Name;
                m_Link = new wclLink(peer, Received, PeerClosed);
                State = wclServerState.ssConnected;
            }
            m_Link.Start();
            if (OnConnected != null) { OnConnected(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Closes the link and the listening, and raises OnClosed.
        /// </summary>
        public void Close()
        {
            wclStack.Unlisten(this);
            wclLink link;
            lock (this)
            {
                link = m_Link;
                m_Link = null;
                State = wclServerState.ssClosed;
            }
            if (link != null) { link.Close(); }
            if (OnClosed != null) { OnClosed(this, EventArgs.Empty); }
        }

        void Received(byte[] data)
        {
            wclDataEventHandler handler = OnData;
            if (handler != null) { handler(this, new wclDataEventArgs(data)); }
        }

        void PeerClosed()
        {
            lock (this) { m_Link = null; }
            wclStack.Relisten(this);
            if (OnDisconnected != null) { OnDisconnected(this, EventArgs.Empty); }
        }
    }
}
