/*
 * Runs seven RFCOMM serial-port servers on the selected radio and forwards their connect, close,
 * disconnect and data events to BTEvents. Scanner exchanges (disconnects, firmware and battery
 * queries, configuration pushes) run on worker threads that look up a server by its exact address
 * string. Each exchange calls RedirectData(server, false) so incoming bytes collect in the shared
 * protocol buffer instead of going to DataReceivedTrigger. It then polls copies of that buffer
 * until an expected byte pattern appears or its fixed time runs out, and calls
 * RedirectData(server, true) to restore normal delivery. StartListening must have filled
 * m_ServerList before any of this is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using wcl;
using System.Windows.Forms;

namespace DraneBex
{
    class BTServers
    {
        #region "internal variables"

        /// <summary>
        /// Seven fixed slots, one server each, walked by index or by foreach. Entries are null
        /// before StartListening and after StopListening.
        /// </summary>
        static wclServer[] m_ServerList = new wclServer[7];
        /// <summary>
        /// One buffer for all seven servers. It only fills while a server is redirected, and
        /// nothing separates bytes by address, so two exchanges running at once would share it.
        /// It is filled on the data event thread and read on the workers': every access locks it.
        /// </summary>
        static List<byte> m_ProtocolBuffer = new List<byte>();

        #endregion

        /// <summary>
        /// Builds a new BTDevice for each non-null server whose state is ssConnected, using the
        /// server's reported name and address. The result is a snapshot and is empty when no server
        /// is connected.
        /// </summary>
        public static List<BTDevice> GetBTDevices()
        {
            List<BTDevice> retList = new List<BTDevice>();
            for (int server = 0; server < 7; server ++)
            if (m_ServerList[server] != null &&    
                m_ServerList[server].State == wclServerState.ssConnected) {
                        BTDevice dev = new BTDevice(m_ServerList[server].DeviceName, m_ServerList[server].Address, BTConnectionType.Server, BTDevStatus.Connected);
                        retList.Add(dev);
                    }
            return retList;
        }
        #region "BT server startup and stesp"
        /// <summary>
        /// Every slot gets a brand-new server, configured with channel 0 and put into Listen.
        /// InitServerParams reads BTMain.SelectedRadio at this moment, so servers use the radio
        /// selected when this runs.
        /// </summary>
        public static void StartListening()
        {
            for (int channel = 0; channel < 7; channel++) 
            {            
                m_ServerList[channel] = new wclServer();
                InitServerParams(m_ServerList[channel], 0);
                m_ServerList[channel].Listen();
            }
        }
        /// <summary>
        /// Afterwards all seven slots are null, so GetBTDevices returns an empty list until
        /// StartListening runs again.
        /// </summary>
        public static void StopListening()
        {
            for (int channel = 0; channel < 7; channel++)
            if (m_ServerList[channel] != null)
            {
                    // Each server is closed, with its link, before its reference is dropped.
                    // ReInit then relies on StartListening to build new servers.
                    m_ServerList[channel].Close();
                    m_ServerList[channel] = null;
            }
        }
        /// <summary>
        /// Stop must come first so the old servers are closed before their slots are overwritten.
        /// Because Start re-reads the selected radio, this is how a radio change reaches the
        /// servers.
        /// </summary>
        public static void ReInit()
        {
            StopListening();
            StartListening();
        }

        /// <summary>
        /// Returns true at the first server whose Address equals the given string and whose Write
        /// reports success. A failed write stops the search and returns false, as does finding no
        /// matching address.
        /// </summary>
        public static bool Write(string address, byte[] data)
        {
            foreach (wclServer server in m_ServerList)
                if (server.Address == address)
                {
                    if (server.Write(data, (UInt32)data.Length) != wclErrors.WCL_E_SUCCESS)
                        break;
                    return true;
                }
            return false;
        }
        #endregion"BT server initialization"

        #region "BT server init and event handling"

        /// <summary>
        /// Every server gets the same RFCOMM, serial-port UUID, encryption and channel settings.
        /// Its initial data handler is wclServer_OnData, which RedirectData later swaps out and
        /// back.
        /// </summary>
        private static void InitServerParams(wclServer server, byte ChannelNumber)
        {
            server.Transport = wclServerTransport.wstRFCOMM;
            server.BluetoothParams.Radio = BTMain.SelectedRadio;
            server.BluetoothParams.Service = wclUUIDs.SerialPortServiceClass_UUID;
            server.BluetoothParams.Encryption = true;
            server.BluetoothParams.Channel = ChannelNumber; // 0 = any channel, this is the preferred selection.
                                                            // the driver can handle 0-7 simultaniously, the default
                                                            // stack doesn't support parallel connections (which is kinda stupid)

            server.OnClosed += new EventHandler(wclServer_OnClosed);
            // This subscription is the one RedirectData removes with -= during an exchange; equal
            // static-method delegates make that removal match.
            server.OnData += new wclDataEventHandler(wclServer_OnData);
            server.OnDisconnected += new EventHandler(wclServer_OnDisconnected);
            server.OnConnected += new EventHandler(wclServer_OnConnected);
        }

        /// <summary>
        /// After refreshing the device list and logging, the handler sorts devices by name. Names
        /// containing XENON, GRANIT, VOYAGER or 8670, compared in upper case, are dropped as
        /// servers and re-added as clients. Other names fail through to the filter check.
        /// </summary>
        static void wclServer_OnConnected(object sender, EventArgs e)
        {
            BTEvents.UpdateDeviceListTrigger();
            wclServer server = sender as wclServer;
            // The address is logged with its parentheses stripped, the same form used in the other
            // log lines and in the dialogs.
            BTMain.WriteToLogFileAsPlainText("connected to \""+
                server.DeviceName.ToString()+
                "\" at BDA "+ 
                server.Address.ToString().Replace("(","").Replace(")","")+
                " (Host as Server)");

            #region "Handle WAVELINK channels (special case PockeScan)"

                // apply PocketScan recipe
                if (server.DeviceName.ToString().ToUpper().Contains("XENON") || 
                        server.DeviceName.ToString().ToUpper().Contains("GRANIT") || 
                        server.DeviceName.ToString().ToUpper().Contains("VOYAGER") ||
                        server.DeviceName.ToString().ToUpper().Contains("8670"))
                    {
                        // remove the server connection
                        RemoveServer_Xenon_or_Granit(server.Address);
                        // wait for the wedge to close SPP channels before adding as client
                        Thread.Sleep(2000);
                        // add the device
                        BTMain.AddDevice(server.Address);
                        // The removal runs on its own thread. The two-second sleep above blocks
                        // this event handler while that thread sends its commands, and then
                        // AddDevice reconnects to the same address.
                        return;
                    }
                else if (!BTFilter.IsAllowed(server.Address))
                {
                    // Devices not allowed by BTFilter get the ISCP disconnect sequence on a
                    // background thread; allowed devices stay connected and receive data normally.
                    RemoveServer_Intermec(server.Address);
                }
            #endregion
        }

        /// <summary>
        /// Does nothing for an empty command list. Otherwise it frames the list and sends it to
        /// every server with the given address, then waits for a reply on the redirected buffer.
        /// addr must be a string address.
        /// </summary>
        public static void DoPushEZConfigFile_Xenon_or_Granit(object addr)
        {
            if (BTMain.EZConfigCmdList.Length == 0) return;

            // 22 M CR <command list> .
            byte[] ezConfig = new byte[BTMain.EZConfigCmdList.Length + 4];
            ezConfig[0] = 22; ezConfig[1] = 77; ezConfig[2] = 13;
            for (int i = 0; i < BTMain.EZConfigCmdList.Length; i++)
                ezConfig[3 + i] = Encoding.ASCII.GetBytes(BTMain.EZConfigCmdList)[i];
            // Frame length is list length plus 4. For the list "ABC" the array has 7 bytes: 22,
            // 77, 13, then 65, 66, 67 at indexes 3–5, and 46 at index 3 + 4 − 1 = 6.
            ezConfig[BTMain.EZConfigCmdList.Length + 4 - 1] = 46;

            byte[] nak = new byte[] { 21 };
            // The parameter is object so the method matches a thread-start signature; any value
            // other than a string gives a null address here.
            string address = addr as string;

            foreach (wclServer server in m_ServerList)
                if (server.Address == address.ToString())
                {
                    // redirect communicaion
                    RedirectData(server, false);

                    // push 
                    server.Write(ezConfig, (UInt32)ezConfig.Length);
                    BTMain.WriteToLogFileAsPlainText("pushing EZConfig file (" +
                        ezConfig.Length.ToString() +
                        " bytes) to BDA " +
                        address.ToString().Replace("(", "").Replace(")", "") +
                        " (Host as Server)");
                    BTMain.WriteToLogFile(true, ezConfig, ezConfig.Length);

                    // Polls up to five times, one second apart, so at most about five seconds pass
                    // before the handler is restored either way.
                    int j = 0;
                    while (j < 5000)
                    {
                        Thread.Sleep(1000);
                        j += 1000;
                        byte[] received = ProtocolBufferCopy();
                        // Success is any received bytes that do not include byte 21 (the nak
                        // array). Bytes arriving in the same second as a 21 count as a refusal for
                        // that poll.
                        if (received.Length > 0 && !ISCP.ByteContains(received, nak))
                        {
                            // clean up
                            RedirectData(server, true);
                            return;
                        }
                    }
                    // clean up
                    RedirectData(server, true);
                }
        }

        static void wclServer_OnDisconnected(object sender, EventArgs e)
        {
            BTEvents.UpdateDeviceListTrigger();
        }
        static void wclServer_OnClosed(object sender, EventArgs e)
        {
            BTEvents.UpdateDeviceListTrigger();
        }

        /// <summary>
        /// Standard data path: each data event builds a fresh BTDevice marked Server/Connected and
        /// passes the raw bytes to DataReceivedTrigger. It is not called while the server is
        /// redirected.
        /// </summary>
        static void wclServer_OnData(object sender, wclDataEventArgs e)
        {
            wclServer server = sender as wclServer;
            BTDevice dev = new BTDevice(server.DeviceName, server.Address, BTConnectionType.Server, BTDevStatus.Connected);
            BTEvents.DataReceivedTrigger(dev, e.Data);
        }

        #endregion

        #region "disconnect routines using ISCP"

        /// <summary>
        /// Returns at once; the disconnect exchange sleeps while polling, so it runs on its own
        /// thread with the address as the thread argument.
        /// </summary>
        public static void RemoveServer_Intermec(string address)
        {
            Thread doRemoveServer = new Thread(DoRemoveServer_Intermec);
            doRemoveServer.Start(address);
        }

        // in some status messages SF51 devices still use an old firwmware version, so the normal disconnect will not work
        public static void RemoveServer_Intermec_SF51(string address)
        {
            // Same thread pattern as above, but runs the single old-style disconnect with no reply
            // check.
            Thread doRemoveServer = new Thread(DoRemoveServer_Intermec_SF51);
            doRemoveServer.Start(address);
        }
        // removes a SF51 device from the client list
        static void DoRemoveServer_Intermec_SF51(object addr)
        {
            // Sends SW_Disconnect_Old once, logs it, waits 500 ms without reading the buffer, and
            // then restores the standard handler.
            string address = addr as string;

            foreach (wclServer server in m_ServerList)
                if (server.Address == address)
                {
                    // redirect communicaion
                    RedirectData(server, false);

                    // send disconnect
                    server.Write(ISCP.SW_Disconnect_Old, (UInt32)ISCP.SW_Disconnect_Old.Length);
                    BTMain.WriteToLogFile(true, ISCP.SW_Disconnect_Old, ISCP.SW_Disconnect_Old.Length);
                    // .... the device should terminate the connection by itself, hopefully
                    Thread.Sleep(500);

                    // re-install standard data handler
                    RedirectData(server, true);
                }
        }
        #region "disconnect routine for PocketScan"
        public static void RemoveServer_Xenon_or_Granit(string address)
        {
            Thread doRemoveServer = new Thread(DoRemoveServer_Xenon_or_Granit);
            doRemoveServer.Start(address);
        }
        /// <summary>
        /// Each PullFwVersion method starts its query on a new thread and returns. The worker shows
        /// a modal result dialog on that thread.
        /// </summary>
        public static void PullFwVersion_Xenon_or_Granit(object address) 
        {
            Thread doPullFwVersion = new Thread(DoPullFwVersion_Xenon_or_Granit);
            doPullFwVersion.Start(address);
        }

        public static void PullFwVersion_SF61(object address)
        {
            Thread doPullFwVersion = new Thread(DoPullFwVersion_SF61);
            doPullFwVersion.Start(address);
        }

        public static void PullFwVersion_SF51(object address)
        {
            Thread doPullFwVersion = new Thread(DoPullFwVersion_SF51);
            doPullFwVersion.Start(address);
        }

        /// <summary>
        /// Sends the old-style version request and polls four times at 250 ms, about one second in
        /// total. A reply counts only when the buffer contains 83, 48, 196 and its last byte is 3.
        /// </summary>
        static void DoPullFwVersion_SF51(object addr) 
        {
            string address = addr as string;

            foreach (wclServer server in m_ServerList)
                if (server.Address == address)
                {
                    // redirect communicaion
                    RedirectData(server, false);

                    byte[] msg = ISCP.STR_FW_ver_Old;

                    // push 
                    server.Write(msg, (UInt32)msg.Length);
                    BTMain.WriteToLogFile(true, msg, msg.Length);
                    int j = 0;
                    // If no poll matches, the code falls through to restore the handler without
                    // showing a dialog.
                    while (j < 1000)
                    {
                        Thread.Sleep(250);
                        j += 250;
                        byte[] STR_Ok = new byte[] { 83, 48, 196 };
                        byte[] received = ProtocolBufferCopy();
                        if (ISCP.ByteContains(received, STR_Ok))
                            if (received[received.Length-1] == 3)
                            {
                                string versionString = "[could not interpret scanner response]";

                                // Zero bytes become spaces before decoding, so the text has no
                                // embedded NULs. ReplaceNonPrintableCharacters later handles the
                                // remaining control bytes.
                                for (int c = 0; c < received.Length; c++)
                                    if (received[c] == 0)
                                        received[c] = 32;

                                 // Drops 9 bytes from the front and 9 from the end of the whole
                                 // buffer. A 30-byte reply yields bytes 9 to 20, 12 characters.
                                 versionString = System.Text.Encoding.ASCII.GetString(received, 9, received.Length-18);

                                // clear up
                                RedirectData(server, true);

                                FormFwVersions subF = new FormFwVersions();
                                string replaced = ReplaceNonPrintableCharacters(versionString, ' ');

                                // The dialog shows the cleaned text in its original case; only the
                                // copy used for the image choice is upper-cased.
                                subF.textBoxVerString.Text = replaced;
                                replaced = replaced.ToUpper();

                                // SR61 seems to answer 02.00, SF51 answewrs 01.03, SR51 answers 
                                if (replaced.IndexOf("02.00") == 0) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_SR61B_GenI;
                                else if (replaced.IndexOf("01.03") == 0) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_SF51B;
                                else subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_unknown;

                                subF.textBoxBDA.Text = address.Replace("(", "").Replace(")", "");

                                // obviously "Application.UseWaitCursor = true" does not take effect...
                                Application.UseWaitCursor = false;

                                // ShowDialog blocks this worker thread until the dialog is closed;
                                // the return then skips any later server with the same address.
                                subF.ShowDialog();

                                return;
                            }
                    }
                    // no complete reply: re-install standard data handler
                    RedirectData(server, true);
                }
            // Reached when no server matched the address or the reply timed out, so the wait
            // cursor is cleared on those paths too.
            Application.UseWaitCursor = false;
        }
        /// <summary>
        /// Two requests share one redirect, version first and then battery, each polled five times
        /// at 100 ms. Each matched reply is answered with an LL_Ack frame. The dialog is shown on
        /// the first matching server even when neither reply arrived, using the default texts.
        /// </summary>
        static void DoPullFwVersion_SF61(object addr) 
        {
            string address = addr as string;

            foreach (wclServer server in m_ServerList)
                if (server.Address == address)
                {
                    // redirect communicaion
                    RedirectData(server, false);

                    string fwVersionAndProducTypeString = "[could not interpret scanner response]";
                    string BatteryLevelString = "-";
                    int batterylevel = 0;

                    byte[] command = ISCP.BuildFrameHL(ISCP.STR_FW_ver, 0, true);

                    BTMain.WriteToLogFile(true, command, command.Length);

                    // Cleared before the write, so only bytes arriving from here on, the reply
                    // among them, can satisfy the match.
                    lock (m_ProtocolBuffer) { m_ProtocolBuffer.Clear(); }
                    // push 
                    server.Write(command, (UInt32)command.Length);
                        // Worst case is five polls, about half a second; a match acks and breaks
                        // out early.
                        int j = 0;
                       // receive response
                        while (j < 500)
                        {
                            Thread.Sleep(100);
                            j += 100;
                            byte[] STR_Ok = new byte[]{83,48,196};
                            byte[] received = ProtocolBufferCopy();
                            // The version reply must contain 83, 48, 196 and end with byte 3, just
                            // as in the old-style query above.
                            if (ISCP.ByteContains(received, STR_Ok) &&
                                received[received.Length - 1] == 3)
                            {
                                // must acknowledge before it gets more messages
                                byte[] ack = ISCP.BuildFrameLL(ISCP.LL_Ack);

                                server.Write(ack, (UInt32)ack.Length);

                                // offset > 0 rejects a match at index 0, so a reply that starts
                                // with the pattern keeps the default text.
                                int offset = SearchP(received, STR_Ok);
                                // Takes bytes from index 12, leaving out 12 leading and 4 trailing
                                // bytes. A 40-byte reply gives 24 characters from indexes 12 to
                                // 35.
                                if (offset > 0 && received.Length > (12 + 8))
                                        fwVersionAndProducTypeString = System.Text.Encoding.ASCII.GetString(received, 12, received.Length - 16);

                                // Cleared here so the battery poll below only sees new bytes. If
                                // no version reply matched, this does not run and the old bytes
                                // stay in the buffer for the battery poll.
                                lock (m_ProtocolBuffer) { m_ProtocolBuffer.Clear(); }
                                break;
                            }
                    }
                    // when done, pull batter status
                    command = ISCP.BuildFrameHL(ISCP.STR_FW_batt, 0, true);
                    BTMain.WriteToLogFile(true, command, command.Length);

                    // push 
                    server.Write(command, (UInt32)command.Length);
                        // The counter is reused; the battery request gets its own five polls at
                        // 100 ms.
                        j = 0;
                        // receive response
                        while (j < 500)
                        {
                            Thread.Sleep(100);
                            j += 100;
                            byte[] STR_Ok = new byte[] { 83, 48, 66 };
                            // Reset on every poll, so a timed-out battery query ends with this
                            // text. Only a parsed level replaces it.
                            BatteryLevelString = "[not supported]";

                            byte[] received = ProtocolBufferCopy();
                            if (ISCP.ByteContains(received, STR_Ok) && received.Length > 9 &&
                                received[received.Length - 1] == 3)
                            {
                                // must acknowledge before it gets more messages
                                byte[] ack = ISCP.BuildFrameLL(ISCP.LL_Ack);

                                server.Write(ack, (UInt32)ack.Length);

                                int offset = SearchP(received, STR_Ok);
                                if (offset > 0 && received.Length > 10)
                                {
                                    // The level is the raw byte at index 10, read only when the
                                    // battery pattern sits past offset 0 and the reply has more
                                    // than 10 bytes. For example, byte 57 gives "57 %".
                                    batterylevel = received[10];
                                    BatteryLevelString = batterylevel.ToString() + " %";
                                    break;
                                }
                               
                            }
                        }

                        // clear up
                    RedirectData(server, true);

                        FormFwVersions subF = new FormFwVersions();

                        string replaced = ReplaceNonPrintableCharacters(fwVersionAndProducTypeString, ' ');
                        subF.textBoxVerString.Text = "Sub system versions:\r\n" + replaced;
                        subF.textBoxBatteryChargeState.Text = BatteryLevelString;
                        if (BatteryLevelString != "-")
                        {
                            subF.label4.Visible = true;
                            subF.textBoxBatteryChargeState.Visible = true;
                            subF.label5.Visible = true;
                            subF.label6.Visible = true;
                            subF.progressBar1.Visible = true;
                            subF.progressBar1.Minimum = 0;
                            subF.progressBar1.Maximum = 100;
                            subF.progressBar1.Value = batterylevel;
                            // Colour bands: below 15 red, 15 to 74 orange, 75 and above green. A
                            // level of 57 shows an orange bar.
                            if (batterylevel < 15) subF.progressBar1.ForeColor = Color.Red;
                            else if (batterylevel >= 15 && batterylevel < 75) subF.progressBar1.ForeColor = Color.Orange;
                            else subF.progressBar1.ForeColor = Color.FromArgb(0, 192, 0);
                        }

                        replaced = replaced.ToUpper();

                        // Checks the upper-cased version text in order SF61, SR61, SG20; the first
                        // substring found picks the image.
                        if (replaced.IndexOf("SF61") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_SF61B;
                        else if (replaced.IndexOf("SR61") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_SR61B;
                        else if (replaced.IndexOf("SG20") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_SG20B;
                        else subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_unknown;

                        subF.textBoxBDA.Text = address.Replace("(", "").Replace(")", "");

                        // obviously "Application.UseWaitCursor = true" does not take effect...
                        Application.UseWaitCursor = false;

                        subF.ShowDialog();

                        return;
                }
            Application.UseWaitCursor = false;
        }

        // search for first instancse if byte pattern in data array, return offset (or -1 if not found)
        private static int SearchP(byte[] src, byte[] pattern)
        {
            // Counts the start positions where the whole pattern still fits. If the source is
            // shorter than the pattern, the loop never runs and the method returns -1.
            int maxFirstCharSlot = src.Length - pattern.Length + 1;
            for (int i = 0; i < maxFirstCharSlot; i++)
            {
                if (src[i] != pattern[0])            // compare only first byte
                    continue;
                
                // found a match on first byte, now try to match rest of the pattern
                int j = pattern.Length - 1;
                // Compares the rest of the pattern from its last byte backwards; j reaches 0 only
                // if every byte matched. For src {1, 83, 48, 196, 3} and pattern {83, 48, 196}, i
                // = 1 matches src[3] and src[2] and returns 1.
                for (; j >= 1 && src[i + j] == pattern[j]; j--)
                {
                }
                if (j == 0) return i;
            }
            return -1;
        }
        /// <summary>
        /// Sends the revision query and polls twice, one second apart. It accepts the buffer once
        /// it contains the REVINF bytes, then decodes the whole buffer as the version text and
        /// picks an image from it.
        /// </summary>
        static void DoPullFwVersion_Xenon_or_Granit(object addr) 
        {
            string address = addr as string;

            foreach (wclServer server in m_ServerList)
                if (server.Address == address)
                {
                    // redirect communicaion
                    RedirectData(server, false);

                    byte[] msg = new byte[] {22, 77, 13, 82, 69, 86, 73, 78, 70, 46}; // 22 M CR REVINF .
                    
                    // push 
                    server.Write(msg, (UInt32)msg.Length);
                    BTMain.WriteToLogFile(true, msg, msg.Length);
                    int j = 0;
                    // Two polls only, so the reply must arrive within about two seconds.
                    while (j < 2000)
                    {
                        Thread.Sleep(1000);
                        j += 1000;
                        byte[] REVINF = new byte[] { 82, 69, 86, 73, 78, 70};
                        byte[] received = ProtocolBufferCopy();
                        if (ISCP.ByteContains(received, REVINF))
                        {
                            // The whole buffer is decoded, including the echoed query, which is
                            // why that text is stripped two lines later.
                            string versionString = System.Text.Encoding.ASCII.GetString(received);

                            // clear up
                            RedirectData(server, true);

                            FormFwVersions subF = new FormFwVersions();
                            string replaced = ReplaceNonPrintableCharacters(versionString, ' ');

                            replaced = replaced.Replace("REVINF .", "");
                            
                            subF.textBoxVerString.Text = replaced;
                            // Only this upper-cased copy is searched; the dialog keeps the
                            // mixed-case text set just above.
                            replaced = replaced.ToUpper();

                            // GRANIT Gen I
                             if (replaced.IndexOf("GRANIT") !=-1)
                            {
                                // Family names are checked first, then bare model numbers. Within
                                // a family, more specific tokens come first, so text containing
                                // 1902G_BF gets the _bf image rather than the plain 1902G one.
                                if (replaced.IndexOf("1280I") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Granit_1280i;
                                else if (replaced.IndexOf("191") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Granit_191Xi;
                                else if (replaced.IndexOf("198") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Granit_198Xi;
                                else subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Granit;
                            }
                             else if (replaced.IndexOf("XENON") != -1)
                            {
                                if (replaced.IndexOf("1902G_BF") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Xenon_1902g_bf;
                                else if (replaced.IndexOf("1902G") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Xenon_1902g;
                                else if (replaced.IndexOf("1902H") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Xenon_190Xh;
                                else if (replaced.IndexOf("XENON HC") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Xenon_190Xh;
                                else subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Xenon;
                            }
                             else if (replaced.IndexOf("VOYAGER") != -1)
                            {
                                if (replaced.IndexOf("1202G_BF") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Voyager_1202g_bf;
                                else if (replaced.IndexOf("1202G") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Voyager_1202g;
                                else if (replaced.IndexOf("120") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Voyager_120Xg;
                                else if (replaced.IndexOf("145") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Voyager_145Xg;
                                else if (replaced.IndexOf("1602G") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Voyager_1602g;
                                else subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Voyager;
                            }
                             else if (replaced.IndexOf("SF61") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_SF61B;
                             else if (replaced.IndexOf("SG20") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_SG20B;
                             else if (replaced.IndexOf("SR61") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_SR61B;
                             else if (replaced.IndexOf("1911") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Granit_191Xi;
                             else if (replaced.IndexOf("1981") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Granit_198Xi;
                             else if (replaced.IndexOf("1902") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Xenon;
                             else if (replaced.IndexOf("1452") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_Voyager;
                             else if (replaced.IndexOf("8670") != -1) subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_8670;
                            else subF.pictureBoxDeviceImg.Image = Properties.Resources.scanner_type_unknown;

                            subF.textBoxBDA.Text = address.Replace("(", "").Replace(")", "");

                            // obviously "Application.UseWaitCursor = true" does not take effect...
                            Application.UseWaitCursor = false;

                            subF.ShowDialog();

                            return;
                        }
                    }
                    // no REVINF reply: clear up
                    RedirectData(server, true);
                }
                Application.UseWaitCursor = false;
        }
        /// <summary>
        /// Builds one menu command for every server with the given address: header, then the
        /// optional configuration list plus ';', then a fixed command text and '.'. It then waits
        /// for the matching reply.
        /// </summary>
        static void DoRemoveServer_Xenon_or_Granit(object addr) 
        {
           string address = addr as string;
            byte[] M13; 
            Int32 cmdListLength;

            foreach (wclServer server in m_ServerList)
                if (server.Address == address.ToString())
                {
                    // redirect communicaion
                    RedirectData(server, false);

                    cmdListLength = BTMain.EZConfigCmdList.Length;
                    // The size is 3 + n + 1 + 15 with a list of n bytes, or 18 without one. For n
                    // = 5 the array has 24 bytes: the list fills indexes 3–7 and ';' sits at 8.
                    if (cmdListLength > 0) M13 = new byte[3 + cmdListLength + 1 + 15];
                    else M13 = new byte[3 + 15];
                   
                    // 22 M CR 
                    M13[0] = 22; M13[1] = 77; M13[2] = 13;

                    if (cmdListLength > 0)
                    {
                        for (int i = 0; i < cmdListLength; i++)
                            M13[3 + i] = Encoding.ASCII.GetBytes(BTMain.EZConfigCmdList)[i];
                        // append ';' at the end
                        M13[3 + cmdListLength] = 59;
                        // The count now covers the ';', so the fixed text starts right after it.
                        // With n = 5 the text fills indexes 9–22 and '.' lands at 23, the last
                        // slot.
                        cmdListLength += 1;
                    }

                    // BT_DNG1;BT_RMV
                    M13[3 + cmdListLength + 0] = 66;
                    M13[3 + cmdListLength + 1] = 84;
                    M13[3 + cmdListLength + 2] = 95;
                    M13[3 + cmdListLength + 3] = 68;
                    M13[3 + cmdListLength + 4] = 78;
                    M13[3 + cmdListLength + 5] = 71;
                    M13[3 + cmdListLength + 6] = 49;
                    M13[3 + cmdListLength + 7] = 59;
                    M13[3 + cmdListLength + 8] = 66;
                    M13[3 + cmdListLength + 9] = 84;
                    M13[3 + cmdListLength + 10] = 95;
                    M13[3 + cmdListLength + 11] = 82;
                    M13[3 + cmdListLength + 12] = 77;
                    M13[3 + cmdListLength + 13] = 86; 

                    // ...  .
                    M13[3 + cmdListLength + 14] = 46; 

                    // push 
                    server.Write(M13, (UInt32)M13.Length);
                    BTMain.WriteToLogFileAsPlainText("pushing misc. menu commands to BDA "+
                        address.ToString().Replace("(","").Replace(")","")+
                        " (Host as Server)");
                    BTMain.WriteToLogFile(true, M13, M13.Length);

                    // The expected reply has the bytes of the fixed text in M13, with byte 6
                    // inserted after each of its two ';'-separated parts, and ends with '.'.
                    byte[] ok = new byte[] { 66, 84, 95, 68, 78, 71, 49, 6, 59, 66, 84, 95, 82, 77, 86, 6, 46 };

                    int j = 0;
                    // With <= the loop runs for j = 0, 1000 and 2000, so there are three
                    // one-second polls, about three seconds.
                    while (j <= 2000)
                    {
                        Thread.Sleep(1000);
                        j += 1000;
                        if (ISCP.ByteContains(ProtocolBufferCopy(), ok))
                        {
                            // clean up
                            RedirectData(server, true);
                            return;
                        }
                    }
                     // clean up
                    RedirectData(server, true);
                }
        }

        /// <summary>
        /// Tries sequence values 0 to 7 in turn, each time sending a disconnect frame and polling
        /// five times at 100 ms for a Result_Ok frame with the same sequence. The first match is
        /// acked and ends the routine. If all eight tries fail, taking about four seconds, it sends
        /// the old-style disconnect once.
        /// </summary>
        static void DoRemoveServer_Intermec(object addr)
        {
            string address = addr as string;
            
            foreach (wclServer server in m_ServerList)
                if (server.Address == address)
                {
                    // redirect communicaion
                    RedirectData(server, false);

                    // A byte counter stops at 8, so exactly eight sequence values are tried.
                    for (byte curSeq = 0; curSeq < 8; curSeq ++ )
                    {

                        byte[] disconnectFrame = ISCP.BuildFrameHL(ISCP.SW_Disconnect, curSeq, false);

                        BTMain.WriteToLogFileAsPlainText("disconnecting from BDA "+
                            address.ToString().Replace("(","").Replace(")","")+
                            " (Host as Server)");
                        BTMain.WriteToLogFile(true, disconnectFrame, disconnectFrame.Length);

                        // push 
                        server.Write(disconnectFrame, (UInt32)disconnectFrame.Length);

                        int j = 0;

                        while (j < 500)
                        {
                            Thread.Sleep(100);
                            j += 100;
                            // Both frame forms are rebuilt from the current sequence on each poll,
                            // and either one found in the buffer counts as the result.
                            byte[] expectedResultHL = ISCP.BuildFrameHL(ISCP.Result_Ok,curSeq, true);
                            byte[] expectedResultLL = ISCP.BuildFrameHL(ISCP.Result_Ok, curSeq, false);
                            byte[] received = ProtocolBufferCopy();
                            if (ISCP.ByteContains(received, expectedResultHL) ||
                                ISCP.ByteContains(received, expectedResultLL))
                            {
                                // must acknowledge before it gets more messages
                                byte[] ack = ISCP.BuildFrameLL(ISCP.LL_Ack);
                                server.Write(ack, (UInt32)ack.Length);
                                BTMain.WriteToLogFile(true, ack, ack.Length);

                                // clean up
                                RedirectData(server, true);
                                return;
                            }
                        }
                    }
                    // on SR61 devices the disconnect implementation is different
                    // arriving here means that no result code arrived from the scanner 
                    // retry with with OLD disconnect event
                    server.Write(ISCP.SW_Disconnect_Old, (UInt32)ISCP.SW_Disconnect_Old.Length);
                    // The fallback is not checked for a reply; the 500 ms sleep is the only wait
                    // before the handler is restored.
                    BTMain.WriteToLogFile(true, ISCP.SW_Disconnect_Old, ISCP.SW_Disconnect_Old.Length);
                    // .... the device should terminate the connection by itself, hopefully
                    Thread.Sleep(500);
                    // clean up
                    RedirectData(server, true);
                }
        }

        #endregion

        #endregion

        /// <summary>
        /// Every exchange calls this with false before writing and with true on each exit path.
        /// Calls must pair up: an extra true adds wclServer_OnData a second time, and a missing
        /// true leaves the server's data out of DataReceivedTrigger.
        /// </summary>
        static void RedirectData(wclServer server, bool tostandard)
        {
            // Cleared in both directions, so an exchange never starts with, or leaves behind,
            // bytes from an earlier one.
            lock (m_ProtocolBuffer) { m_ProtocolBuffer.Clear(); }
            if (tostandard)
            {
                server.OnData += new wclDataEventHandler(wclServer_OnData);
                server.OnData -= new wclDataEventHandler(ProtocolOnDataGesture);
            }
            else
            {
                server.OnData -= new wclDataEventHandler(wclServer_OnData);
                server.OnData += new wclDataEventHandler(ProtocolOnDataGesture);
            }
        }

        /// <summary>
        /// Data handler while redirected: appends each chunk to the shared buffer in arrival order,
        /// then logs it.
        /// </summary>
        static void ProtocolOnDataGesture(object sender, wclDataEventArgs e)
        {
            lock (m_ProtocolBuffer) { m_ProtocolBuffer.AddRange(e.Data); }
            // Logged with false, while the frames sent in the exchanges above are logged with
            // true.
            BTMain.WriteToLogFile(false, e.Data, e.Data.Length);
        }

        /// <summary>
        /// A copy of the shared buffer, taken under its lock while the data event thread may be
        /// filling it. Each poll reads one copy, so its tests and its reads agree.
        /// </summary>
        static byte[] ProtocolBufferCopy()
        {
            lock (m_ProtocolBuffer) { return m_ProtocolBuffer.ToArray(); }
        }

        /// <summary>
        /// Replaces characters with codes below 32 by replaceWith, except line feed and carriage
        /// return, which are kept so multi-line replies keep their line breaks. For example,
        /// "A\0B\r\n" becomes "A B\r\n".
        /// </summary>
        static string ReplaceNonPrintableCharacters(string s, char replaceWith)
        {
            StringBuilder sb1 = new StringBuilder(); 
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                byte b = (byte)c;

                // The comparison uses the char cast to byte, so only its low eight bits are
                // tested.
                if (b < 32 && 
                    b != '\n' &&
                    b != '\r')// Else set it
                {
                    sb1.Append(replaceWith);
                }
                else
                {
                   sb1.Append(c); // Preserve current value
                }
            }
            return sb1.ToString();
        }
    }
}
