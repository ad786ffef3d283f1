using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using wcl;
using System.Threading;
using System.Windows.Forms;
using DraneBex.Properties;

namespace DraneBex
{
    /// <summary>
    /// Handles all connection interfaces while the host is acting as a "Client"
    /// </summary>
    static class BTClients
    {
        #region Public methods

        /// <summary>
        /// returns list of currently connected devices
        /// </summary>
        /// <returns></returns>
        public static List<BTDevice> GetBTDevices()
        {
            List<BTDevice> btDeviceList = new List<BTDevice>();
            wclBluetoothDevice wclDevice;
            string deviceName;
            BTDevStatus status;

            // iterate through connected bluetooth devices (client)
            foreach (wclClient client in m_ClientList)
            {
                wclDevice = new wclBluetoothDevice();
                wclDevice.Address = client.BluetoothParams.Address;

                deviceName = "";
                // Without a selected radio, the name stays empty and no lookup error is reported.
                if (BTMain.SelectedRadio != null)
                {
                    BTEvents.ErrorTrigger("Get name error", wclDevice.GetName(BTMain.SelectedRadio, ref deviceName), true);
                }
                // Any state other than connected, including connecting, is reported as
                // Disconnected.
                status = BTDevStatus.Disconnected;
                if (client.State == wclClientState.csConnected)
                {
                    status = BTDevStatus.Connected;
                }
                btDeviceList.Add(new BTDevice(deviceName, client.BluetoothParams.Address, BTConnectionType.Client, status));
            }
            return btDeviceList;
        }

