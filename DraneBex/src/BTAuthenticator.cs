/*
 * Keeps one wcl authenticator bound to BTMain.SelectedRadio so the host can answer pairing
 * requests. Start opens it and then attaches the PIN and authentication handlers, Stop closes it
 * and detaches them, and ReInit runs Stop and then Start. Both handlers ignore addresses that
 * BTFilter does not allow. For allowed devices, PIN requests are handed by ref to BTEvents
 * listeners, and authentication requests are confirmed with the value the request carries.
 */
namespace DraneBex
{
    static class BTAuthenticator
    {
        /// <summary>
        /// The one instance is reused across Start and Stop, so Stop must detach the handlers or
        /// the next Start would attach them a second time.
        /// </summary>
        static wcl.wclAuthenticator m_wclAuthenticator = new wcl.wclAuthenticator();
        public const string DEFAULT_PIN = "0000";

        public static bool Start()
        {
            if (BTMain.SelectedRadio == null)
            {
                BTEvents.ErrorTrigger("No Selected Radio");
                return false;
            }

            m_wclAuthenticator.Radio = BTMain.SelectedRadio;
            // On a failed Open the error text is raised and no handler is attached.
            int err = m_wclAuthenticator.Open();
            if (err != wcl.wclErrors.WCL_E_SUCCESS)
            {
                BTEvents.ErrorTrigger(wcl.wclErrors.wclGetErrorMessage(err));
                return false;
            }

            m_wclAuthenticator.OnAuthenticationRequest += wclAuthenticator_OnAuthenticationRequest;
            m_wclAuthenticator.OnPINRequest += wclAuthenticator_OnPINRequest;
            return true;
        }

        public static void Stop()
        {
            // Close runs only on an active authenticator, so Stop after a failed Start just
            // detaches.
            if (m_wclAuthenticator != null && m_wclAuthenticator.Active)
            {
                m_wclAuthenticator.Close();
            }
            // Start attaches them again.
            m_wclAuthenticator.OnAuthenticationRequest -= wclAuthenticator_OnAuthenticationRequest;
            m_wclAuthenticator.OnPINRequest -= wclAuthenticator_OnPINRequest;
        }

        public static void ReInit()
        {
            Stop();
            // Start's result is dropped; a failure shows only through ErrorTrigger.
            Start();
        }

        static void wclAuthenticator_OnPINRequest(object sender, wcl.wclPINRequestEventArgs e)
        {
            if (!BTFilter.IsAllowed(e.Device.Address))
                return;
            else
            {
                // The PIN is cleared first, so if no listener sets one the PIN stays null.
                e.PIN = null;
                BTEvents.PinRequestTrigger(new BTDevice(e.Device), ref e.PIN);
            }
        }

        static void wclAuthenticator_OnAuthenticationRequest(object sender, wcl.wclAuthenticationRequestEventArgs e)
        {
            if (!BTFilter.IsAllowed(e.Device.Address))
                return;
            else
            {
                // Accepts the request by answering with the value it offered.
                e.Confirm = true;
                e.Answer = e.Value;
            }

        }
    }
}
