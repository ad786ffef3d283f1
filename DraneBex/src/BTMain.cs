/*
 * Serves as the static entry point of the Bluetooth library. Start loads the wcl API, selects a
 * radio (stack), starts the BlueSoleil refresh thread, the authenticator and server listening;
 * Stop tears these down again. SelectRadio enumerates radios through BTDiscovery and sets
 * SelectedRadio, whose setter raises StackChanged events; when no radio is found, a WaitForStack
 * thread retries every second until one appears. The device list merges server and client devices
 * by address. Per-device operations look an address up in that list and dispatch to BTClients or
 * BTServers by connection type and by substrings of the device name. The class also writes a
 * protocol log with a header and timestamped hex dumps, and turns an EZConfig XML file into one
 * command string.
 */
using System.Data;
using System;
using System.Reflection;
using System.IO;
using wclCommon;
using wcl;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Xml;
using Microsoft.Win32;
using System.Collections.Generic;

namespace DraneBex
{
    public static class BTMain
    {

        #region Public variables

        /// <summary>
        /// Filled only by ParseEZConfigFile, as name-value pairs joined by ';' with quotes
        /// backslash-escaped.
        /// </summary>
        public static string EZConfigCmdList = "";                      // EZConfig command list
        /// <summary>
        /// An empty path turns logging off: InitLogFile and both write methods return at once.
        /// </summary>
        public static string LogFilepath = "";                          // Path to the logsheet file        
        public static string bdaOfLastScan = "";                        // BDA of the last scanner the user interacted with. it's a bit dirty but allows us to stick with single active scanner
        public static bool bAutoReconnect = true;                       // Auto-reconnect mode in Client connections
        public static bool bAlertIfConnectionIsLost = false;            // No pop-up alert when connection is lost/restored
        public static bool bHideUIOnConnect = false;                    // hide SWL GUI when connection has been established with the target scanner
        public static bool bBeepOnBell_Activated = false;               // when true, beep on BEL when Connected. Works with Xenon / Granit
        public static uint iBeepOnBellDelayValue = 200;                 // Beep on bell Duration. Textual entry in GUI is in [1.0, 20.6] seconds. That is then *10.25 which fits into 8 bits, whose values are in [10, 211]
        #endregion

        #region Internal variables

        /// <summary>
        /// Refilled through GetAddress each time the setter receives a new non-null radio; setting
        /// null leaves it unchanged.
        /// </summary>
        internal static string RadioAddress = "";                       // Host stack's BDA        
        static wclBluetoothRadio m_SelectedRadio = null;                // Stack selection
        static wclAPI m_wclAPI;                                         // wcl Library object
        static bool m_StopRequired = false;                             // Library termination requested from the outside
        /// <summary>
        /// Started once by Start as a background thread; it reads m_RefreshBluesoleil on each
        /// round.
        /// </summary>
        private static Thread ThreadBluesoleilRefresh = new Thread(BluesoleilRefresh);      // Thread refreshing the device list with BlueSoleil
        private static bool m_RefreshBluesoleil = false;                // true when BlueSoleil is the BT stack the library uses
        /// <summary>
        /// Start replaces this with a fresh Thread whenever no radio was found, because a Thread
        /// object can be started only once.
        /// </summary>
        internal static Thread m_WaitForStackThread = new Thread(WaitForStack);     // Thread waiting for a stack to be plugged in
        #endregion

