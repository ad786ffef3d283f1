using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// BTMain is static: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DraneBex.Tests
{
    /// <summary>
    /// What a host program of the library sees: it writes the radio file, subscribes to BTEvents,
    /// starts and stops BTMain, and closes the dialogs that the library opens.
    /// </summary>
    public abstract class Host : IDisposable
    {
        #region Internal variables

        internal const string RADIO = "radio baMicrosoft (00:1A:7D:DA:71:13)";
        internal readonly int ListenPort = FreePort();
        internal readonly string RadioFile = Path.GetTempFileName();
        internal readonly List<string> Errors = new List<string>();
        internal readonly List<string> Stacks = new List<string>();
        internal readonly List<BTDevice[]> Lists = new List<BTDevice[]>();
        internal readonly List<KeyValuePair<BTDevice, byte[]>> Scans = new List<KeyValuePair<BTDevice, byte[]>>();
        internal readonly List<string> PinRequests = new List<string>();
        internal string PinAnswer = "0000";
        readonly List<Scanner> m_Scanners = new List<Scanner>();
        #endregion

        [DllImport("libX11.so.6")]
        static extern IntPtr XOpenDisplay(IntPtr name);

        /// <summary>
        /// A connection to the X server, held while the tests run.
        /// </summary>
        static readonly IntPtr m_Display;

        /// <summary>
        /// WinForms starts up on the test thread, before the library opens dialogs on its own
        /// threads, once the X server takes connections: WinForms tries only once.
        /// </summary>
        static Host()
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while ((m_Display = XOpenDisplay(IntPtr.Zero)) == IntPtr.Zero && DateTime.Now < end) { Thread.Sleep(200); }
            using (Form warmUp = new Form())
            {
                warmUp.CreateControl();
            }
        }

        protected Host()
        {
            Environment.SetEnvironmentVariable("WCL_RADIO", RadioFile);
            BTEvents.OnError += OnError;
            BTEvents.OnStackChanged += OnStackChanged;
            BTEvents.OnUpdateDevicesList += OnUpdateDevicesList;
            BTEvents.OnReceive += OnReceive;
            BTEvents.OnPinRequest += OnPinRequest;
        }

        #region Event handlers

        void OnError(StackTrace trace, string error)
        {
            lock (Errors) { Errors.Add(error); }
        }

        void OnStackChanged(string stack, string address)
        {
            lock (Stacks) { Stacks.Add(stack + " " + address); }
        }

        void OnUpdateDevicesList(BTDevice[] devices)
        {
            lock (Lists) { Lists.Add(devices); }
        }

        void OnReceive(BTDevice sender, byte[] data)
        {
            lock (Scans) { Scans.Add(new KeyValuePair<BTDevice, byte[]>(sender, data)); }
        }

        void OnPinRequest(BTDevice sender, ref string pin)
        {
            lock (PinRequests) { PinRequests.Add(sender.Address); }
            pin = PinAnswer;
        }

        #endregion

        #region Radio file and scanners

        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal Scanner Scanner(string address, string name, uint cod = 525568, bool paired = true, string pin = "0000")
        {
            Scanner s = new Scanner(address, name, cod, paired, pin);
            m_Scanners.Add(s);
            return s;
        }

        /// <summary>
        /// Writes the radio file: the radio lines given, the listen line, and the scanners.
        /// </summary>
        internal void WriteRadio(string radios, params Scanner[] scanners)
        {
            string text = radios + "\nlisten 127.0.0.1:" + ListenPort + "\n" + String.Join("\n", scanners.Select(s => s.Line)) + "\n";
            File.WriteAllText(RadioFile, text);
        }

        /// <summary>
        /// Writes the radio file with the one radio and starts the library.
        /// </summary>
        internal void Start(params Scanner[] scanners)
        {
            WriteRadio(RADIO, scanners);
            BTMain.Start();
        }

        #endregion

        #region Waiting

        internal static void Until(Func<bool> done, string what, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end) { throw new TimeoutException("Timed out waiting for " + what); }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Waits until the device list holds the address with that connection type, connected.
        /// </summary>
        internal static void UntilListed(Scanner s, BTConnectionType type)
        {
            Until(() => BTMain.GetBTDeviceList().Any(d => d.Address == s.Address && d.ConnectionType == type && d.Status == BTDevStatus.Connected),
                s.Name + " listed as connected " + type);
        }

        /// <summary>
        /// The host connects to the scanner as client, and waits until it is listed.
        /// </summary>
        internal static void Client(Scanner s)
        {
            BTMain.AddDevice(s.Address);
            UntilListed(s, BTConnectionType.Client);
        }

        /// <summary>
        /// The scanner links in to the host, and the host waits until it is listed as server.
        /// </summary>
        internal void Server(Scanner s)
        {
            s.Dial(ListenPort);
            UntilListed(s, BTConnectionType.Server);
        }

        internal bool HasError(string text)
        {
            lock (Errors) { return Errors.Any(e => e.Contains(text)); }
        }

        /// <summary>
        /// Waits for a dialog of type T that the library opened, reads it, then closes it.
        /// </summary>
        internal static R CloseDialog<T, R>(Func<T, R> read) where T : Form
        {
            T form = null;
            Until(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null, "a " + typeof(T).Name);
            R result = default(R);
            form.Invoke(new Action(() => { result = read(form); form.Close(); }));
            return result;
        }

        #endregion

        public void Dispose()
        {
            foreach (BTDevice d in BTMain.GetBTDeviceList())
            {
                if (d.ConnectionType == BTConnectionType.Client) { BTMain.RemoveDevice(d.Address); }
            }
            BTMain.Stop();
            BTEvents.OnError -= OnError;
            BTEvents.OnStackChanged -= OnStackChanged;
            BTEvents.OnUpdateDevicesList -= OnUpdateDevicesList;
            BTEvents.OnReceive -= OnReceive;
            BTEvents.OnPinRequest -= OnPinRequest;
            BTFilter.Filter = false;
            BTFilter.Clear();
            BTMain.EZConfigCmdList = "";
            BTMain.bBeepOnBell_Activated = false;
            foreach (Scanner s in m_Scanners) { s.Dispose(); }
            File.Delete(RadioFile);
        }
    }
}
