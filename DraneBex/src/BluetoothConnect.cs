/*
 * Acts as the static entry point of the Bluetooth layer. Start loads the wcl API, picks a radio
 * and starts the authenticator and listening servers. Stop reverses this and sets StopRequired so
 * event handlers stop acting. SelectedRadio is the shared radio read by BTClients and the pairing
 * code, and changing it announces the stack name and radio address. When the loaded API reports a
 * change, servers and the authenticator are restarted and every client is rebuilt. Device lookups,
 * removals and writes merge the server and client lists and dispatch on each device's connection
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using wcl;
using System.Windows.Forms;
using System.Threading;

namespace DraneBex
{
    public static class BTMain
    {
        //Wrapper variable
        private static wclAPI m_wclAPI;
        /// <summary>
        /// Set to false by Start and to true on every actual change of SelectedRadio.
        /// </summary>
        private static bool m_RadioFirstChanged = false;
        
        //Selected radio
        internal static wclBluetoothRadio SelectedRadio 
        {
            get
            {
                return m_SelectedRadio;
            }
            set
            {
                // Assigning the same radio does nothing. A different non-null radio refreshes
                // RadioAddress and announces its API name and address; null announces two empty
                // strings.
                if(m_SelectedRadio != value)
                {
                    m_SelectedRadio = value;
                    
                    if (m_SelectedRadio != null)
                    {
                        // Cleared before GetAddress so the previous radio's address is not carried
                        // over.
                        RadioAddress = "";
                        
                        //Trigger events
                        BTEvents.ErrorTrigger("Get Stack Address Error", 
                            m_SelectedRadio.GetAddress(ref RadioAddress), false);
                        
                        BTEvents.StackChangedTrigger(m_SelectedRadio.API.ToString(), 
                            RadioAddress);
                    }
                    else
                    {
                        BTEvents.StackChangedTrigger("", "");
                    }
                    m_RadioFirstChanged = true;
                }
            }
        }
        internal static string RadioAddress = "";
        private static wclBluetoothRadio m_SelectedRadio = null;
        //For stoping all event processing 
        private static bool m_StopRequired = false;
      
        internal static bool StopRequired
        {
            get { return BTMain.m_StopRequired; }
        }
        
        //Bluesoleil bugfix : need to refresh devs list every 1200ms

        private static Thread ThreadBluesoleilRefresh 
            = new Thread(new ThreadStart(BluesoleilRefresh));
        /// <summary>
        /// When true, the refresh loop raises UpdateDeviceListTrigger every 1200 ms; SelectRadio
        /// sets it only for a radio whose API is apiBluetoothSoft.
        /// </summary>
        private static bool m_RefreshBluesoleil = false;
        private static void BluesoleilRefresh()
        {
            // Loops for as long as its own thread is alive, that is, until the thread is aborted.
            while (ThreadBluesoleilRefresh.IsAlive)
            {
                if (m_RefreshBluesoleil)
                {
                    BTEvents.UpdateDeviceListTrigger();
                }
                Thread.Sleep(1200);
            }
        }
        
        //Method to wait for valid stack (Persistent radio request)
        internal static Thread m_WaitForStackThread = 
            new Thread(new ThreadStart(WaitForStack));
        /// <summary>
        /// Polls once a second and calls SelectRadio while no radio is selected; SelectRadio aborts
        /// this thread when it selects a new radio.
        /// </summary>
        internal static void WaitForStack()
        {
            while (m_WaitForStackThread.IsAlive)
            {
                if (SelectedRadio == null)
                {
                    SelectRadio();
                }
                Thread.Sleep(1000);
            }
        }

        //Public methods

        //Get devices list
        public static BTDevice[] GetBTDeviceList()
        {
            // Servers are listed before clients, so an address held by both appears twice, with
            // the server entry first.
            List<BTDevice> ServList = BTServers.GetBTDevices();
            List<BTDevice> CliList = BTClients.GetBTDevices();
            List<BTDevice> devList = new List<BTDevice>();
            devList.AddRange(ServList);
            foreach (BTDevice dev in CliList)
            {
                devList.Add(dev);
            }
            return devList.ToArray();
        }

        //Version
        public static string GetNameAndVersion()
        {
            // Returns the executing assembly's simple name and its version, separated by one
            // space.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name
                + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        //Start
        public static void Start()
        {
            // Clears the stop flag so handlers act again after an earlier Stop.
            m_StopRequired = false;
            m_wclAPI = new wclAPI();
            m_wclAPI.OnChanged += new EventHandler(m_wclAPI_OnChanged);
            //Init Discovery
            BTDiscovery.InitDiscovery();
            //Add events
            m_wclAPI.AfterLoad += new EventHandler(m_wclAPI_AfterLoad);
            m_RadioFirstChanged = false;
            m_wclAPI.Load();
            // Picks a radio right after loading; if none is found, SelectedRadio stays null.
            SelectRadio();
            
            //Start Authenticator
            BTAuthenticator.Start();
            BTServers.StartListening();
        }

        private static void m_wclAPI_OnChanged(object sender, EventArgs e)
        {

			// Servers and the authenticator are shut down first. An AccessViolationException there
			// is swallowed so the radio selection and restart below still run.
			try
			{
			//Stop server and authenitcator
				BTServers.StopListening();
				BTAuthenticator.Stop();
			}
			catch (AccessViolationException)
			{ 
			}
			

            //Change selected radio
            SelectRadio();
            //ReInit server and Authenticator
            BTAuthenticator.Start();
            // BTClients.ReInit comes last, after SelectRadio has updated SelectedRadio, so the
            // recreated clients use the new radio.
            BTServers.StartListening();
            //ReInit Clients
            BTClients.ReInit();
        }
        
        private static void m_wclAPI_AfterLoad(object sender, EventArgs e)
        {
        }

        //Sttop api
        public static void Stop()
        {
            // Unhooked first so a stack change during shutdown no longer restarts servers, the
            // authenticator and clients.
            m_wclAPI.OnChanged -= new EventHandler(m_wclAPI_OnChanged);
         
            //Stop discovery thread if it's working
            m_StopRequired = true;
            // StopRequired is set before discovery and servers stop. Connection callbacks arriving
            // meanwhile are ignored by BTClients, and SelectRadio returns at once.
            BTDiscovery.StopDevicesDiscovery();
            
            //Close Servers
            BTServers.StopListening();
            
            //Stop wait for stack thread
            m_WaitForStackThread.Abort();
            
            //Stop Authenticator
            BTAuthenticator.Stop();

            m_wclAPI.Unload();
        }
        

        /// <summary>
        /// The list update is raised whether or not AddClient accepted the address.
        /// </summary>
        public static void AddDevice(string Address)
        {
            BTClients.AddClient(Address);
            BTEvents.UpdateDeviceListTrigger();
        }

        public static void RemoveDevice(string Address)
        {
            // Iterates over a snapshot, so removals do not disturb the loop. Every matching entry
            // is removed from its own list, so an address held as both server and client goes from
            // both; Unknown entries are ignored.
            foreach (BTDevice dev in BTMain.GetBTDeviceList())
            {
                if (dev.Address == Address)
                {
                    switch (dev.ConnectionType)
                    {
                        case BTConnectionType.Client:
                            BTClients.RemoveClient(dev.Address);
                            break;
                        case BTConnectionType.Server:
                            BTServers.RemoveServer(dev.Address);
                            break;
                    }
                }
            }
        }

        public static bool Write(string address, byte[] data)
        {
            // Only the first entry with the address decides. Servers are listed first, so a server
            // wins over a client with the same address; an Unknown type or an absent address
            // returns false.
            foreach (BTDevice dev in BTMain.GetBTDeviceList())
            {
                if (dev.Address == address)
                {
                    switch(dev.ConnectionType)
                    { 
                        case BTConnectionType.Client:
                            return BTClients.Write(address, data);

                        case BTConnectionType.Server:
                            return BTServers.Write(address, data);

                        default:
                            return false;
                    }
                }
            }
            return false;
        }
        
        //Radio Selection
        public static void SelectRadio()
        {
            // Returns without touching SelectedRadio once Stop has been requested.
            if (BTMain.StopRequired)
            {
                return;
            }
            //Check if at least one stack is avaliable            
            wclBluetoothRadio radio = null;
            wclBluetoothRadios radios = new wclBluetoothRadios();
            // A discovery error is reported and leaves radio null, which clears SelectedRadio
            // further down.
            int err = BTDiscovery.DiscoverRadios(ref radios);
            //Trigger error
            BTEvents.ErrorTrigger("Radio discovery Error", err, false);
            
            if (err == wclErrors.WCL_E_SUCCESS)
            {
                //1 radio
                switch (radios.Count)
                {
                    // With no radios, an error is raised and radio stays null.
                    case 0:
                        BTEvents.ErrorTrigger("No bluetooth driver founded");
                        break;
                    case 1:
                        radio = radios[0];
                        break;
                    default:
                        //Select from list of available API
                        List<string> APIlist = new List<string>();
                        for (uint i = 0; i < radios.Count; i++)
                        {
                            APIlist.Add(radios[i].API.ToString());
                        }
                        string sel = null;
                        // Listeners choose by API name through sel; a null or unlisted name is
                        // reported and falls back to the first radio.
                        BTEvents.StackSelectionTrigger(APIlist.ToArray(), ref sel);

                        if (APIlist.IndexOf(sel) < 0)
                        {
                            //Selected index < 0
                            BTEvents.ErrorTrigger("No bluetooth driver selected");
                            //Selected api = radio[0]
                            radio = radios[0];
                        }
                        else
                        {
                            // The list index is cast to uint for the radios indexer.
                            radio = radios[(uint)APIlist.IndexOf(sel)];
                        }
                        break;
                }
            }
            
            if (radio != null)
            {
                //if selected radio not exist (first init) or diferent from new
                //select new
                if (SelectedRadio == null || SelectedRadio.API != radio.API)
                {
                    if (radio.API == wclBluetoothAPI.apiBluetoothSoft)
                    {
                        m_RefreshBluesoleil = true;
                    }
                    else
                    {
                        m_RefreshBluesoleil = false;
                    }
                    // Setting SelectedRadio announces the change, and the wait thread is then
                    // aborted because a radio is now present.
                    SelectedRadio = radio;
                    //Stop wait for stack thread
                    m_WaitForStackThread.Abort();
                }
            }
            else if (SelectedRadio != null)
            {
                //Если api недоступен
                SelectedRadio = null;
            }
        }
    };
    /// <summary>
    /// Describes how a listed device is reached: Client entries come from BTClients and Server
    /// entries from BTServers. Unknown is dispatched to neither by RemoveDevice or Write.
    /// </summary>
    public enum BTConnectionType
    {
        Client,
        Server,
        Unknown
    }

    /// <summary>
    /// In BTClients.GetBTDevices, only the csConnected state maps to Connected.
    /// </summary>
    public enum BTDevStatus
    {
        Connected,
        Disconnected
    }

    public enum BTDevCOD
    {
        CODIntermecScanner,
        CODUnknown
    }
}
