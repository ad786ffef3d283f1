using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using DraneBex;
using SmartWedgeLite;

namespace Example
{
    /// <summary>
    /// The host's part, and no more: starts the Bluetooth library, discovers, connects to the
    /// scanners named on the command line and prints each scan as the keystrokes it makes.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            BTEvents.OnError += OnError;
            BTEvents.OnStackChanged += OnStackChanged;
            BTEvents.OnDiscoveryComplete += OnDiscoveryComplete;
            BTEvents.OnUpdateDevicesList += OnUpdateDevicesList;
            BTEvents.OnReceive += OnReceive;

            BTMain.Start();
            BTDiscovery.DiscoverDevices();
            foreach (string address in args)
            {
                BTMain.AddDevice(address);
            }

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            BTMain.Stop();
        }

        #region Event handlers

        static void OnError(StackTrace trace, string errorstr)
        {
            Console.WriteLine("Error: " + errorstr);
        }

        static void OnStackChanged(string stackname, string btaddress)
        {
            Console.WriteLine("Stack: " + stackname + " " + btaddress);
        }

        static void OnDiscoveryComplete(BTDevice[] devices, bool canrestart)
        {
            Console.WriteLine("Discovered: " + Describe(devices));
        }

        static void OnUpdateDevicesList(BTDevice[] devices)
        {
            Console.WriteLine("Devices: " + Describe(devices));
        }

        static void OnReceive(BTDevice sender, byte[] data)
        {
            Console.WriteLine("Scan from " + sender.Address + ": " + WedgeSendKey.ConvertWedgeChars(data, Encoding.Default));
        }

        #endregion

        /// <summary>
        /// One line for a list of devices: address, name, connection and status of each.
        /// </summary>
        static string Describe(BTDevice[] devices)
        {
            if (devices.Length == 0)
            {
                return "none";
            }
            return String.Join(", ", devices.Select(d => d.Address + " " + d.Name + " " + d.ConnectionType + " " + d.Status));
        }
    }
}