        #region Library encapsulation
        /// <summary>
        /// Accessor for the host BT stack
        /// </summary>
        internal static wclBluetoothRadio SelectedRadio            
        {
            get { return m_SelectedRadio;}
            set 
            { 
                // Acts only on a real change, so assigning the same radio again raises no
                // StackChanged event.
                if(m_SelectedRadio!=value) 
                {  
                    m_SelectedRadio = value; 
                    if( m_SelectedRadio != null)
                    {
                        // Cleared before GetAddress, so a failed call leaves an empty address
                        // rather than the previous radio's.
                        RadioAddress = "";
                        BTEvents.ErrorTrigger("Get Stack Address Error", m_SelectedRadio.GetAddress(ref RadioAddress), false);
                        BTEvents.StackChangedTrigger(m_SelectedRadio.API.ToString(), RadioAddress);
                    }
                    else
                    {
                        // Clearing the selection reports an empty API name and an empty address.
                        BTEvents.StackChangedTrigger("","");
                    }
                }
            }
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Accessor for Stop request from the main thread.
        /// Sometimes the library has to exit while the SelectRadio() thread is running (that is when no stack is available)
        /// </summary>
        internal static bool StopRequired
        {
            get { return m_StopRequired; }

        }
        #endregion

        #region Threads
        /// <summary>
        /// Thread function periodically refreshing the device list while BlueSoleil is the stack in use
        /// </summary>
        static void BluesoleilRefresh()
        {
            // Checks the thread's own IsAlive, which holds while the loop runs, so the loop ends
            // only on abort or process exit; being background, it does not keep the process alive.
            while (ThreadBluesoleilRefresh.IsAlive)
            {
                // The flag is set by SelectRadio when BlueSoleil is chosen; the list update then
                // fires about every 1.2 seconds.
                if (m_RefreshBluesoleil) { BTEvents.UpdateDeviceListTrigger(); }
                System.Threading.Thread.Sleep(1200);
            }
        }

        /// <summary>
        /// Thread waiting for a BT stack to be hotplugged.
        /// Terminates when a stack has been hotplugged and a device list has been refreshed.
        /// </summary>
        internal static void WaitForStack()
        {
            // Ends through Abort: SelectRadio aborts this thread once a radio is chosen, and Stop
            // aborts it too.
            while (m_WaitForStackThread.IsAlive)
            {
                // Retries radio selection once per second for as long as no radio is selected.
                if (SelectedRadio == null) { SelectRadio(); }
                System.Threading.Thread.Sleep(1000);

            }
        }
        #endregion

        #region Device list handling

        public static BTDevice[] GetBTDeviceList()
        {
            // Server devices go in first, so when a client shares an address with a server, only
            // the server entry is kept.
            List<BTDevice> _bt_servers = BTServers.GetBTDevices();
            List<BTDevice> _bt_clients = BTClients.GetBTDevices();
            List<BTDevice> _bt = new List<BTDevice>();
            _bt.AddRange(_bt_servers);

            foreach (BTDevice client in _bt_clients)
            {
                bool match = false;
                // Compares each client against every entry gathered so far; this includes clients
                // added earlier, so duplicate client addresses also collapse to one entry.
                foreach (BTDevice device in _bt)
                { if (device.Address == client.Address) { match = true; } }
                if (!match) { _bt.Add(client); }
            }
            return _bt.ToArray();
        }
        #endregion

        #region All other public library functions
        public static string GetNameAndVersion()
        {
            // Returns the executing assembly's name, a space, then its four-part version string.
            return Assembly.GetExecutingAssembly().GetName().Name + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        
        public static void InitLogFile(string SWL_ver)
        {
            if (LogFilepath.Length == 0) { return; }

            // CreateText truncates an existing file, so each call starts a new log holding only
            // this header.
            using (StreamWriter outLogFile = File.CreateText(LogFilepath))
            {
                String dumpChar = "";
                outLogFile.WriteLine("**********************************************************************************");
                outLogFile.WriteLine("**");
                // hh with tt gives a 12-hour clock followed by the AM/PM designator.
                outLogFile.WriteLine("**  SWL protocol log created on " + String.Format("{0:yyyy-MM-dd | hh-mm-ss-tt}", DateTime.Now));
                // An empty version, as the write methods pass, prints only the DLL version.
                if (SWL_ver.Length > 0)
                {
                    outLogFile.WriteLine("**  SWL version " + SWL_ver + " | BT DLL version " + Assembly.GetExecutingAssembly().GetName().Version);
                }
                else { outLogFile.WriteLine("**  BT DLL ver " + Assembly.GetExecutingAssembly().GetName().Version); }
                outLogFile.WriteLine("**");
                outLogFile.WriteLine("**  Host computer name... \"" + Environment.MachineName + "\"");
                outLogFile.WriteLine("**  OS type.............. \"" + FriendlyName() + "\"");
                outLogFile.WriteLine("**  OS version........... \"" + Environment.OSVersion + "\"");
                dumpChar = "**  64-bit OS............ \"";
                if (Environment.Is64BitOperatingSystem) { dumpChar += "yes\""; } else { dumpChar += "no\""; }
                outLogFile.WriteLine(dumpChar);
                dumpChar = "**  64-bit process....... \"";
                if (Environment.Is64BitProcess) { dumpChar += "yes\""; } else { dumpChar += "no\""; }
                outLogFile.WriteLine(dumpChar);
                outLogFile.WriteLine("**  Legend............... \"<\" denotes data in, \">\" is data out, \":\" is info only");
                outLogFile.WriteLine("**");
                outLogFile.WriteLine("**  NOTE: REMEMBER TO DISABLE LOGGING IN THE FINAL PRODUCTION ENVIRONMENT UNLESS");
                outLogFile.WriteLine("**        YOU ARE TROUBLESHOOTING COMMUNICATION PROTOCOL ERRORS WITH THE REMOTE");
                outLogFile.WriteLine("**        SCANNER. LOGGING IS NOT MEANT TO BE PERMANENTLY ENABLED.");
                outLogFile.WriteLine("**");
                outLogFile.WriteLine("**********************************************************************************");
                outLogFile.WriteLine("");
                outLogFile.WriteLine("");
                outLogFile.Close();
            }
        }

        public static string HKLM_GetString(string path, string key)
        {
            try
            {
                // A missing subkey returns "", and any exception, such as a value that is not a
                // string failing the cast, is caught and also gives "".
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key);
                }
            }
            catch { return ""; }
        }