        /// <summary>
        /// Invokes client connect to selected target
        /// </summary>
        /// <param name="Address"></param>
        /// <returns></returns>
        public static bool AddClient(string Address)
        {
            if (!BTFilter.IsAllowed(Address))
            {
                return false;
            }
            foreach (wclClient client in m_ClientList)
            {
                if (client.BluetoothParams.Address == Address)
                {
                    return false;
                }
            }
            wclClient wclClient = new wclClient();
            InitClientParams(wclClient, Address);
            // The client is listed before Connect and stays listed if Connect fails, so
            // RetryConnect and the OnConnect retry path can still reach it. A duplicate or
            // filtered address returns false without creating a client.
            m_ClientList.Add(wclClient);
            int retcode = wclClient.Connect();
            if (retcode != wclErrors.WCL_E_SUCCESS)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// disposes and removes the client connected to the given address
        /// </summary>
        /// <param name="bda"></param>
        /// <returns></returns>
        public static bool RemoveClient(string bda)
        {
            string logLine = "";
            for (int i = 0; i < m_ClientList.Count; i++)
            {
                if (m_ClientList[i].BluetoothParams.Address == bda)
                {
                    // Only the first entry with this address is removed, and the method returns
                    // right after it.
                    m_ClientList[i].Dispose();
                    m_ClientList.Remove(m_ClientList[i]);
                    // Parentheses are stripped for the log only.
                    logLine = "disconnecting from BDA " + bda.Replace(")", "").Replace("(", "") + " (Host as Client)";
                    BTMain.WriteToLogFileAsPlainText(logLine);
                    BTEvents.UpdateDeviceListTrigger();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses ISCP to pull either a 301 FW log or a Atom FW log from Granit/Xenon/Voyager/FTS
        /// </summary>
        /// <param name="address"></param>
        public static void PullFwVersion_Xenon_or_Granit(object address)
        {
            // The worker is a foreground thread, so the process stays alive until it ends,
            // including while its dialog is open. The address must be a string in the stored form,
            // with parentheses, or no client matches.
            Thread t = new Thread(new ParameterizedThreadStart(DoPullFwVersion_Xenon_or_Granit));
            t.Start(address);
        }

        /// <summary>
        /// Uses ISCP to pull battery percentage and FW versions from an SF61B or a Vilib based Granit/Voyager/Xenon
        /// </summary>
        /// <param name="address"></param>
        public static void PullFwVersion_SF61(object address)
        {
            Thread t = new Thread(new ParameterizedThreadStart(DoPullFwVersion_SF61));
            t.Start(address);
        }

        /// <summary>
        /// Pulls the FW version from an SF51B
        /// </summary>
        /// <param name="address"></param>
        public static void PullFwVersion_SF51(object address)
        {
            Thread t = new Thread(new ParameterizedThreadStart(DoPullFwVersion_SF51));
            t.Start(address);
        }

        /// <summary>
        /// Threaded method to issue EZConfig commands to your device
        /// </summary>
        /// <param name="addr"></param>
        public static void PushEZConfigFile_Xenon_or_Granit(object addr)
        {
            // An empty command list sends nothing and shows no message.
            if (BTMain.EZConfigCmdList.Length == 0)
            {
                return;
            }

            string bdaFilter = addr as string;

            // Frame layout is three prefix bytes, the command text, then one terminator, hence
            // Length + 4. Example: a 7-character command gives 11 bytes, with the prefix at 0-2,
            // the command at 3-9 and the terminator at 10.
            byte[] sData = new byte[BTMain.EZConfigCmdList.Length + 4];

            // add the STX, 'M' and CR at the beginning
            sData[0] = 0x16;
            sData[1] = 0x4D;
            sData[2] = 0x0D;

            int i = 0;
            for (i = 0; i < BTMain.EZConfigCmdList.Length; i++)
            {
                // ASCII encoding gives one byte per char, with non-ASCII chars turned into '?', so
                // the byte count always matches the string length used to size the frame.
                sData[i + 3] = Encoding.ASCII.GetBytes(BTMain.EZConfigCmdList)[i];
            }

            // add the terminator at the end
            sData[BTMain.EZConfigCmdList.Length + 4 - 1] = 0x2E;

            byte[] positiveAck = new byte[] { 0x15 };

            foreach (wclClient client in m_ClientList)
            {
                // Here the caller passes the bare address, and it is wrapped in parentheses to
                // match the stored form. The other methods in this class compare the stored form
                // as passed. addr must be a string, or bdaFilter.ToString() throws.
                if (client.BluetoothParams.Address == "(" + bdaFilter.ToString() + ")")
                {
                    RedirectData(client, false);

                    // write out the bytes thru the client
                    client.Write(sData, (uint)sData.Length);
                    BTMain.WriteToLogFileAsPlainText("pushing EZConfig file (" + sData.Length.ToString() + " bytes) to BDA " + bdaFilter.Replace("(", "").Replace(")", "") + " (Host as Client)");
                    BTMain.WriteToLogFile(true, sData, sData.Length);

                    // monitor response to make sure we got a positive ack for each menu command
                    for (int t = 0; t < 2000; t += 1000)
                    {
                        Thread.Sleep(1000);
                        // The reply is judged after each 1 s poll, two polls at most. The push is
                        // reported as successful as soon as a poll finds a reply with no 0x15 byte
                        // in the buffer. The warning appears if no such reply comes on either poll.
                        byte[] received = ProtocolBufferCopy();
                        if (received.Length > 0 && ISCP.ByteContains(received, positiveAck) == false)
                        {
                            RedirectData(client, true);
                            MessageBox.Show("Your EZConfig settings were successfuly pushed to the scanner.", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                    }
                    RedirectData(client, true);
                    MessageBox.Show("At least one Menu command was not positively acknowledged by the scanner at Bluetooth address " + addr + "\n\nThis is usually an indication of an un-supported menu command for the scanner selected.\n\nTip: Enable logging (Tools>Options>Debug) then review log file for further details at protocol level.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Get the ACK BEL/Beep-on-BEL option to work in 300x mode
        /// </summary>
        /// <param name="addr"></param>
        public static void EnableBeepOnBel_Xenon_or_Granit(object address)
        {
            Thread t = new Thread(new ParameterizedThreadStart(DoEnableBeepOnBel_Xenon_or_Granit));
            t.Start(address);
        }

        private static void DoEnableBeepOnBel_Xenon_or_Granit(object addr)
        {
            string bdaFilter = addr as string;
            string bda;

            foreach (wclClient client in m_ClientList)
            {
                bda = client.BluetoothParams.Address;
                // Unlike the EZConfig push, the address is compared in the stored form as passed.
                if (bda == bdaFilter)
                {
                    // we'll just activate Beep-on-BEL and use it
                    RedirectData(client, false);
                    // The flag is global, not per device. Once it is set, later calls for any
                    // scanner skip the enable command and only echo BEL. It is set before the
                    // reply is known, so it stays set even if the scanner never answers.
                    if (BTMain.bBeepOnBell_Activated == false)
                    {
                        BTMain.bBeepOnBell_Activated = true;  

                        // we need to activate the option
                        byte[] bobOn = new byte[] { 0x16, 0x4D, 0x0D, 0x42, 0x45, 0x4C, 0x42, 0x45, 0x50, 0x31, 0x2E};// BELBEP1
                        BTMain.WriteToLogFile(true, bobOn, bobOn.Length);
                        client.Write(bobOn, (uint)bobOn.Length);

                        // now wait for scanner to respond positively in case we can act on the beep purely via DMDecoded (and not rename the barcode)
                        for (int t = 0; t < 2000; t += 500)
                        {
                            // Four polls of 500 ms. The loop ends early on the BELBEP echo, and no
                            // reply is treated the same as success.
                            Thread.Sleep(500);
                            byte[] responseP = new byte[] { 0x42, 0x45, 0x4C, 0x42, 0x45, 0x50 }; // BELBEP
                            if (ISCP.ByteContains(ProtocolBufferCopy(), responseP) == true)
                            {
                                break;
                            }
                        }
                    }
                    EchoBEL(client, addr);
                    RedirectData(client, true);
                }
            }
        }

        /// <summary>
        /// deals with only returning the BEL character after an application data has been received from the scanner. 
        /// Note that it is not intended to be a 100% reliable in any way ; this is only for basic operation of the app layer 
        /// </summary>
        /// <param name="client"></param>
        /// <param name="addr"></param>
        public static void EchoBEL(wclClient client, object addr)
        {
            // A delay of 0 switches the echo off entirely, and nothing is logged or sent.
            if (BTMain.iBeepOnBellDelayValue == 0)
            {
                return;
            }

            byte[] beep = new byte[]{0x07}; //7 decimal
            BTMain.WriteToLogFile(true, beep, beep.Length);
            // Blocks the calling thread for the configured delay, in milliseconds, before the byte
            // is written.
            Thread.Sleep((int)BTMain.iBeepOnBellDelayValue);
            client.Write(beep, (uint)beep.Length);
        }

        /// <summary>
        /// Get the ACK BEL/Beep-on-BEL option to work in SF61B mode
        /// </summary>
        /// <param name="addr"></param>
        public static void EnableBeepOnBel_SF61(object address)
        {
            Thread t = new Thread(new ParameterizedThreadStart(DoEnableBeepOnBel_SF61));
            t.Start(address);
        }

        private static void DoEnableBeepOnBel_SF61(object addr)
        {
        }

        /// <summary>
        /// Get the ACK BEL/Beep-on-BEL option to work in SF51B mode
        /// </summary>
        /// <param name="addr"></param>
        public static void EnableBeepOnBel_SF51(object address)
        {
            Thread t = new Thread(new ParameterizedThreadStart(DoEnableBeepOnBel_SF51));
            t.Start(address);
        }

        private static void DoEnableBeepOnBel_SF51(object addr)
        {
        }

        /// <summary>
        /// in the case of an SF51B, issue the 129.38 and co and present results in a simple popup.
        /// </summary>
        /// <param name="addr"></param>
        static private void DoPullFwVersion_SF51(object addr)
        {
            string bdaFilter = addr as string;

            // always ensure we only target the correct device
            foreach (wclClient client in m_ClientList)
            {
                if (client.BluetoothParams.Address == bdaFilter)
                {
                    // divert data flow to the protocol layer : this will suspend the sending of scanned data as scancode events
                    RedirectData(client, false);

                    byte[] ackArray = ISCP.STR_FW_ver_Old;
                    BTMain.WriteToLogFile(true, ackArray, ackArray.Length);
                    client.Write(ackArray, (uint)ackArray.Length);

                    // now wait for scanner to respond,  if no response, ignore
                    for (int t = 0; t < 1000; t += 250)
                    {
                        // Four polls of 250 ms, 1 s in all. The buffer is parsed only once the
                        // marker is present and the last byte is 0x03.
                        Thread.Sleep(250);
                        // response begins with 'S' '0' '<char 196>'
                        byte[] responseP = new byte[] { 0x53, 0x30, 0xC4 };// S0<0xC4 decimal 196>
                        byte[] received = ProtocolBufferCopy();
                        if (ISCP.ByteContains(received, responseP) == true)
                        {
                            if (received[received.Length-1] == 0x03)
                            {
                                string data = "[could not interpret scanner response]";
                                for (int b = 0; b < received.Length ; b++)
                                {
                                    if (received[b] == 0x00)
                                    {
                                        received[b] = 0x20;
                                    }
                                }
                                // Drops 9 bytes at each end. Example: a 40-byte reply yields the
                                // 22 characters at offsets 9-30.
                                data = System.Text.Encoding.ASCII.GetString(received, 9, received.Length - 18);

                                // Restored before the dialog, so scans flow to DataReceived again
                                // while it is open.
                                RedirectData(client, true);

                                // now pop up results
                                FormFwVersions formV = new FormFwVersions();
                                string s = ReplaceNonPrintableCharacters(data,' ');
                                formV.textBoxVerString.Text = s;
                                s = s.ToUpper();

                                if (s.IndexOf("02.00") == 0)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_SR61B_GenI;
                                }
                                else if (s.IndexOf("01.03") == 0)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_SF51B;
                                }
                                else
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_unknown;
                                }
                                
                                formV.textBoxBDA.Text = addr.ToString().Replace("(","").Replace(")","");

                                // The battery widgets are shown, but nothing in this method sets a
                                // value for them.
                                formV.label4.Visible = true;
                                formV.textBoxBatteryChargeState.Visible = true;
                                formV.label5.Visible = true;
                                formV.label6.Visible = true;
                                formV.progressBar1.Visible = true;

                                // default cursor = Windows arrow
                                Application.UseWaitCursor = false;

                                formV.ShowDialog();
                                return;
                            }
                        }
                    }
                    // no complete answer: scanned data go to DataReceived again
                    RedirectData(client, true);
                }
            }
            // we return here if there is no answer instead of ignoring
            
            // default cursor = Windows arrow
            Application.UseWaitCursor = false;
        }

        /// <summary>
        /// in the case of an SF61B, issue the full sequence of commands in the correct sequence : ISCP ACK is required to proceed with each subsequent command
        /// </summary>
        /// <param name="addr"></param>
        private static void DoPullFwVersion_SF61(object addr)
        {
            string bdaFilter = addr as string;

            // always ensure we only target the correct device
            foreach (wclClient client in m_ClientList)
            {
                if (client.BluetoothParams.Address == bdaFilter)
                {
                    // divert data flow to the protocol layer : this will suspend the sending of scanned data as scancode events
                    RedirectData(client, false);

                    string data = "[could not interpret scanner response]";
                    string batteryText = "-";
                    int batteryLevel = 0;

                    // 1- pull FW version and check for positive ACK
                    byte[] ackArray = ISCP.BuildFrameHL(ISCP.STR_FW_ver, 0x00, true);
                    BTMain.WriteToLogFile(true, ackArray, ackArray.Length);
                    // Emptied before the write, so a quick reply is kept.
                    lock (m_ProtocolBuffer) { m_ProtocolBuffer.Clear(); }
                    client.Write(ackArray, (uint)ackArray.Length);

                    // now wait for scanner to respond positive ack, if no response, ignore
                    for (int t = 0; t < 500; t += 100)
                    {
                        Thread.Sleep(100);

                        byte[] responsePositiveAck = new byte[] { 0x53, 0x30, 0xC4 }; //[02][S0][C4][data...][03] ideally we should also check for the 0x18 index of the NEW command exchange pattern which is of no interest here
                        // A reply counts only when the marker is present and the last buffered
                        // byte is 0x03. A frame still arriving is polled again on the next 100 ms
                        // tick, five ticks or 0.5 s in all.
                        byte[] received = ProtocolBufferCopy();
                        if (ISCP.ByteContains(received, responsePositiveAck) == true && received[received.Length - 1] == 0x03)
                        {
                            // The reply frame is acknowledged before the next command is sent.
                            ackArray = ISCP.BuildFrameLL(ISCP.LL_Ack);
                            client.Write(ackArray, (uint)ackArray.Length);

                            int search = SearchP(received, responsePositiveAck);

                            // SearchP returns 0 for a match at the very start, which is treated
                            // here as not found, so the marker must have at least one byte ahead
                            // of it.
                            if (search > 0 && received.Length > 20) // HARDCODED AGAIN !! 
                            {
                                // Skips a 12-byte head and drops the last 4 bytes. Example: a
                                // 30-byte buffer yields the 14 characters at offsets 12-25. The
                                // length test above keeps the count at 5 or more.
                                data = System.Text.Encoding.ASCII.GetString(received, 12, received.Length - 16); //HARDCODED
                            }

                            // Emptied so the battery reply is searched in a fresh buffer.
                            lock (m_ProtocolBuffer) { m_ProtocolBuffer.Clear(); }
                            break;
                        }
                    }

                    // 2 - issue the second command - we can ignore the ACK - no need to wait
                    ackArray = ISCP.BuildFrameHL(ISCP.STR_FW_batt, 0x00, true);
                    BTMain.WriteToLogFile(true, ackArray, ackArray.Length);
                    client.Write(ackArray, (uint)ackArray.Length);

                    // now wait for scanner to respond positive ack, if no response, ignore
                    for (int t = 0; t < 500; t += 100)
                    {
                        Thread.Sleep(100);

                        byte[] responseP = new byte[] { 0x53, 0x30, 0x42 }; //[02][S0]['B'] //HARDCODED !!!
                        // This is set on every poll, so after the loop batteryText is never "-"
                        // and the battery widgets below are always shown. With no usable reply,
                        // batteryLevel stays 0 and the bar is red.
                        batteryText = "[not supported]";
                        byte[] received = ProtocolBufferCopy();
                        if (ISCP.ByteContains(received, responseP) == true  && received.Length > 9 && received[received.Length - 1] == 0x03)
                        {
                            // we sent the ack
                            ackArray = ISCP.BuildFrameLL(ISCP.LL_Ack);
                            client.Write(ackArray, (uint)ackArray.Length);

                            int search = SearchP(received, responseP);

                            if (search > 0 && received.Length > 10) // HARDCODED !!
                            {
                                // The battery level is the raw byte at offset 10, in the range
                                // 0-255. The bar value is clamped to 100, while the text shows the
                                // raw number.
                                batteryLevel = received[10];
                                batteryText = batteryLevel.ToString() + " %";
                                break;
                            }
                        }
                    }

                    RedirectData(client, true);

                    // now pop up results
                    FormFwVersions formV = new FormFwVersions();
                    string s = ReplaceNonPrintableCharacters(data, ' ');
                    formV.textBoxVerString.Text = "Sub system versions:\r\n"+s;
                    formV.textBoxBatteryChargeState.Text = batteryText;

                    if (batteryText != "-")
                    {
                        formV.label4.Visible = true;
                        formV.textBoxBatteryChargeState.Visible = true;
                        formV.label5.Visible = true;
                        formV.label6.Visible = true;
                        formV.progressBar1.Visible = true;
                        formV.progressBar1.Minimum = 0;
                        formV.progressBar1.Maximum = 100;
                        formV.progressBar1.Value = Math.Min(batteryLevel, 100);

                        // Thresholds are below 15 for red, 15-74 for orange, and 75 and above for
                        // green.
                        if (batteryLevel < 15)
                            formV.progressBar1.ForeColor = Color.Red;
                        else if (batteryLevel >= 15 && batteryLevel < 75)
                            formV.progressBar1.ForeColor = Color.Orange;
                        else
                            formV.progressBar1.ForeColor = Color.FromArgb(0, 192, 00);
                    }

                    s = s.ToUpper();
                    if (s.IndexOf("SF61") != -1)
                    {
                        formV.pictureBoxDeviceImg.Image = Resources.scanner_type_SF61B;
                    }
                    else if (s.IndexOf("SR61") != -1)
                    {
                        formV.pictureBoxDeviceImg.Image = Resources.scanner_type_SR61B;
                    }
                    else if (s.IndexOf("SG20") != -1)
                    {
                        formV.pictureBoxDeviceImg.Image = Resources.scanner_type_SG20B;
                    }
                    else
                    {
                        formV.pictureBoxDeviceImg.Image = Resources.scanner_type_unknown;
                    }

                    formV.textBoxBDA.Text = addr.ToString().Replace("(", "").Replace(")", "");


                    // default cursor = Windows link select arrow
                    Application.UseWaitCursor = false;

                    formV.ShowDialog();
                    return;
                }
            }
            // we return here if there is no answer instead of ignoring

            // default cursor = Windows arrow
            Application.UseWaitCursor = false;
        }

        /// <summary>
        /// generic function to search a byte[] inside another byte[]. Works like a string search blocking the pattern byte[] - so not a brute force per byte case
        /// </summary>
        /// <param name="src"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        internal static int SearchP(byte[] src, byte[] pattern)
        {
            // This is the number of start positions where the whole pattern still fits. It is zero
            // or negative when the pattern is longer than src, so the loop is skipped and -1 is
            // returned. Example: a 4-byte src and a 3-byte pattern give starts 0 and 1. An empty
            // pattern throws at pattern[0] when src is not empty.
            int maxFirstCharSlot = src.Length - pattern.Length + 1;
            int j;
            for (int i = 0; i < maxFirstCharSlot; i++)
            {
                if (src[i] != pattern[0]) // compare only first byte
                    continue;

                // found a match on first byte, now try to match rest of the pattern
                for (j = pattern.Length - 1; j >= 1 && src[i + j] == pattern[j]; j--) ;
                if (j == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Utility to pull the device's REVINF and P_INFO values and display them in a pop-up. This feature is only supported by Granit,Voyager and Xenon in 3xx mode.
        /// </summary>
        /// <param name="addr"></param>
        static private void DoPullFwVersion_Xenon_or_Granit(object addr)
        {
            string bdaFilter = addr as string;
            string versions = "";
            // always ensure we only target the correct device
            foreach (wclClient client in m_ClientList)
            {
                if (client.BluetoothParams.Address == bdaFilter)
                {
                    // divert data flow to the protocol layer : this will suspend the sending of scanned data as scancode events
                    RedirectData(client, false);

                    byte[] ackArray = new byte[] { 0x16, 0x4D, 0x0D, 0x52, 0x45, 0x56, 0x49, 0x4E, 0x46, 0x2E }; //[@MR<CR>REVINF.]
                    BTMain.WriteToLogFile(true, ackArray, ackArray.Length);
                    client.Write(ackArray, (uint)ackArray.Length);

                    // now wait for scanner to respond,  if no response, ignore
                    for (int t = 0; t < 2000; t += 1000)
                    {
                        // Two polls, 1 s apart. The first poll that finds REVINF ends the wait;
                        // otherwise the data feed is restored and no dialog is shown.
                        Thread.Sleep(1000);
                        byte[] response300 = new byte[] { 0x52, 0x45, 0x56, 0x49, 0x4E, 0x46 }; // REVINF<FOR 301 SCANNERS
                        byte[] received = ProtocolBufferCopy();
                        if (ISCP.ByteContains(received, response300) == true)
                        {
                            // The whole buffer is decoded, echo included, and bytes above 0x7F
                            // become '?'.
                            string data = System.Text.Encoding.ASCII.GetString(received);

                            // now pop up results
                            FormFwVersions formV = new FormFwVersions();
                            string S = ReplaceNonPrintableCharacters(data, ' ');
                            S = S.Replace("REVINF .", "");
                            versions = "REVINF:\r\n" + S;

                            S = S.ToUpper();
                            // These are substring tests on the upper-cased text. The first branch
                            // that matches picks the image, so longer model strings are tested
                            // before the ones they contain ("1902G_BF" before "1902G").
                            if (S.IndexOf("GRANIT") != -1)
                            {
                                if (S.IndexOf("1280I") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Granit_1280i;
                                }
                                else if (S.IndexOf("191") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Granit_191Xi;
                                }
                                else if (S.IndexOf("198") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Granit_198Xi;
                                }
                                else
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Granit;
                                }
                            }
                            else if (S.IndexOf("XENON") != -1)
                            {
                                if (S.IndexOf("1902G_BF") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Xenon_1902g_bf;
                                }
                                else if (S.IndexOf("1902G") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Xenon_1902g;
                                }
                                else if (S.IndexOf("1902H") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Xenon_190Xh;
                                }
                                else if (S.IndexOf("XENON HC") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Xenon_190Xh;
                                }
                                else
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Xenon;
                                }
                            }
                            else if (S.IndexOf("VOYAGER") != -1)
                            {
                                if (S.IndexOf("1202G_BF") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Voyager_1202g_bf;
                                }
                                else if (S.IndexOf("1202G") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Voyager_1202g;
                                }
                                else if (S.IndexOf("120") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Voyager_120Xg;
                                }
                                else if (S.IndexOf("145") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Voyager_145Xg;
                                }
                                else if (S.IndexOf("1602G") != -1)
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Voyager_1602g;
                                }
                                else
                                {
                                    formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Voyager;
                                }
                            }
                            else if (S.IndexOf("SF61") != -1)
                            {
                                formV.pictureBoxDeviceImg.Image = Resources.scanner_type_SF61B;
                            }
                            else if (S.IndexOf("SG20") != -1)
                            {
                                formV.pictureBoxDeviceImg.Image = Resources.scanner_type_SG20B;
                            }
                            else if (S.IndexOf("SR61") != -1)
                            {
                                formV.pictureBoxDeviceImg.Image = Resources.scanner_type_SR61B;
                            }
                            else if (S.IndexOf("1911") != -1)
                            {
                                formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Granit_191Xi;
                            }
                            else if (S.IndexOf("1981") != -1)
                            {
                                formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Granit_198Xi;
                            }
                            else if (S.IndexOf("1902") != -1)
                            {
                                formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Xenon;
                            }
                            else if (S.IndexOf("1452") != -1)
                            {
                                formV.pictureBoxDeviceImg.Image = Resources.scanner_type_Voyager;
                            }
                            else if (S.IndexOf("8670") != -1)
                            {
                                formV.pictureBoxDeviceImg.Image = Resources.scanner_type_8670;
                            }
                            else
                            {
                                formV.pictureBoxDeviceImg.Image = Resources.scanner_type_unknown;
                            }

                            formV.textBoxBDA.Text = addr.ToString().Replace("(", "").Replace(")", "");

                            // prep for the next phase

                            ackArray = new byte[] { 0x16, 0x4D, 0x0D, 0x50, 0x5F, 0x49, 0x4E, 0x46, 0x4F, 0x2E}; //[@MR<CR>P_INFO.]
                            BTMain.WriteToLogFile(true, ackArray, ackArray.Length);
                            // Cleared before sending so the REVINF reply still in the buffer
                            // cannot satisfy the ACK search for P_INFO.
                            lock (m_ProtocolBuffer) { m_ProtocolBuffer.Clear(); }
                            client.Write(ackArray, (uint)ackArray.Length);

                            // now wait for scanner to respond,  if no response, ignore
                            for (int t2 = 0; t2 < 2000; t2 += 1000)
                            {
                                Thread.Sleep(1000);
                                byte[] response300p = { 0x06, 0x2E};// <ACK>.
                                received = ProtocolBufferCopy();
                                if (ISCP.ByteContains(received, response300p)) // it's an ACK for .* command
                                {
                                    data = System.Text.Encoding.ASCII.GetString(received);
                                    S = ReplaceNonPrintableCharacters(data, ' ');
                                    S = S.Replace("P_INFO", "");
                                    S = S.Replace(" .", "");
                                    versions += "\r\nP_INFO:\r\n" + S;
                                    formV.textBoxVerString.Text = versions;

                                    // default cursor = Windows link select arrow
                                    Application.UseWaitCursor = false;

                                    // The dialog is modal on this worker thread, and the data feed
                                    // is restored only after it closes. While it is open, scans go
                                    // to the protocol buffer rather than to DataReceived.
                                    formV.ShowDialog();
                                    RedirectData(client, true);
                                    return;
                                }
                            }

                            // this branch is only used if only REVINF works, so start to display whatever we got after a timeout
                            formV.textBoxVerString.Text = versions;

                            // default cursor = Windows link select arrow
                            Application.UseWaitCursor = false;

                            formV.ShowDialog();
                            RedirectData(client, true);
                            return;
                        }
                    }


                    RedirectData(client, true);
                    // we return here if there is no answer instead of ignoring
                }
            }

            // default cursor = Windows link select arrow
            Application.UseWaitCursor = false;
        }

        public static void AckScan_Xenon_or_Granit(string bda)
        {
        }

        /// <summary>
        /// reloads clients with current settings
        /// </summary>
        public static void ReInit()
        {
            // Walks backwards because each pass removes entry i, and AddClient appends the
            // replacement at the end, beyond the indexes still to visit. Example with [A,B,C]:
            // after i=2 the list is [A,B,C'], after i=1 it is [A,C',B'], and after i=0 it is
            // [C',B',A']. Each original is replaced once and the order ends reversed. An address
            // that BTFilter now rejects is dropped, not re-added.
            for (int i = (m_ClientList.Count-1); i >= 0; i--)
            {
                string address = m_ClientList[i].BluetoothParams.Address;
                // Handlers are detached before Disconnect so the alert and auto-reconnect in
                // m_wclClient_OnDisconnect do not run for a client that is about to be replaced.
                m_ClientList[i].OnData -= new wclDataEventHandler(wclClient_OnData);
                m_ClientList[i].OnConnect -= new wclConnectEventHandler(m_wclClient_OnConnect);
                m_ClientList[i].OnDisconnect -= new EventHandler(m_wclClient_OnDisconnect);
                //disconnect client to ensure that Dispose does not fail
                m_ClientList[i].Disconnect();
                m_ClientList[i].Dispose();
                m_ClientList.Remove(m_ClientList[i]);
                AddClient(address);
            }
        }

        /// <summary>
        /// reconnects all active devices
        /// </summary>
        public static void RetryConnect()
        {
            for (int i = 0; i < m_ClientList.Count; i++)
            {
                // Any client not in the connected state, including one still connecting, gets
                // another Connect call.
                if (m_ClientList[i].State != wclClientState.csConnected)
                {
                    m_ClientList[i].Connect();
                }
            }
        }

        /// <summary>
        /// reinits the radio of all clients. Only called if multi-radio stack selected
        /// </summary>
        internal static void ReinitClientsRadio()
        {
            foreach (wclClient client in m_ClientList)
            {
                // Changes only the radio parameter; existing connections are not restarted here.
                client.BluetoothParams.Radio = BTMain.SelectedRadio;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// sets up the wcl component to connect the specified device handle
        /// </summary>
        /// <param name="client"></param>
        /// <param name="Address"></param>
        private static void InitClientParams(wclClient client, string Address)
        {
            client.BluetoothParams.Address = Address;
            client.BluetoothParams.Radio = BTMain.SelectedRadio;
            // Connects to the Serial Port profile service with authentication required. The three
            // handlers attached here are the ones ReInit detaches.
            client.BluetoothParams.Service = wclUUIDs.SerialPortServiceClass_UUID;
            client.BluetoothParams.Authentication = true;
            client.Transport = wclClientTransport.ctBluetooth;
            client.OnData += new wclDataEventHandler(wclClient_OnData);
            client.OnConnect += new wclConnectEventHandler(m_wclClient_OnConnect);
            client.OnDisconnect += new EventHandler(m_wclClient_OnDisconnect);
        }

        /// <summary>
        /// sends data to selected device
        /// </summary>
        /// <param name="Address"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        public static bool Write(string Address, byte[] Data)
        {
            foreach (wclClient client in m_ClientList)
            {
                // Only the first client with this address is used. Returns false if none matches
                // or the write fails.
                if (client.BluetoothParams.Address == Address)
                {
                    if (client.Write(Data, (uint)Data.Length) == wclErrors.WCL_E_SUCCESS)
                    {
                        return true;
                    }
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Event raised when client is disconnected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void m_wclClient_OnDisconnect(object sender, EventArgs e)
        {
            // client is null if the sender is not a wclClient, and the address lookup below then
            // throws.
            wclClient client = sender as wclClient;
            BTEvents.UpdateDeviceListTrigger();
            if (BTMain.bAlertIfConnectionIsLost)
            {
                string disconnectionWarning = "Lost radio connection to Bluetooth scanner" + System.Environment.NewLine;
                disconnectionWarning += "at MAC address " + client.BluetoothParams.Address.Replace("(", "").Replace(")", "");

                FormDisconnectionAlert formB = new FormDisconnectionAlert();
                formB.labelAlertMessage.Text = disconnectionWarning;
                formB.TopMost = true;
                // ShowDialog blocks this event thread until the alert is closed, so the
                // auto-reconnect below starts only after the user dismisses it.
                formB.ShowDialog();
            }
            if (BTMain.bAutoReconnect)
            {
                BTEvents.ErrorTrigger("Connect Error", client.Connect(), true);
            }
        }

        /// <summary>
        /// Event raised when client has connected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void m_wclClient_OnConnect(object sender, wclConnectEventArgs e)
        {
            wclClient client = sender as wclClient;
            // While stopping, connect results are ignored, including failures, so no retry or
            // pairing starts.
            if (BTMain.StopRequired)
            {
                return;
            }
            if (e.Error == wclErrors.WCL_E_SUCCESS)
            {
                BTEvents.UpdateDeviceListTrigger();
            }
            else
            {
                // During discovery, failed connects are neither paired nor retried.
                if (!BTDiscovery.DiscoveryStarted)
                {
                    bool isPaired = false;
                    int retCode = 0;
                    BTEvents.ErrorTrigger("OnConnect return error", e.Error, true);
                    wclBluetoothDevice device = new wclBluetoothDevice();
                    device.Address = client.BluetoothParams.Address;
                    // Only these two errors lead to unpairing a paired device. Every error then
                    // falls through to the pairing check below.
                    if (e.Error == wclErrors.WCL_E_UNABLE_CONNECT || e.Error == wclErrors.WCL_E_ACCESS_DENIED)
                    {
                        // this error can be returned if the device is already paired. Try to unpair the device.
                        if (BTMain.SelectedRadio != null)
                        {
                            retCode = device.GetPaired(BTMain.SelectedRadio, ref isPaired);
                        }
                        BTEvents.ErrorTrigger("Get pairing state error", retCode, true);
                        if (retCode == wclErrors.WCL_E_SUCCESS)
                        {
                            if (isPaired)
                            {
                                if (BTMain.SelectedRadio != null)
                                {
                                    BTEvents.ErrorTrigger("Unpair error", device.Unpair(BTMain.SelectedRadio), true);
                                }
                            }
                        }
                    }

                    // These are the defaults when no radio is selected: retCode is then not
                    // success and isPaired is true, so no pairing is attempted.
                    retCode = wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE;
                    isPaired = true;
                    if (BTMain.SelectedRadio != null)
                    {
                        retCode = device.GetPaired(BTMain.SelectedRadio, ref isPaired);
                    }
                    BTEvents.ErrorTrigger("Get parirng state error", retCode, true);
                    if (retCode == wclErrors.WCL_E_SUCCESS)
                    {
                        if (!isPaired)
                        {
                            // pair to the device
                            string Pin = null;
                            BTEvents.PinRequestTrigger(new BTDevice(device), ref Pin);

                            // The static slots hold only the latest request. The callback takes
                            // its delegate from AsyncState, so each EndInvoke still matches its
                            // own BeginInvoke.
                            m_Apc = new AsyncPairCaller(device.Pair);

                            try
                            {
                                if (BTMain.SelectedRadio != null)
                                {
                                    // Pairing runs on a thread-pool thread. The Connect below is
                                    // issued without waiting for it, and a failed attempt
                                    // re-enters this handler.
                                    m_AsyncPairResult = m_Apc.BeginInvoke(BTMain.SelectedRadio, Pin, new AsyncCallback(PairCallbackMethod), m_Apc);
                                }
                            }
                            catch (Exception ex)
                            {
                                BTEvents.ErrorTrigger("Exception on pairing request:" + ex.Message);
                            }
                        }
                    }

                    // Any error except an existing connection triggers another Connect. A device
                    // that keeps failing is retried for as long as these errors continue and
                    // discovery is not running.
                    if (e.Error != wclErrors.WCL_E_CONNECTION_EXISTS)
                    {
                        // Connect on a disposed client throws ObjectDisposedException; that case
                        // is ignored and ends the retries for that client.
                        try
                        {
                            BTEvents.ErrorTrigger("Connect Error", client.Connect(), true);
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }
                }
            }
        }

        delegate int AsyncPairCaller(wclBluetoothRadio radio, string pin);
        static AsyncPairCaller m_Apc;
        static IAsyncResult m_AsyncPairResult;

        private static void PairCallbackMethod(IAsyncResult ar)
        {
            AsyncPairCaller caller = (AsyncPairCaller)ar.AsyncState;
            // EndInvoke returns the result code of Pair and rethrows any exception Pair threw;
            // this runs on the pool thread.
            int result = caller.EndInvoke(ar);
            BTEvents.ErrorTrigger("Sync pairing Error", result, true);
        }

        /// <summary>
        /// to scan explicit barcodes, redirect the raw data feed from the reader until done, then go back to standard DMDecoded output
        /// </summary>
        /// <param name="client"></param>
        /// <param name="tostandard"></param>
        private static void RedirectData(wclClient client, bool tostandard)
        {
            // Every switch empties the shared buffer, so a reply is only searched among bytes that
            // arrive after the switch. Data goes either to the scancode path or to the protocol
            // buffer, never both. Removing a handler that is not attached does nothing. Two
            // 'false' calls in a row attach ProtocolOnDataGesture twice, and each chunk is then
            // buffered twice, so each 'false' call needs its 'true' call before the next one.
            lock (m_ProtocolBuffer) { m_ProtocolBuffer.Clear(); }
            if (tostandard == true)
            {
                client.OnData += new wclDataEventHandler(wclClient_OnData);
                client.OnData -= new wclDataEventHandler(ProtocolOnDataGesture);
            }
            else
            {
                client.OnData -= new wclDataEventHandler(wclClient_OnData);
                client.OnData += new wclDataEventHandler(ProtocolOnDataGesture);
            }
        }

        /// <summary>
        /// buffers incoming data
        /// </summary>
        private static List<byte> m_ProtocolBuffer = new List<byte>();

        /// <summary>
        /// sends the data we want to investigate to the local buffer
        /// </summary>
        private static void ProtocolOnDataGesture(object sender, wclDataEventArgs e)
        {
            // One buffer serves every client: whichever client is redirected fills it, and it
            // grows until RedirectData or a caller clears it. Readers poll it through
            // ProtocolBufferCopy(), which takes a copy at that moment. Every access locks it.
            lock (m_ProtocolBuffer) { m_ProtocolBuffer.AddRange(e.Data); }

            BTMain.WriteToLogFile(false, e.Data, e.Data.Length);
        }

        /// <summary>
        /// A copy of the shared buffer, taken under its lock while the data event thread may be
        /// filling it. Each poll reads one copy, so its tests and its reads agree.
        /// </summary>
        private static byte[] ProtocolBufferCopy()
        {
            lock (m_ProtocolBuffer) { return m_ProtocolBuffer.ToArray(); }
        }

        private static string ReplaceNonPrintableCharacters(string s, char replaceWith)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < s.Length; i++)
            {
                char currentChar = s[i];
                byte b = (byte)currentChar;
                if (b < 32 && b != 13 && b != 10) // no filtering for newlines and carriage returns
                {
                    sb.Append(replaceWith);
                }
                else
                {
                    sb.Append(currentChar);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Event raised when data are recieved
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void wclClient_OnData(object sender, wclDataEventArgs e)
        {
            wclClient client = sender as wclClient;
            wclBluetoothDevice device = new wclBluetoothDevice();
            device.Address = client.BluetoothParams.Address;

            string ptl = "Received data (shown below in hex) from BDA " + device.Address.Replace(")", "").Replace("(", "") + " (Host as Client)";
            BTMain.WriteToLogFileAsPlainText(ptl);

            BTMain.WriteToLogFile(false, e.Data, e.Data.Length);
            // The device passed to DataReceived is built from the address only, with no name
            // lookup.
            BTEvents.DataReceivedTrigger(new BTDevice(device), e.Data);
        }
        #endregion

        #region Private members

        /// <summary>
        /// list of active clients
        /// </summary>
        private static List<wclClient> m_ClientList = new List<wclClient>();
        #endregion
    }
}
