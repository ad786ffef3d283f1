/*
 * Tests BTMain.AddDevice, where the host dials a simulated scanner. Each test builds a scanner
 * from an address and a name, starts it with the Host fixture, and makes the host connect. It then
 * checks the reported device lists, the delivery of scans, reconnection after a dropped link,
 * pairing with a PIN, and duplicate adds. Static BTMain flags are put back in finally blocks
 * because other tests share them.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace DraneBex.Tests
{
    /// <summary>
    /// BTMain.AddDevice: the host connects to a scanner as client.
    /// </summary>
    public class ClientTests : Host
    {
        [Fact]
        public void AddDevice_ConnectsReadsScansAndReconnects()
        {
            Scanner s = Scanner("(00:10:20:30:40:50)", "Xenon 1902g");
            Start(s);
            BTMain.AddDevice(s.Address);
            s.WaitLinked();
            // Passes once any reported list shows this address as a connected client.
            Until(() => Lists.ToArray().Any(l => l.Any(d => d.Address == s.Address && d.ConnectionType == BTConnectionType.Client && d.Status == BTDevStatus.Connected)),
                "the list with the scanner connected");

            byte[] scan = Encoding.ASCII.GetBytes("0123456789\r");
            s.Send(scan);
            Until(() => Scans.Count > 0, "the scan");
            Assert.Equal(scan, Scans[0].Value);
            Assert.Equal(s.Address, Scans[0].Key.Address);
            // The last-scan address drops the parentheses: "(00:10:20:30:40:50)" becomes
            // "00:10:20:30:40:50".
            Assert.Equal("00:10:20:30:40:50", BTMain.bdaOfLastScan);

            // The count is taken before the drop, so the wait needs a new link, for example going
            // from 1 to 2.
            int accepted = s.Accepted;
            s.Drop();
            Until(() => s.Accepted > accepted, "the reconnection");
            UntilListed(s, BTConnectionType.Client);
        }

        [Fact]
        public void LostLink_WithTheAlertAndNoAutoReconnect_IsShownAndStaysDown()
        {
            Scanner s = Scanner("(00:10:20:30:40:5B)", "Xenon 1902g");
            Start(s);
            Client(s);
            BTMain.bAlertIfConnectionIsLost = true;
            BTMain.bAutoReconnect = false;
            try
            {
                s.Drop();
                string alert = CloseDialog((FormDisconnectionAlert f) => f.labelAlertMessage.Text);
                Assert.Equal("Lost radio connection to Bluetooth scanner" + System.Environment.NewLine + "at MAC address 00:10:20:30:40:5B", alert);
                // Allows time for a reconnect to happen; Accepted still at 1 shows that none was
                // made.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(1, s.Accepted);
            }
            finally
            {
                BTMain.bAlertIfConnectionIsLost = false;
                BTMain.bAutoReconnect = true;
            }
        }

        [Fact]
        public void AddDevice_UnpairedScanner_PairsWithTheHostsPin()
        {
            // Per the test name, this scanner starts unpaired and needs PIN 1234, which PinAnswer
            // supplies.
            Scanner s = Scanner("(00:10:20:30:40:52)", "SF61B 0016A4", 7936, false, "1234");
            PinAnswer = "1234";
            Start(s);
            BTMain.AddDevice(s.Address);
            s.WaitLinked();
            Assert.Contains(s.Address, PinRequests);
            UntilListed(s, BTConnectionType.Client);
        }

        [Fact]
        public void AddDevice_WrongPin_NeverConnects()
        {
            Scanner s = Scanner("(00:10:20:30:40:53)", "SF61B 0016A4", 7936, false, "1234");
            PinAnswer = "9999";
            Start(s);
            BTMain.AddDevice(s.Address);
            // With PIN 9999 the pairing fails, no link is accepted and the entry stays
            // Disconnected.
            Until(() => HasError("Sync pairing Error"), "the pairing error");
            Assert.Equal(0, s.Accepted);
            Assert.Equal(BTDevStatus.Disconnected, BTMain.GetBTDeviceList().Single(d => d.Address == s.Address).Status);
        }

        [Fact]
        public void AddDevice_TheSameAddressTwice_GivesOneClient()
        {
            Scanner s = Scanner("(00:10:20:30:40:54)", "Xenon 1902g");
            Start(s);
            BTMain.AddDevice(s.Address);
            // The second add for the same address must give neither a second entry nor a second
            // link.
            BTMain.AddDevice(s.Address);
            UntilListed(s, BTConnectionType.Client);
            Assert.Single(BTMain.GetBTDeviceList(), d => d.Address == s.Address);
            Assert.Equal(1, s.Accepted);
        }
    }
}