        public static string FriendlyName()
        {
            string ProductName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string CSDVersion = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");
            if (ProductName != "")
            {
                // Prefixes "Microsoft " unless the name already starts with it, and appends the
                // service pack text when present; "Windows 7 Professional" with "Service Pack 1"
                // gives "Microsoft Windows 7 Professional Service Pack 1".
                return (ProductName.StartsWith("Microsoft") ? "" : "Microsoft ") + ProductName +
                            (CSDVersion != "" ? " " + CSDVersion : "");
            }
            return "";
        }

        public static void WriteToLogFileAsPlainText(String s)
        {

            // Empty text or an empty path writes nothing; a missing file first gets a header, with
            // no SWL version.
            if (s.Length == 0) { return; }
            if (LogFilepath.Length == 0) { return; }

            if (!File.Exists(LogFilepath)) { InitLogFile(""); }
            // Errors from opening the file are outside the try and reach the caller; only write
            // errors are swallowed.
            using (StreamWriter outLogFile = File.AppendText(LogFilepath))
            {
                {
                    try
                    {
                        // Each entry is a timestamp, " : " and the text, followed by a blank line.
                        outLogFile.WriteLine(String.Format("{0:yyyy-MM-dd_hh-mm-ss-tt}", DateTime.Now) + " : " + s);
                        outLogFile.WriteLine("");
                        outLogFile.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// in_or_out true writes "&gt;" (data out) and false writes "&lt;" (data in), matching the
        /// legend in the header. Only a zero length is checked; the first length bytes of inbuffer
        /// are dumped.
        /// </summary>
        public static void WriteToLogFile(bool in_or_out, byte[] inbuffer, int length)
        {
            if (length == 0) { return; }
            if (LogFilepath.Length == 0) { return; }

            // As in the plain-text writer, a missing file gets the header first, and open errors
            // are not caught.
            if (!File.Exists(LogFilepath)) { InitLogFile(""); }
            using (StreamWriter outLogFile = File.AppendText(LogFilepath))
            {
                // Bytes 0x41 0x42 0x0D give "41-42-0D" and then "41 42 0D". A length beyond the
                // buffer throws here, before the try.
                string c = BitConverter.ToString(inbuffer, 0, length).Replace("-", " ");
                try
                {
                    if (in_or_out) { outLogFile.Write(String.Format("{0:yyyy-MM-dd_hh-mm-ss-tt}", DateTime.Now) + " > "); }
                    else { outLogFile.Write(String.Format("{0:yyyy-MM-dd_hh-mm-ss-tt}", DateTime.Now) + " < "); }
                    outLogFile.WriteLine(c);
                    outLogFile.WriteLine("");
                    outLogFile.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Pairs CommandName and CurrentValue elements by document order into one string. Example:
        /// A/1 and B/2 give "A1;B2", with no trailing ';'. A file with neither element gives an empty
        /// list. An empty path or a missing file leaves the previous list in place.
        /// </summary>
        public static void ParseEZConfigFile(string EZConfigFile)
        {
            if (EZConfigFile.Length == 0) { return; }
            if (!File.Exists(EZConfigFile)) { return; }
            XmlDocument xmlSource = new XmlDocument();
            // With no resolver, the parser does not fetch external resources such as DTDs that the
            // file references.
            xmlSource.XmlResolver = null;
            xmlSource.Load(EZConfigFile);
            // GetElementsByTagName finds these elements at any depth in document order, so the
            // i-th name is paired with the i-th value.
            XmlNodeList CommandName = xmlSource.GetElementsByTagName("CommandName");
            XmlNodeList Value = xmlSource.GetElementsByTagName("CurrentValue");
            // On a count mismatch the user is shown an error and EZConfigCmdList keeps its old
            // value.
            if (CommandName.Count != Value.Count)
            {
                MessageBox.Show("Syntax error in EZConfig file: number of CommandName attributes doesn't match number of CurrentValue attributes!", "EZConfig file syntax error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            String tempString = "";
            // Joins all but the last pair with ';' and appends the last one alone; for three pairs
            // the loop runs for i = 0 and 1.
            for (int i = 0; i < CommandName.Count - 1; i++)
            {
                tempString += CommandName[i].InnerText + Value[i].InnerText + ";";
            }
            if (CommandName.Count > 0) { tempString += CommandName[CommandName.Count - 1].InnerText + Value[CommandName.Count - 1].InnerText; }
            // Backslash-escapes quotes: a"b becomes a\"b and it's becomes it\'s.
            tempString = tempString.Replace("\"", "\\\"").Replace("'", "\\'");
            EZConfigCmdList = tempString;
        }

        #endregion

        #region Library functions

        public static void Start()
        {
            // Cleared first so SelectRadio works again after an earlier Stop.
            m_StopRequired = false;                    
             
            // A new wclAPI is created on every Start, and its OnChanged handler is attached to
            // that new object.
            m_wclAPI = new wclAPI(); m_wclAPI.OnChanged += new EventHandler(m_wclAPI_OnChanged);                        
            // InitDiscovery detaches and then reattaches, so repeated Start calls leave one
            // completion handler on each discovery object.
            BTDiscovery.InitDiscovery();           
            m_wclAPI.AfterLoad += new EventHandler(m_wclAPI_AfterLoad);         
            // The library is loaded before SelectRadio, which enumerates radios through it.
            m_wclAPI.Load(); 
            SelectRadio();
            // No radio found: a fresh WaitForStack thread keeps retrying in the background.
            if (SelectedRadio == null) { m_WaitForStackThread = new Thread(WaitForStack); m_WaitForStackThread.Start(); }
            // Starts the refresh thread only on the first Start, while it is not yet running.
            if (!ThreadBluesoleilRefresh.IsAlive) { ThreadBluesoleilRefresh.IsBackground = true; ThreadBluesoleilRefresh.Start(); }
            BTAuthenticator.Start();
            BTServers.StartListening();
        }

        private static void m_wclAPI_OnChanged(object sender, EventArgs e)
        {
            
            try
            {                                                                                  
                // Listening and the authenticator are stopped before the radio is reselected. An
                // AccessViolationException from stopping is swallowed so that the restart below
                // still runs.
                BTServers.StopListening();
                BTAuthenticator.Stop();
            }
            catch(AccessViolationException) { }
            SelectRadio();
            BTAuthenticator.Start(); 
            BTServers.StartListening();
            // Clients are reinitialised last, after the new radio is selected and listening has
            // resumed.
            BTClients.ReInit();
        }

        private static void m_wclAPI_AfterLoad(object sender, EventArgs e)
        {
            //do nothing
        }

        public static void Stop()
        {            
            // Detached first, so any OnChanged raised during the teardown below no longer
            // reselects a radio or restarts listening.
            m_wclAPI.OnChanged -= new EventHandler(m_wclAPI_OnChanged);
            // Makes SelectRadio return at once, so a WaitForStack loop still running does nothing
            // more.
            m_StopRequired = true;
            BTDiscovery.StopDevicesDiscovery();
            BTServers.StopListening();
            m_WaitForStackThread.Abort();
            BTAuthenticator.Stop();
            m_wclAPI.Unload();
        }

        public static void AddDevice(string Address)
        {
            // The update event follows, so listeners see the new client in GetBTDeviceList.
            BTClients.AddClient(Address);
            BTEvents.UpdateDeviceListTrigger();
        }

        public static void RemoveDevice(string Address)
        {
            foreach (BTDevice d in GetBTDeviceList())
            {
                if (d.Address == Address)
                {
                    // Client removal needs only the address. Server removal picks a routine by
                    // substrings of the upper-cased name: the first matching group wins, and a
                    // name matching no group only shows a message box.
                    switch (d.ConnectionType)
                    {
                        case BTConnectionType.Client:
                            BTClients.RemoveClient(d.Address);
                            break;
                        case BTConnectionType.Server:
                            if (d.Name.ToUpper().Contains("XENON") || d.Name.ToUpper().Contains("GRANIT") || d.Name.ToUpper().Contains("VOYAGER") || d.Name.ToUpper().Contains("8670")) { BTServers.RemoveServer_Xenon_or_Granit(d.Address); }
                            else if (d.Name.ToUpper().Contains("886B0F") || d.Name.ToUpper().Contains("000780") || d.Name.ToUpper().Contains("0016A4")) { BTServers.RemoveServer_Intermec(d.Address); }
                            else if (d.Name.ToUpper().Contains("000FB3") || d.Name.ToUpper().Contains("0020E0")) { BTServers.RemoveServer_Intermec_SF51(d.Address); }
                            else { MessageBox.Show("Sorry, it appears that this device is not fully supported !\n\nDrop us an e-mail and ask !\n\nscanner.support@mail.example"); }
                            break;
                    }
                }
            }
        }

        public static void AckScan_Xenon_or_Granit()
        {            
        }

        public static void EchoBelCharToDevice(string Address)
        {
            // Always passes true for enable.
            DoBeepOnBel(Address, true);
        }

        //*******************************************************************************
        //* Enable or Disable the "Beep on Bel" trigger 
        //* Hardware triggered action shall only be performed on a Client connection 
        //*******************************************************************************
        public static void DoBeepOnBel(string Address, bool enable)
        {
            foreach (BTDevice d in GetBTDeviceList())
            {
                if (d.Address == Address)
                {
                    // A device that is not connected ends the search with nothing done.
                    if (d.Status != BTDevStatus.Connected) { break; }
                    // Only client connections are handled; server devices and names that match no
                    // group fall through with no action.
                    switch (d.ConnectionType)
                    {
                        case BTConnectionType.Client:
                            if (d.Name.ToUpper().Contains("XENON") || d.Name.ToUpper().Contains("GRANIT") || d.Name.ToUpper().Contains("VOYAGER") || d.Name.ToUpper().Contains("8670")) { BTClients.EnableBeepOnBel_Xenon_or_Granit(d.Address); }
                            else if (d.Name.ToUpper().Contains("886B0F") || d.Name.ToUpper().Contains("000780") || d.Name.ToUpper().Contains("0016A4")) { BTClients.EnableBeepOnBel_SF61(d.Address); }
                            else if (d.Name.ToUpper().Contains("000FB3") || d.Name.ToUpper().Contains("0020E0")) { BTClients.EnableBeepOnBel_SF51(d.Address); }                            
                            break;                        
                    }
                }
            }           
        }

        public static void PullFwVersionfromDevice(string Address )
        {
            foreach (BTDevice d in GetBTDeviceList())
            {
                if (d.Address == Address)
                {
                    // For a disconnected device the wait cursor is cleared, a warning is shown,
                    // and the search stops.
                    if (d.Status != BTDevStatus.Connected) 
                    {
                        Application.UseWaitCursor = false;
                        MessageBox.Show("Sorry, can't pull firmware version from a disconnected scanner !\n\nTip: the 'state' icon, to the right, must be green for this to work.", "W a r n i n g", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        break;                    
                    }
                    // Client and server use the same three name groups; a name matching none
                    // clears the wait cursor and shows an unsupported-model message.
                    switch (d.ConnectionType)
                    {
                        case BTConnectionType.Client:
                            if (d.Name.ToUpper().Contains("XENON") || d.Name.ToUpper().Contains("GRANIT") || d.Name.ToUpper().Contains("VOYAGER") || d.Name.ToUpper().Contains("8670")) { BTClients.PullFwVersion_Xenon_or_Granit(d.Address); }
                            else if (d.Name.ToUpper().Contains("886B0F") || d.Name.ToUpper().Contains("000780") || d.Name.ToUpper().Contains("0016A4")) { BTClients.PullFwVersion_SF61(d.Address); }
                            else if (d.Name.ToUpper().Contains("000FB3") || d.Name.ToUpper().Contains("0020E0")) { BTClients.PullFwVersion_SF51(d.Address); }                            
                            else { Application.UseWaitCursor = false; MessageBox.Show("Sorry, it appears that pulling the firmware version out of this device model is not supported.\n\nDrop us an e-mail and ask !\n\nscanner.support@mail.example"); }
                            break;
                        case BTConnectionType.Server:
                            if (d.Name.ToUpper().Contains("XENON") || d.Name.ToUpper().Contains("GRANIT") || d.Name.ToUpper().Contains("VOYAGER") || d.Name.ToUpper().Contains("8670")) { BTServers.PullFwVersion_Xenon_or_Granit(d.Address); }
                            else if (d.Name.ToUpper().Contains("886B0F") || d.Name.ToUpper().Contains("000780") || d.Name.ToUpper().Contains("0016A4")) { BTServers.PullFwVersion_SF61(d.Address); }
                            else if (d.Name.ToUpper().Contains("000FB3") || d.Name.ToUpper().Contains("0020E0")) { BTServers.PullFwVersion_SF51(d.Address); }
                            else { Application.UseWaitCursor = false; MessageBox.Show("Sorry, it appears that pulling the firmware version out of this device model is not supported.\n\nDrop us an e-mail and ask !\n\nscanner.support@mail.example"); }
                            break;
                    } 
                }
            
            
            }
        
        }

        public static bool Write(string address, byte[] data)
        {            
            foreach (BTDevice d in GetBTDeviceList())
            {
                if (d.Address == address)
                {
                    // The first device with this address decides the path; an entry of any other
                    // connection type lets the search continue.
                    switch (d.ConnectionType)
                    {
                        case BTConnectionType.Client:
                            return BTClients.Write(address, data);
                        case BTConnectionType.Server:
                            return BTServers.Write(address, data);
                    }
                }
            }
            // Returns false when no listed device has this address.
            return false;
        }


        public static void SelectRadio()
        {
            // Set by Stop, so a WaitForStack loop still running after Stop does not enumerate
            // radios.
            if (StopRequired) { return; }                                  //Not sure if we need this. We had some trouble with BTMain.Stop and SelectRadio   
            wclBluetoothRadio s = null;
            wclBluetoothRadios rs = new wclBluetoothRadios();
            // DiscoverRadios also stops any device discovery, which triggers a client reconnect
            // attempt.
            int err = BTDiscovery.DiscoverRadios(ref rs);
            BTEvents.ErrorTrigger("Radio discovery Error", err, false);
            // On failure s stays null, and the code below clears any current selection.
            if (err == wclErrors.WCL_E_SUCCESS)
            {
                switch (rs.Count)
                {
                    case 0:
                        BTEvents.ErrorTrigger("No bluetooth stack found");
                        break;
                    case 1:
                        s = rs[0];
                        break;
                    default:
                        List<string> apis = new List<string>();
                        for (uint i=0; i<rs.Count; i++) { apis.Add(rs[i].API.ToString());}
                        String Selected=null;
                        // Listeners fill Selected by reference. A null or unknown name gives index
                        // -1, which reports an error and falls back to the first radio. If
                        // Selected equals the second entry, index 1 picks rs[1]; IndexOf returns
                        // the first match, so radios with equal API names resolve to the first of
                        // them.
                        BTEvents.StackSelectionTrigger(apis.ToArray(), ref Selected);
                        if (apis.IndexOf(Selected) < 0) { BTEvents.ErrorTrigger("No bluetooth stack selected"); s = rs[0]; }
                        else { s = rs[(uint)apis.IndexOf(Selected)]; }
                        break;
                }

            }
            if (s != null)
            {
                // The selection changes only when none is set or the API differs, so another radio
                // with the same API keeps the current one.
                if (SelectedRadio == null || SelectedRadio.API != s.API)
                {
                    if (s.API == wclBluetoothAPI.baBlueSoleil) { m_RefreshBluesoleil = true; } else { m_RefreshBluesoleil = false; }
                    SelectedRadio = s;
                    // Once a radio is chosen the waiting thread is aborted; when SelectRadio runs
                    // on that thread itself, this ends the thread.
                    m_WaitForStackThread.Abort();
                }
            }
            else { if (SelectedRadio != null) { SelectedRadio = null; } }                               
        }

        #endregion
    }
}
