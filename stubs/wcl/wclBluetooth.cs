// Stand-in for the wcl Bluetooth library and the radio: not the vendor's code. See README.md.
using System;
using System.Collections.Generic;
using System.Threading;

namespace wcl
{
    /// <summary>
    /// A radio line of the radio file.
    /// </summary>
    public class wclBluetoothRadio
    {
        readonly wclBluetoothAPI m_API;
        readonly string m_Address;

        internal wclBluetoothRadio(wclBluetoothAPI api, string address)
        {
            m_API = api;
            m_Address = address;
        }

        public wclBluetoothAPI API
        {
            get { return m_API; }
        }

        internal string Address
        {
            get { return m_Address; }
        }

        public int GetAddress(ref string address)
        {
            if (!wclStack.Present(this)) { return wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE; }
            address = m_Address;
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    public class wclBluetoothRadios
    {
        internal readonly List<wclBluetoothRadio> m_Radios = new List<wclBluetoothRadio>();

        public uint Count
        {
            get { return (uint)m_Radios.Count; }
        }

        public wclBluetoothRadio this[uint index]
        {
            get { return m_Radios[(int)index]; }
        }
    }

    public class wclBluetoothDevices
    {
        readonly List<wclBluetoothDevice> m_Devices;

        internal wclBluetoothDevices(List<wclBluetoothDevice> devices)
        {
            m_Devices = devices;
        }

        public uint Count
        {
            get { return (uint)m_Devices.Count; }
        }

        public wclBluetoothDevice this[uint index]
        {
            get { return m_Devices[(int)index]; }
        }
    }

    /// <summary>
    /// A remote device, known by its address; what the radio knows of it is its line in the radio
    /// file.
    /// </summary>
    public class wclBluetoothDevice
    {
        public string Address = "";

        /// <summary>
        /// The device's line, or null with the code to return in its place.
        /// </summary>
        wclDeviceEntry Lookup(wclBluetoothRadio radio, out int error)
        {
            error = wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE;
            if (!wclStack.Present(radio)) { return null; }
            wclDeviceEntry entry = wclStack.Device(Address);
            error = entry == null ? wclErrors.WCL_E_UNABLE_CONNECT : wclErrors.WCL_E_SUCCESS;
            return entry;
        }

        public int GetName(wclBluetoothRadio radio, ref string name)
        {
            int error;
            wclDeviceEntry entry = Lookup(radio, out error);
            if (entry != null) { name = entry.Name; }
            return error;
        }

        public int GetClassOfDevice(wclBluetoothRadio radio, ref uint cod)
        {
            int error;
            wclDeviceEntry entry = Lookup(radio, out error);
            if (entry != null) { cod = entry.ClassOfDevice; }
            return error;
        }

        public int GetPaired(wclBluetoothRadio radio, ref bool paired)
        {
            int error;
            wclDeviceEntry entry = Lookup(radio, out error);
            if (entry != null) { paired = entry.Paired; }
            return error;
        }

        /// <summary>
        /// The major device class (bits 8 to 12) of a class of device.
        /// </summary>
        public uint DecodeCOD(uint cod)
        {
            return (cod >> 8) & 0x1F;
        }

        /// <summary>
        /// Pairs with the device's PIN; a device with secure simple pairing takes any PIN.
        /// </summary>
        public int Pair(wclBluetoothRadio radio, string pin)
        {
            int error;
            wclDeviceEntry entry = Lookup(radio, out error);
            if (entry == null) { return error; }
            if (entry.Pin != null && entry.Pin != pin) { return wclErrors.WCL_E_ACCESS_DENIED; }
            wclStack.SetPaired(Address, true);
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Unpair(wclBluetoothRadio radio)
        {
            int error;
            wclDeviceEntry entry = Lookup(radio, out error);
            if (entry != null) { wclStack.SetPaired(Address, false); }
            return error;
        }
    }

    /// <summary>
    /// Lists the radios, and finds the file's devices in a pass of about a second.
    /// </summary>
    public class wclBluetoothDiscovery
    {
        int m_Pass;                                                     // counts passes, so that a terminated one raises nothing
        bool m_Active;

        public event wclBluetoothDiscoveryCompleteEventHandler OnDiscoveryComplete;

        public bool Active
        {
            get { return m_Active; }
        }

        public int EnumRadios(wclBluetoothRadios radios)
        {
            if (!wclStack.Loaded) { return wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE; }
            radios.m_Radios.Clear();
            radios.m_Radios.AddRange(wclStack.Radios());
            return wclErrors.WCL_E_SUCCESS;
        }

        /// <summary>
        /// Starts a pass, ending a running one. The pass lasts about a second whatever the timeout.
        /// </summary>
        public int Discovery(wclBluetoothRadio radio, byte timeout, bool quick)
        {
            if (!wclStack.Present(radio)) { return wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE; }
            int pass;
            lock (this) { pass = ++m_Pass; m_Active = true; }
            Thread t = new Thread(() =>
            {
                Thread.Sleep(wclStack.DISCOVERY_TIME);
                List<wclBluetoothDevice> found = new List<wclBluetoothDevice>();
                foreach (wclDeviceEntry entry in wclStack.Devices())
                {
                    wclBluetoothDevice device = new wclBluetoothDevice();
                    device.Address = entry.Address;
                    found.Add(device);
                }
                lock (this)
                {
                    if (pass != m_Pass) { return; }
                    m_Active = false;
                }
                wclBluetoothDiscoveryCompleteEventHandler handler = OnDiscoveryComplete;
                if (handler != null) { handler(this, new wclBluetoothDiscoveryCompleteEventArgs(new wclBluetoothDevices(found))); }
            });
            t.IsBackground = true;
            t.Start();
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Terminate()
        {
            lock (this) { m_Pass++; m_Active = false; }
            return wclErrors.WCL_E_SUCCESS;
        }
    }
}
