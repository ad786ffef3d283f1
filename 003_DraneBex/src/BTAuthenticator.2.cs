using wcl;

namespace DraneBex
{
    static class BTAuthenticator
	{
		public const string DEFAULT_PIN = "0000";

		public static bool Start()
		{

			if (BTMain.SelectedRadio == null)
			{
				BTEvents.ErrorTrigger("No Selected Radio");
				return false;
			}
			m_wclAuthenticator.Radio = BTMain.SelectedRadio;
			int err = m_wclAuthenticator.Open();
			if (err != wclErrors.WCL_E_SUCCESS)
			{
				BTEvents.ErrorTrigger(wclErrors.wclGetErrorMessage(err));
				return false;
			}

			m_wclAuthenticator.OnAuthenticationRequest
				+= new wclAuthenticationRequestEventHandler(wclAuthenticator_OnAuthenticationRequest);
			m_wclAuthenticator.OnPINRequest
				+= new wclPINRequestEventHandler(wclAuthenticator_OnPINRequest);
			return true;
		}

		public static void Stop()
		{
			if (m_wclAuthenticator != null && m_wclAuthenticator.Active)
			{
				m_wclAuthenticator.Close();
			}
		}

		public static void ReInit()
		{
			Stop();
			Start();
		}

		private static wclAuthenticator m_wclAuthenticator = new wclAuthenticator();

		private static void wclAuthenticator_OnPINRequest(object sender, wclPINRequestEventArgs e)
		{
			if (!BTFilter.IsAllowed(e.Device.Address))
			{
				return;
			}
			e.PIN = null;
			BTEvents.PinRequestTrigger(new BTDevice(e.Device), ref e.PIN);
		}

		private static void wclAuthenticator_OnAuthenticationRequest(object Sender, wclAuthenticationRequestEventArgs e)
		{
			if (!BTFilter.IsAllowed(e.Device.Address))
			{
				return;
			}
			e.Confirm = true;
			e.Answer = e.Value;
		}

    }
}
