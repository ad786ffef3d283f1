/*
 * Runs Bluetooth device discovery in two passes through the wcl library: a quick pass started by
 * DiscoverDevices, then a slow pass started when the quick one completes. Both passes report to
 * one completion handler. The handler wraps each found device in a BTDevice and raises
 * BTEvents.DiscoveryCompleteTrigger, passing false after the quick pass and true after the slow
 * pass. InitDiscovery must run first so that the handler is attached. StopDevicesDiscovery
 * terminates any active pass, clears DiscoveryStarted and asks BTClients to retry connections. It
 * runs before each new discovery, before radio enumeration and after the slow pass ends.
 */
using System.Collections.Generic;
using wclCommon;
using wcl;
using System.Windows.Forms;

namespace DraneBex
{
    public static class BTDiscovery
    {
        /// <summary>
        /// Also serves DiscoverRadios for radio enumeration, and runs the second, slow pass with
        /// false as the last Discovery argument.
        /// </summary>
        internal static wclBluetoothDiscovery m_SlowDiscovery = new wclBluetoothDiscovery();
        internal static wclBluetoothDiscovery m_QuickDiscovery = new wclBluetoothDiscovery();
        /// <summary>
        /// Set by DiscoverDevices and cleared by StopDevicesDiscovery; nothing in this class reads
        /// it.
        /// </summary>
        internal static bool DiscoveryStarted = false;

        internal static void InitDiscovery()
        {          
            // Detached first, so that each Start leaves the handler attached once.
            m_SlowDiscovery.OnDiscoveryComplete -= new wclBluetoothDiscoveryCompleteEventHandler(Discovery_OnDiscoveryComplete);
            m_QuickDiscovery.OnDiscoveryComplete -= new wclBluetoothDiscoveryCompleteEventHandler(Discovery_OnDiscoveryComplete);
            m_SlowDiscovery.OnDiscoveryComplete += new wclBluetoothDiscoveryCompleteEventHandler(Discovery_OnDiscoveryComplete);
            // Both objects use the same handler, which tells them apart by sender.
            m_QuickDiscovery.OnDiscoveryComplete += new wclBluetoothDiscoveryCompleteEventHandler(Discovery_OnDiscoveryComplete);                     
        }

        public static void DiscoverDevices()
        {        
            // Terminates any pass still running, which also clears the flag and calls
            // BTClients.RetryConnect, before the flag is set to true again.
            StopDevicesDiscovery(); 
            DiscoveryStarted = true;
            // With no radio selected the flag stays true, but no discovery starts and no
            // completion event follows.
            if (BTMain.SelectedRadio != null) 
            { 
                BTEvents.ErrorTrigger("Discovery start error", m_QuickDiscovery.Discovery(BTMain.SelectedRadio, 10, true), true); 
            }
        }

        internal static int DiscoverRadios(ref wclBluetoothRadios Radios)
        {
            // Enumerating radios stops any discovery first, and so also triggers a client
            // reconnect attempt.
            StopDevicesDiscovery();                                    
            return m_SlowDiscovery.EnumRadios(Radios);
        }

        public static void StopDevicesDiscovery()
        {
            if (m_SlowDiscovery.Active) { m_SlowDiscovery.Terminate(); }
            if (m_QuickDiscovery.Active) { m_QuickDiscovery.Terminate(); }
            DiscoveryStarted = false;        
            // Runs on every stop, including the one after the slow pass, so each finished
            // discovery ends in a reconnect attempt.
            BTClients.RetryConnect();        
        }

        private static void Discovery_OnDiscoveryComplete(object sender, wclBluetoothDiscoveryCompleteEventArgs e)
        {
            List<BTDevice> ret = new List<BTDevice>();
            // A null list reports an error and returns, so the slow pass is not started and no
            // completion event is raised.
            if (e.Devices == null) { BTEvents.ErrorTrigger("Bluetooth Discovery return null"); return; }
            // An empty list reports an error but falls through, so an empty array is still
            // delivered and the quick-to-slow chain continues.
            if (e.Devices.Count == 0) { BTEvents.ErrorTrigger("Discovery found no Bluetooth device!"); }
            else
            {
                for (uint i = 0; i < e.Devices.Count; i++)
                {
                    wclBluetoothDevice peer = e.Devices[i];
                    // Stays 0 if GetClassOfDevice fails, and that device is then added with false.
                    uint deviceClass = 0;

                    int err = peer.GetClassOfDevice(BTMain.SelectedRadio, ref deviceClass);
                    if (err == wclErrors.WCL_E_SUCCESS)
                    {
                        peer.DecodeCOD(deviceClass);
                    }
                    // We know two types of Intermec Enterprise Mobile computers as SPP based devices
                    // If Honeywell adds SPP capability the list below must be revised
                    if (deviceClass == 525568 || deviceClass == 525848)
                    { ret.Add(new BTDevice(peer, true)); }
                    else
                    { ret.Add(new BTDevice(peer, false)); }
                }
            }
            // A quick-pass result is delivered first and then the slow pass starts on the same
            // radio. A slow-pass result instead stops discovery and is delivered as the final
            // list.
            if (sender == m_QuickDiscovery)
            {
                BTEvents.DiscoveryCompleteTrigger(ret.ToArray(), false);
                BTEvents.ErrorTrigger("Bluetooth Discovery error", m_SlowDiscovery.Discovery(BTMain.SelectedRadio, 10, false), true);
            }
            else
            {
                // Stops before the trigger, so listeners receiving the final list already see
                // DiscoveryStarted false and the reconnect attempt made.
                StopDevicesDiscovery();
                BTEvents.DiscoveryCompleteTrigger(ret.ToArray(), true);
            }
        }      
    }
}
