// Stand-in for the wcl Bluetooth library: not the vendor's code. See README.md.
using System;

namespace wcl
{
    #region Enums and constants

    /// <summary>
    /// The Bluetooth stacks. The names begin with the two characters "ba".
    /// </summary>
    public enum wclBluetoothAPI { baMicrosoft, baWidComm, baBlueSoleil, baToshiba }

    public enum wclClientTransport { ctBluetooth }

    public enum wclServerTransport { wstRFCOMM }

    public enum wclClientState { csDisconnected, csConnecting, csConnected }

    /// <summary>
    /// ssConnected is 3.
    /// </summary>
    public enum wclServerState { ssClosed, ssListening, ssAuthenticating, ssConnected }

    public static class wclUUIDs
    {
        /// <summary>
        /// The Serial Port profile.
        /// </summary>
        public static readonly Guid SerialPortServiceClass_UUID = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    #endregion

    #region Event arguments and handlers

    public class wclDataEventArgs : EventArgs
    {
        public readonly byte[] Data;

        internal wclDataEventArgs(byte[] data)
        {
            Data = data;
        }
    }

    public class wclConnectEventArgs : EventArgs
    {
        public readonly int Error;

        internal wclConnectEventArgs(int error)
        {
            Error = error;
        }
    }

    public class wclBluetoothDiscoveryCompleteEventArgs : EventArgs
    {
        public readonly wclBluetoothDevices Devices;

        internal wclBluetoothDiscoveryCompleteEventArgs(wclBluetoothDevices devices)
        {
            Devices = devices;
        }
    }

    public class wclPINRequestEventArgs : EventArgs
    {
        public readonly wclBluetoothDevice Device;
        /// <summary>
        /// The answer; a field, so that it can be passed by ref.
        /// </summary>
        public string PIN;

        internal wclPINRequestEventArgs(wclBluetoothDevice device)
        {
            Device = device;
        }
    }

    public class wclAuthenticationRequestEventArgs : EventArgs
    {
        public readonly wclBluetoothDevice Device;
        /// <summary>
        /// The six-digit number that both sides show.
        /// </summary>
        public readonly uint Value;
        public bool Confirm;
        public uint Answer;

        internal wclAuthenticationRequestEventArgs(wclBluetoothDevice device, uint value)
        {
            Device = device;
            Value = value;
        }
    }

    public delegate void wclDataEventHandler(object sender, wclDataEventArgs e);
    public delegate void wclConnectEventHandler(object sender, wclConnectEventArgs e);
    public delegate void wclBluetoothDiscoveryCompleteEventHandler(object sender, wclBluetoothDiscoveryCompleteEventArgs e);
    public delegate void wclPINRequestEventHandler(object sender, wclPINRequestEventArgs e);
    public delegate void wclAuthenticationRequestEventHandler(object sender, wclAuthenticationRequestEventArgs e);

    #endregion
}
