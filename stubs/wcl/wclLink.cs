// Stand-in for the wcl Bluetooth library and the radio: not the vendor's code. See README.md.
using System;
using System.Net.Sockets;
using System.Threading;

namespace wcl
{
    /// <summary>
    /// A Bluetooth link, carried as a TCP connection on the loopback. Bytes from the peer go to
    /// the data callback from the link's own thread; the peer closing calls the closed callback,
    /// closing from this side does not.
    /// </summary>
    internal class wclLink
    {
        readonly TcpClient m_Peer;
        readonly Action<byte[]> m_OnData;
        readonly Action m_OnClosed;
        volatile bool m_Closed;

        internal wclLink(TcpClient peer, Action<byte[]> onData, Action onClosed)
        {
            m_Peer = peer;
            m_Peer.NoDelay = true;
            m_OnData = onData;
            m_OnClosed = onClosed;
        }

        internal void Start()
        {
            Thread t = new Thread(Read);
            t.IsBackground = true;
            t.Start();
        }

        internal int Write(byte[] data, uint length)
        {
            try
            {
                m_Peer.GetStream().Write(data, 0, (int)length);
                return wclErrors.WCL_E_SUCCESS;
            }
            catch (Exception)
            {
                return wclErrors.WCL_E_UNABLE_CONNECT;
            }
        }

        internal void Close()
        {
            m_Closed = true;
            m_Peer.Close();
        }

        void Read()
        {
            byte[] buffer = new byte[4096];
            while (true)
            {
                int count;
                try { count = m_Peer.GetStream().Read(buffer, 0, buffer.Length); }
                catch (Exception) { count = 0; }
                if (m_Closed) { return; }
                if (count <= 0)
                {
                    m_Closed = true;
                    m_Peer.Close();
                    m_OnClosed();
                    return;
                }
                byte[] data = new byte[count];
                Array.Copy(buffer, data, count);
                m_OnData(data);
            }
        }
    }
}
