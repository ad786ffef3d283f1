// Stand-in for the wcl Bluetooth library and the radio: not the vendor's code. See README.md.
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace wcl
{
    public class wclClientBluetoothParams
    {
        public string Address = "";
        public wclBluetoothRadio Radio;
        /// <summary>
        /// Service is never read in this stub, so any value reaches the endpoint in the device's
        /// line, whereas the library connects to the service with this UUID on the remote device.
        /// </summary>
        public Guid Service;
        public bool Authentication;
    }

    /// <summary>
    /// Opens a link to a remote device: a TCP connection to the device's HOST:PORT.
    /// </summary>
    public class wclClient : IDisposable
    {
        readonly wclClientBluetoothParams m_Params = new wclClientBluetoothParams();
        wclClientState m_State = wclClientState.csDisconnected;
        wclLink m_Link;
        bool m_Disposed;

        /// <summary>
        /// Transport is never read here, so every attempt uses BluetoothParams, whereas the library
        /// picks the kind of connection by this field.
        /// </summary>
        public wclClientTransport Transport;
        public event wclDataEventHandler OnData;
        public event wclConnectEventHandler OnConnect;
        public event EventHandler OnDisconnect;

        public wclClientBluetoothParams BluetoothParams
        {
            get { return m_Params; }
        }

        public wclClientState State
        {
            get { return m_State; }
        }

        /// <summary>
        /// Starts an attempt whose result OnConnect gives from the client's own thread.
        /// </summary>
        public int Connect()
        {
            lock (this)
            {
                if (m_Disposed) { throw new ObjectDisposedException("wclClient"); }
                if (m_State != wclClientState.csDisconnected) { return wclErrors.WCL_E_CONNECTION_EXISTS; }
                if (!wclStack.Loaded) { return wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE; }
                m_State = wclClientState.csConnecting;
            }
            wclStack.AddClient(this);
            Thread t = new Thread(Attempt);
            t.IsBackground = true;
            t.Start();
            return wclErrors.WCL_E_SUCCESS;
        }

        /// <summary>
        /// Pages the device; a device that is absent or accepts nothing fails after the page
        /// timeout, and an unpaired one is refused when authentication is asked for.
        /// </summary>
        void Attempt()
        {
            Stopwatch paging = Stopwatch.StartNew();
            int error = wclErrors.WCL_E_UNABLE_CONNECT;
            TcpClient peer = null;
            wclDeviceEntry entry = wclStack.Present(m_Params.Radio) ? wclStack.Device(m_Params.Address) : null;
            if (entry != null && m_Params.Authentication)
            {
                // Authentication takes a moment: a pairing that ends meanwhile counts.
                Thread.Sleep(wclStack.AUTHENTICATION_TIME);
                entry = wclStack.Device(m_Params.Address);
                if (entry != null && !entry.Paired) { error = wclErrors.WCL_E_ACCESS_DENIED; }
            }
            if (entry != null && error != wclErrors.WCL_E_ACCESS_DENIED)
            {
                try
                {
                    peer = new TcpClient();
                    peer.Connect(entry.EndPoint);
                    error = wclErrors.WCL_E_SUCCESS;
                }
                catch (SocketException)
                {
                    peer.Close();
                }
            }
            if (error == wclErrors.WCL_E_UNABLE_CONNECT && paging.ElapsedMilliseconds < wclStack.PAGE_TIMEOUT)
            {
                Thread.Sleep(wclStack.PAGE_TIMEOUT - (int)paging.ElapsedMilliseconds);
            }

            lock (this)
            {
                if (m_Disposed || m_State != wclClientState.csConnecting)
                {
                    if (peer != null) { peer.Close(); }
                    return;
                }
                if (error == wclErrors.WCL_E_SUCCESS)
                {
                    m_Link = new wclLink(peer, Received, PeerClosed);
                    m_State = wclClientState.csConnected;
                }
                else
                {
                    m_State = wclClientState.csDisconnected;
                }
            }
            if (OnConnect != null) { OnConnect(this, new wclConnectEventArgs(error)); }
            if (error == wclErrors.WCL_E_SUCCESS) { m_Link.Start(); }
        }

        void Received(byte[] data)
        {
            wclDataEventHandler handler = OnData;
            if (handler != null) { handler(this, new wclDataEventArgs(data)); }
        }

        void PeerClosed()
        {
            lock (this)
            {
                if (m_Disposed) { return; }
                m_Link = null;
                m_State = wclClientState.csDisconnected;
            }
            if (OnDisconnect != null) { OnDisconnect(this, EventArgs.Empty); }
        }

        public int Write(byte[] data, uint length)
        {
            wclLink link = m_Link;
            if (m_State != wclClientState.csConnected || link == null) { return wclErrors.WCL_E_UNABLE_CONNECT; }
            return link.Write(data, length);
        }

        /// <summary>
        /// Closes the link, or ends an attempt, and raises OnDisconnect.
        /// </summary>
        public int Disconnect()
        {
            if (!Close()) { return wclErrors.WCL_E_UNABLE_CONNECT; }
            if (OnDisconnect != null) { OnDisconnect(this, EventArgs.Empty); }
            return wclErrors.WCL_E_SUCCESS;
        }

        /// <summary>
        /// Closes the link and raises nothing, now or later.
        /// </summary>
        public void Dispose()
        {
            lock (this) { m_Disposed = true; }
            Close();
            wclStack.RemoveClient(this);
        }

        bool Close()
        {
            wclLink link;
            lock (this)
            {
                if (m_State == wclClientState.csDisconnected) { return false; }
                link = m_Link;
                m_Link = null;
                m_State = wclClientState.csDisconnected;
            }
            if (link != null) { link.Close(); }
            return true;
        }
    }
}
