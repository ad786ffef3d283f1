/*
 * Tests scanners that dial into the host's listener, which makes the host their server. It covers
 * listing and scans, the handover of a Xenon to a client link after menu commands, the disconnect
 * sent to scanners that are not allowed, and pairing of unpaired scanners through the
 * authenticator. The byte sequences here are shared with CommandTests.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace DraneBex.Tests
{
    /// <summary>
    /// Scanners that link in to the host, which is then their server.
    /// </summary>
    public class ServerTests : Host
    {
        internal static readonly byte[] Ack = { 0x02, 0x06, 0x03 };
        internal static readonly byte[] Disconnect = { 0x53, 0x30, 0x58 };
        internal static readonly byte[] DisconnectOk = { 0x02, 0x53, 0x30, 0x52, 0x00, 0x03 };

        [Fact]
        public void ScannerLinksIn_IsListedAsServerAndScans()
        {
            Scanner s = Scanner("(00:10:20:30:42:00)", "SF61B 0016A4", 7936);
            Start(s);
            // Server makes the scanner dial in and waits until it is listed as a server.
            Server(s);
            Assert.Equal("SF61B 0016A4", BTMain.GetBTDeviceList().Single(d => d.Address == s.Address).Name);

            byte[] scan = Encoding.ASCII.GetBytes("ABC-42\r");
            s.Send(scan);
            Until(() => Scans.Count > 0, "the scan");
            Assert.Equal(scan, Scans[0].Value);
            Assert.Equal(BTConnectionType.Server, Scans[0].Key.ConnectionType);
        }

        [Fact]
        public void XenonLinksIn_IsHandedOverToAClientAfterTheMenuCommands()
        {
            // The EZConfig commands are static and go at the front of the menu string sent to a
            // Xenon.
            BTMain.EZConfigCmdList = "BEPLVL0";
            Scanner s = Scanner("(00:10:20:30:42:01)", "Xenon 1902g");
            s.OnCommand(Encoding.ASCII.GetBytes("BT_RMV."), Encoding.ASCII.GetBytes("BT_DNG1\u0006;BT_RMV\u0006."), true);
            Start(s);
            s.Dial(ListenPort);

            byte[] menu = s.WaitFor(Encoding.ASCII.GetBytes("BT_RMV."));
            // The menu is the same prefix as in CommandTests, then the EZConfig commands, BT_DNG1
            // and BT_RMV., joined by ';'.
            Assert.Equal("\u0016M\rBEPLVL0;BT_DNG1;BT_RMV.", Encoding.ASCII.GetString(menu));
            UntilListed(s, BTConnectionType.Client);
            // After the menu the host dials the scanner once as a client.
            Assert.Equal(1, s.Accepted);
        }

        [Fact]
        public void ScannerNotAllowed_IsSentTheIscpDisconnect()
        {
            // With the filter on and this address never added, the scanner is not allowed.
            BTFilter.Filter = true;
            Scanner s = Scanner("(00:10:20:30:42:02)", "SF61B 0016A4", 7936);
            s.OnCommand(Disconnect, DisconnectOk);
            s.OnCommand(Ack, new byte[0], true);
            Start(s);
            s.Dial(ListenPort);
            s.WaitFor(Disconnect);
            s.WaitUnlinked();
            Until(() => !BTMain.GetBTDeviceList().Any(d => d.Address == s.Address), "the server gone from the list");
        }

        [Fact]
        public void UnpairedScanner_IsPairedByTheAuthenticator()
        {
            Scanner pin = Scanner("(00:10:20:30:42:03)", "SF61B 0016A4", 7936, false, "4321");
            // This scanner has no PIN, so it is paired through the authentication request rather
            // than a PIN request.
            Scanner ssp = Scanner("(00:10:20:30:42:04)", "SF61B 0016A4", 7936, false, null);
            PinAnswer = "4321";
            Start(pin, ssp);
            Server(pin);
            Assert.Contains(pin.Address, PinRequests);
            Server(ssp);
        }

        [Fact]
        public void UnpairedScanner_WithTheWrongPinOrNotAllowed_IsRefused()
        {
            Scanner wrong = Scanner("(00:10:20:30:42:05)", "SF61B 0016A4", 7936, false, "4321");
            Scanner filtered = Scanner("(00:10:20:30:42:06)", "SF61B 0016A4", 7936, false, null);
            Start(wrong, filtered);
            // No PinAnswer is set here, so the PIN check fails and the link is dropped.
            wrong.Dial(ListenPort);
            wrong.WaitUnlinked();
            BTFilter.Filter = true;
            filtered.Dial(ListenPort);
            filtered.WaitUnlinked();
            // Neither refused scanner is left in the list.
            Assert.Empty(BTMain.GetBTDeviceList());
        }
    }
}
