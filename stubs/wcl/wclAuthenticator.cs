// Stand-in for the wcl Bluetooth library and the radio: not the vendor's code. See README.md.
namespace wcl
{
    /// <summary>
    /// Answers the pairing requests of devices that link in to a server on its radio.
    /// </summary>
    public class wclAuthenticator
    {
        bool m_Active;

        public wclBluetoothRadio Radio;
        public event wclPINRequestEventHandler OnPINRequest;
        public event wclAuthenticationRequestEventHandler OnAuthenticationRequest;

        public bool Active
        {
            get { return m_Active; }
        }

        public int Open()
        {
            if (!wclStack.Present(Radio)) { return wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE; }
            m_Active = true;
            wclStack.OpenAuthenticator(this);
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Close()
        {
            m_Active = false;
            wclStack.CloseAuthenticator(this);
            return wclErrors.WCL_E_SUCCESS;
        }

        internal void RaisePINRequest(wclPINRequestEventArgs e)
        {
            wclPINRequestEventHandler handler = OnPINRequest;
            if (handler != null) { handler(this, e); }
        }

        internal void RaiseAuthenticationRequest(wclAuthenticationRequestEventArgs e)
        {
            wclAuthenticationRequestEventHandler handler = OnAuthenticationRequest;
            if (handler != null) { handler(this, e); }
        }
    }
}
