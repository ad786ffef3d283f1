/*
 * Keeps a static list of outgoing serial-port Bluetooth client connections, one per remote
 * address, and exposes them to BTMain as BTDevice records. AddClient configures a wclClient
 * against the currently selected radio, wires three event handlers and then connects. ReInit and
 * ReinitClientsRadio rebuild or retarget that list when the stack or radio changes. The
 * OnDisconnect handler reconnects straight away. On a failed connect, the OnConnect handler may
 * unpair, ask for a PIN, start an asynchronous pair and reconnect. Received data is forwarded
 * through BTEvents, tagged with the sender's address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using wcl;
using System.Threading;

namespace DraneBex
{
    static class BTClients
    {
        /// <summary>
        /// Builds a fresh snapshot on each call. For every client it asks the selected radio for
        /// the remote name, leaving the name empty when no radio is selected. Only csConnected maps
        /// to Connected; every other client state is reported as Disconnected.
        /// </summary>
        public static List<BTDevice> GetBTDevices()
        {
            List<BTDevice> devList = new List<BTDevice>();
            foreach(wclClient client in m_ClientList)
            {
                wclBluetoothDevice dev = new wclBluetoothDevice();
                dev.Address = client.BluetoothParams.Address;
                string name = "";
                if (BTMain.SelectedRadio != null)
                {
                    // A failed name lookup is reported through ErrorTrigger, but the device is
                    // still listed with whatever name the call left.
                    BTEvents.ErrorTrigger("Get name error",
                        dev.GetName(BTMain.SelectedRadio, ref name), true);
                }
                BTDevStatus stat = BTDevStatus.Disconnected;
                if (client.State == wclClientState.csConnected)
                {
                    stat = BTDevStatus.Connected;
                }
                dev.Address = client.BluetoothParams.Address;
                devList.Add(new BTDevice(name, client.BluetoothParams.Address, 
                                    BTConnectionType.Client, stat));
            }

            return devList;
        }

        //Add client
        public static bool AddClient(string Address)
        {
            // An address rejected by BTFilter, or one that already has a client, returns false
            // without creating anything, so each address holds at most one client.
            if (!BTFilter.IsAllowed(Address))
            {
                return false;
            }

            foreach (wclClient cl in m_ClientList)
            {
                if (cl.BluetoothParams.Address == Address)
                {
                    return false;
                }
            }

            wclClient client = new wclClient();
            InitClientParams(client, Address);
            // The client is registered before Connect is called, so it stays in the list even when
            // this method returns false; its handlers and RetryConnect can then retry it.
            m_ClientList.Add(client);


            // Only a non-success code from Connect itself makes this return false; the result
            // reported later through OnConnect is handled by m_wclClient_OnConnect.
            int err = client.Connect();

            if (err != wclErrors.WCL_E_SUCCESS)
            {
                return false;
            }
            return true;
        }

        //Remove Client
        public static bool RemoveClient(string bda)
        {
            for (int i = 0; i < m_ClientList.Count; i++)
            {
                // Matches the exact address string, disposes the first matching client, drops it
                // from the list and notifies listeners; returns false when no client has that
                // address.
                if (m_ClientList[i].BluetoothParams.Address == bda)
                {
                    m_ClientList[i].Dispose();
                    m_ClientList.Remove(m_ClientList[i]);
                    BTEvents.UpdateDeviceListTrigger();
                    return true;
                }
            }
            return false;
        }

        //Reinitialize after stack change
        public static void ReInit()
        {
            // Iterates over a copy because each pass removes the current client from m_ClientList.
            // Each client is detached, disconnected and disposed, then recreated through AddClient
            // so it picks up the newly selected radio.
            foreach (wclClient client in m_ClientList.ToArray())
            {
                //Client stuff
                string addr = client.BluetoothParams.Address;
                // Handlers are unhooked before Disconnect so the disconnect cannot reach
                // m_wclClient_OnDisconnect, which would reconnect the old client.
                client.OnData -= new wclDataEventHandler(wclClient_OnData);
                client.OnConnect -= new wclConnectEventHandler(m_wclClient_OnConnect);
                client.OnDisconnect -= new EventHandler(m_wclClient_OnDisconnect);

                client.Disconnect();

                client.Dispose();

                m_ClientList.Remove(client);

                // AddClient applies BTFilter again, so an address that is no longer allowed is
                // dropped rather than recreated.
                AddClient(addr);


            }
        }

        /// <summary>
        /// Calls Connect on every client not in csConnected and ignores the returned codes;
        /// connected clients are left alone.
        /// </summary>
        public static void RetryConnect()
        {
            for (int i = 0; i < m_ClientList.Count; i++)
            {
                //Client stuff
                if (m_ClientList[i].State != wclClientState.csConnected)
                {
                    m_ClientList[i].Connect();
                }
            }
        }

        //Reinitialize after radio change
        internal static void ReinitClientsRadio()
        {
            // Only swaps the radio reference in each client's parameters; unlike ReInit, existing
            // connections are not reopened.
            foreach (wclClient cl in m_ClientList)
            {
                cl.BluetoothParams.Radio = BTMain.SelectedRadio;
            }
        }

        //Init client params
        private static void InitClientParams(wclClient client, string Address)
        {
            // Targets the serial port service on the remote address through the selected radio,
            // which may be null at this point.
            client.BluetoothParams.Address = Address;
            client.BluetoothParams.Radio = BTMain.SelectedRadio;
            client.BluetoothParams.Service = wclUUIDs.SerialPortServiceClass_UUID;
            
            // Authentication is requested exactly when BTAuthenticator defines a default PIN.
            client.BluetoothParams.Authentication = BTAuthenticator.DEFAULT_PIN != null;
            
            client.Transport = wclClientTransport.ctAuto;

            // The same static handlers serve every client; each recovers its client from the
            // sender argument.
            client.OnData += new wclDataEventHandler(wclClient_OnData);
            client.OnConnect += new wclConnectEventHandler(m_wclClient_OnConnect);
            client.OnDisconnect += new EventHandler(m_wclClient_OnDisconnect);
        }

        //WRITE
        public static bool Write(string Address, byte[] Data)
        {
            // Sends to the first client with a matching address. A non-success write code stops
            // the search and returns false, as does an address that has no client.
            foreach (wclClient cl in m_ClientList)
            {
                if (cl.BluetoothParams.Address == Address)
                {
                    if (cl.Write(Data, (uint)Data.Length) != wclErrors.WCL_E_SUCCESS)
                    {
                        break;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Delegate matching dev.Pair so pairing runs through BeginInvoke. m_Apc and
        /// m_AsyncPairResult hold only the latest request and are overwritten by each new pairing
        /// attempt.
        /// </summary>
        private delegate int AsyncPairCaller(wclBluetoothRadio radio, string pin);
        private static AsyncPairCaller m_Apc;
        private static IAsyncResult m_AsyncPairResult;
        //State handlers

        private static void m_wclClient_OnDisconnect(object sender, EventArgs e)
        {
            // Refreshes the device list, then tries to reconnect the same client and reports a
            // failed Connect code. A client therefore keeps reconnecting until it is removed or
            // its handlers are detached.
            BTEvents.UpdateDeviceListTrigger();
            wclClient cli = sender as wclClient;
            BTEvents.ErrorTrigger("Connect Error",
                cli.Connect(), true);
        }

        private static void m_wclClient_OnConnect(object sender, wclConnectEventArgs e)
        {
            // Once BTMain.Stop sets StopRequired, connection results are ignored, so no reconnect
            // or pairing starts during shutdown.
            if (BTMain.StopRequired)
            {
                return;
            }
            wclClient cli = sender as wclClient;

            if (e.Error == wclErrors.WCL_E_SUCCESS)
            {
                BTEvents.UpdateDeviceListTrigger();
                return;
            }
            //Pairing Bodge
            if (!BTDiscovery.DiscoveryStarted)
            {
                // All failure handling below is skipped while device discovery runs, so a
                // connection that fails during discovery is not retried from here.
                bool paired = false;
                int err = 0;
                {
                    BTEvents.ErrorTrigger("OnConnect return error", e.Error, true);

                    //Check if client is paired
                    
                    wclBluetoothDevice dev = new wclBluetoothDevice();
                    dev.Address = cli.BluetoothParams.Address;
                    string pin = "";
                    // For WCL_E_UNABLE_CONNECT or WCL_E_ACCESS_DENIED, waits one second and then
                    // removes an existing pairing, so the pairing step below can pair again.
                    if (e.Error == wclErrors.WCL_E_UNABLE_CONNECT
                        || e.Error == wclErrors.WCL_E_ACCESS_DENIED)
                    {
                        //Unpair Bodge (Bad name, or not secured connection)
                        Thread.Sleep(1000);
                        if (BTMain.SelectedRadio != null)
                        {
                            err = dev.GetPaired(BTMain.SelectedRadio, ref paired);
                        }
                        // With no selected radio, err keeps its earlier value and paired stays
                        // false, so no unpair is attempted.
                        BTEvents.ErrorTrigger("Get pairing state error", err, true);
                        if (err == wclErrors.WCL_E_SUCCESS)
                        {
                            if (paired)
                            {
                                //Unpair Bodge (Bad name, or not secured connection)
                                if (BTMain.SelectedRadio != null)
                                {
                                    BTEvents.ErrorTrigger("Unpair error", dev.Unpair(BTMain.SelectedRadio), true);
                                }
                            }
                        }
                    }
                    //Pair Bodge

                    err = wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE;
                    // These defaults mean API unavailable and already paired, so with no selected
                    // radio the pairing branch is never entered.
                    paired = true;
                    if (BTMain.SelectedRadio != null)
                    {
                        err = dev.GetPaired(BTMain.SelectedRadio, ref paired);
                    }

                    BTEvents.ErrorTrigger("Get parirng state error", err, true);
                    if (err == wclErrors.WCL_E_SUCCESS)
                    {
                        if (!paired)
                        {
                            pin = null;
                            // Listeners supply the PIN by reference; if none is given it stays
                            // null, and Pair receives that value.
                            BTEvents.PinRequestTrigger(new BTDevice(dev), ref pin);
                            //asynchronous pair must be called
                            m_Apc = new AsyncPairCaller(dev.Pair);
                            try
                            {
                                if (BTMain.SelectedRadio != null)
                                {
                                    // m_Apc is passed as the async state so PairCallbackMethod can
                                    // call EndInvoke on the same delegate.
                                    m_AsyncPairResult = m_Apc.BeginInvoke(BTMain.SelectedRadio, pin, new AsyncCallback(PairCallbackMethod), m_Apc);
                                }
                            }
                            catch (Exception ex)
                            {
                                BTEvents.ErrorTrigger("Exception on pairing request:" + ex.Message);
                            }
                        }
                    }
                    //CloseSeven Bodge
                    if (e.Error != wclErrors.WCL_E_CONNECTION_EXISTS)
                    {
                        // Unless the failure was WCL_E_CONNECTION_EXISTS, reconnects at once
                        // without waiting for the asynchronous pair. An ObjectDisposedException
                        // from a client disposed in the meantime is swallowed.
                        try
                        {
                            BTEvents.ErrorTrigger("Connect Error",
                                cli.Connect(), true);
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }
                }
                
            }
        }

        //Callback method for async pairing
        private static void PairCallbackMethod(IAsyncResult ar)
        {
            // Runs when the pair completes. EndInvoke yields dev.Pair's return code, which is only
            // reported through ErrorTrigger.
            AsyncPairCaller apc = (AsyncPairCaller)ar.AsyncState;

            int err = apc.EndInvoke(ar);
            BTEvents.ErrorTrigger("Saync pairing Error", err, true);
        }

        //Handle data received
        private static void wclClient_OnData(object sender, wclDataEventArgs e)
        {
            // A new BTDevice is built from the sender's address for each data event, so receivers
            // identify the source by address alone.
            wclClient cli = sender as wclClient;

            wclBluetoothDevice dev = new wclBluetoothDevice();
            dev.Address = cli.BluetoothParams.Address;
            BTEvents.DataReceivedTrigger(new BTDevice(dev), e.Data);
        }

        //Client list
        private static List<wclClient> m_ClientList
            = new List<wclClient>();
    }
}
