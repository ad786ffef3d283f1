/*
 * Hosts the static Bluetooth event hub: each public event wraps a private delegate field through
 * explicit add and remove accessors, and internal trigger methods invoke those fields only when a
 * handler is attached. Some triggers do more than forward. The data trigger records the sender's
 * address in BTMain first. The PIN trigger falls back to a default code. The error triggers
 * capture the caller's stack trace. The stack triggers trim the first two characters from stack
 * names before handlers see them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DraneBex
{
    /// <summary>
    /// Contains all the events that are specific to Bluetooth connections.
    /// </summary>
    public static class BTEvents
    {
        public delegate void UpdateDeviceListEventHandler(BTDevice[] e);

        /// <summary>
        /// Null until a handler subscribes. Each trigger below checks its field for null before
        /// calling it.
        /// </summary>
        private static UpdateDeviceListEventHandler OnUpdateDevicesListEvent;

        public static event UpdateDeviceListEventHandler OnUpdateDevicesList
        {
            add { OnUpdateDevicesListEvent += value; }
            remove { OnUpdateDevicesListEvent -= value; }
        }
        public delegate void DataReceivedEventHandler(BTDevice sender, byte[] data);

        private static DataReceivedEventHandler OnReceiveEvent;

        public static event DataReceivedEventHandler OnReceive
        {
            add { OnReceiveEvent += value; }
            remove { OnReceiveEvent -= value; }
        }
        /// <summary>
        /// The PIN code is passed by ref so a handler can supply it. PinRequestTrigger replaces a
        /// null result with the default PIN.
        /// </summary>
        public delegate void PinRequestEventHandler(BTDevice sender, ref string pincode);

        private static PinRequestEventHandler OnPinRequestEvent;

        public static event PinRequestEventHandler OnPinRequest
        {
            add { OnPinRequestEvent += value; }
            remove { OnPinRequestEvent -= value; }
        }
        public delegate void ErrorEventHandler(StackTrace trace, string errorstr);

        private static ErrorEventHandler OnErrorEvent;

        public static event ErrorEventHandler OnError
        {
            add { OnErrorEvent += value; }
            remove { OnErrorEvent -= value; }
        }
        /// <summary>
        /// The selected stack is passed by ref so a handler can write its choice back.
        /// StackSelectionTrigger then prefixes that choice.
        /// </summary>
        public delegate void StackSelectionEventHandler(string[] stacks, ref string selectedstack);

        private static StackSelectionEventHandler OnStackSelectionEvent;

        public static event StackSelectionEventHandler OnStackSelection
        {
            add { OnStackSelectionEvent += value; }
            remove { OnStackSelectionEvent -= value; }
        }
        public delegate void StackChangedEventHandler(string stackname, string btaddress);

        private static StackChangedEventHandler OnStackChangedEvent;

        public static event StackChangedEventHandler OnStackChanged
        {
            add { OnStackChangedEvent += value; }
            remove { OnStackChangedEvent -= value; }
        }
        public delegate void DiscoveryCompleteEventHandler(BTDevice[] devices, bool canrestart);

        private static DiscoveryCompleteEventHandler OnDiscoveryCompleteEvent;

        public static event DiscoveryCompleteEventHandler OnDiscoveryComplete
        {
            add { OnDiscoveryCompleteEvent += value; }
            remove { OnDiscoveryCompleteEvent -= value; }
        }
        public delegate void RestartRequiredEventHandler();

        private static RestartRequiredEventHandler OnRestartRequiredEvent;

        public static event RestartRequiredEventHandler OnRestartRequired
        {
            add { OnRestartRequiredEvent += value; }
            remove { OnRestartRequiredEvent -= value; }
        }

        public delegate void UpdateFilterListeventHandler(string[] addresses);

        private static UpdateFilterListeventHandler OnUpdateFilterListEvent;

        public static event UpdateFilterListeventHandler OnUpdateFilterList
        {
            add { OnUpdateFilterListEvent += value; }
            remove { OnUpdateFilterListEvent -= value; }
        }
        internal static void UpdateFilterListTrigger(string[] addresses)
        {
            if (OnUpdateFilterListEvent != null) OnUpdateFilterListEvent(addresses);
        }


        internal static void DataReceivedTrigger(BTDevice sender, byte[] data)
        {
            // The address is saved only when a subscriber exists, with parentheses removed from
            // its string form, and before handlers run so they can read it. For example, "(12:34)"
            // becomes "12:34".
            if (OnReceiveEvent != null) { BTMain.bdaOfLastScan = sender.Address.ToString().Replace("(", "").Replace(")", ""); OnReceiveEvent(sender, data); }
        }

        internal static void UpdateDeviceListTrigger()
        {
            // The device array is fetched from BTMain on each call, and only when someone is
            // listening.
            if (OnUpdateDevicesListEvent != null) OnUpdateDevicesListEvent(BTMain.GetBTDeviceList());
        }

        internal static void PinRequestTrigger(BTDevice sender, ref string pincode)
        {
            // The null check runs whether or not a handler is attached, so an unset or
            // unsubscribed request still yields BTAuthenticator.DEFAULT_PIN.
            if (OnPinRequestEvent != null) OnPinRequestEvent(sender, ref pincode); if (pincode == null) pincode = BTAuthenticator.DEFAULT_PIN;

        }

        internal static void ErrorTrigger(string errorstr)
        {
            // Skipping one frame makes the trace start at the method that called ErrorTrigger
            // rather than at the trigger itself.
            StackTrace st = new StackTrace(1, true); // true requires .PDB files to be present in application folder
            if (OnErrorEvent != null) OnErrorEvent(st, errorstr);
        }

        internal static void ErrorTrigger(string errorstr, int wclerr, bool radioselection)
        {
            // Nothing is reported when the code equals WCL_E_SUCCESS. Otherwise the library's
            // message for that code is appended to the caller's text.
            if (wclerr != wcl.wclErrors.WCL_E_SUCCESS)
                if (OnErrorEvent != null)
                {
                    StackTrace st = new StackTrace(1, true); // true requires .PDB files to be present in application folder
                    OnErrorEvent(st, errorstr + " " + wcl.wclErrors.wclGetErrorMessage(wclerr));
                }
        }

        internal static void StackSelectionTrigger(string[] stacks, ref string selectedstack)
        {
            // Entries are changed in place, so the caller's array also loses the first two
            // characters of each name. Null, empty and entries of two characters or fewer stay as
            // they are; for example, "xyStack" becomes "Stack".
            for (int i = 0; i < stacks.Length; i++)
            {
                string stackname = stacks[i];
                if (!String.IsNullOrEmpty(stackname) && stackname.Length > 2)
                {
                    stackname = stackname.Remove(0, 2);
                    stacks[i] = stackname;
                }
            }
            
            if (OnStackSelectionEvent != null) OnStackSelectionEvent(stacks, ref selectedstack);
            // The prefix is added even when no handler ran. A null selection becomes just "ba".
            selectedstack = "ba" + selectedstack;
        }

        internal static void StackChangedTrigger(string stack, string btaddress )
        {
            // This uses the same trimming rule as the selection trigger, so handlers see names in
            // the same shortened form.
            if (!String.IsNullOrEmpty(stack) && stack.Length > 2)
            {
                stack = stack.Remove(0, 2);
            }
            
            if (OnStackChangedEvent != null) OnStackChangedEvent(stack, btaddress);
        }

        /// <summary>
        /// Devices and the restart flag are forwarded unchanged.
        /// </summary>
        internal static void DiscoveryCompleteTrigger(BTDevice[] devices, bool canrestart)
        {
            if (OnDiscoveryCompleteEvent != null) OnDiscoveryCompleteEvent(devices, canrestart);
        }

        internal static void RestartRequiredTrigger()
        {
            if(OnRestartRequiredEvent != null) OnRestartRequiredEvent();
        }


    }
}
