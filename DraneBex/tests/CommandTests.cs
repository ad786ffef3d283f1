/*
 * Tests the host's commands to scanners that are already linked, both clients and servers. The
 * commands are writing bytes, removing devices, pulling firmware versions, and turning on the beep
 * on BEL. Scanners are primed with OnCommand, which sets the reply sent when an exact command
 * arrives. WaitFor waits for bytes to reach the scanner. CloseDialog reads fields from a dialog
 * that is opened and then closes it. The test passes or fails on the texts, progress values and
 * titles that the dialogs show.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DraneBex.Tests
{
    /// <summary>
    /// BTMain.Write, RemoveDevice, PullFwVersionfromDevice and the Beep-on-BEL commands.
    /// </summary>
    public class CommandTests : Host
    {
        /// <summary>
        /// Turns strings into the bytes the scanners send and match.
        /// </summary>
        static byte[] Ascii(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        [Fact]
        public void Write_ReachesClientsAndServers()
        {
            Scanner c = Scanner("(00:10:20:30:44:00)", "Xenon 1902g");
            Scanner v = Scanner("(00:10:20:30:44:01)", "SF61B 0016A4", 7936);
            Start(c, v);
            Client(c);
            Server(v);

            // Write returns true for a known address of either kind and false for an address not
            // in the list.
            Assert.True(BTMain.Write(c.Address, Ascii("to client")));
            Assert.True(BTMain.Write(v.Address, Ascii("to server")));
            c.WaitFor(Ascii("to client"));
            v.WaitFor(Ascii("to server"));
            Assert.False(BTMain.Write("(00:10:20:30:44:09)", Ascii("nobody")));
        }

        [Fact]
        public void RemoveDevice_ClosesEachKindItsOwnWay()
        {
            Scanner c = Scanner("(00:10:20:30:44:10)", "Xenon 1902g");
            Scanner sf61 = Scanner("(00:10:20:30:44:11)", "SF61B 0016A4", 7936);
            Scanner sf51 = Scanner("(00:10:20:30:44:12)", "SF51B 000FB3", 7936);
            Start(c, sf61, sf51);
            Client(c);
            Server(sf61);
            Server(sf51);
            // The SF61 is primed with one disconnect sequence and the SF51 with another, the two
            // different closes the test name refers to.
            sf61.OnCommand(ServerTests.Disconnect, ServerTests.DisconnectOk);
            sf61.OnCommand(ServerTests.Ack, new byte[0], true);
            sf51.OnCommand(new byte[] { 0x02, 0x53, 0x30, 0x58, 0x00, 0x03 }, new byte[0], true);

            BTMain.RemoveDevice(c.Address);
            c.WaitUnlinked();
            BTMain.RemoveDevice(sf61.Address);
            sf61.WaitUnlinked();
            BTMain.RemoveDevice(sf51.Address);
            sf51.WaitUnlinked();
            // The list must be empty once all three devices are removed.
            Until(() => BTMain.GetBTDeviceList().Length == 0, "an empty device list");
            // The SF51 worker gives the shared buffer back 500 ms after its disconnect.
            Thread.Sleep(600);
        }

        [Fact]
        public void PullFwVersion_XenonClient_ShowsRevinfThenPinfo()
        {
            Scanner s = Scanner("(00:10:20:30:44:20)", "Xenon 1902g");
            // Xenon firmware is read with REVINF and then P_INFO; the dialog lists each reply
            // after its command name and a colon.
            s.OnCommand(Ascii("REVINF."), Ascii("REVINF\r\nXenon 1902g FW 5.2\u0006."));
            s.OnCommand(Ascii("P_INFO."), Ascii("P_INFO\r\nSerial 17088\u0006."));
            Start(s);
            Client(s);

            BTMain.PullFwVersionfromDevice(s.Address);
            // Besides the text, this checks that the address is shown without parentheses and that
            // a device image is set.
            string[] shown = CloseDialog((FormFwVersions f) => new[] { f.textBoxVerString.Text, f.textBoxBDA.Text, (f.pictureBoxDeviceImg.Image != null).ToString() });

            Assert.StartsWith("REVINF:", shown[0]);
            Assert.Contains("Xenon 1902g FW 5.2", shown[0]);
            Assert.Contains("P_INFO:", shown[0]);
            Assert.Contains("Serial 17088", shown[0]);
            Assert.Equal("00:10:20:30:44:20", shown[1]);
            Assert.Equal("True", shown[2]);
        }

        [Fact]
        public void PullFwVersion_Sf61Server_ShowsVersionsAndBattery()
        {
            Scanner s = Scanner("(00:10:20:30:44:30)", "SF61B 0016A4", 7936);
            // The version reply carries the text "SF61B 01.02.03" between padding bytes; the
            // dialog shows it under "Sub system versions:".
            s.OnCommand(new byte[] { 0x02, 0x53, 0x30, 0x44, 0x03 },
                new byte[] { 0x02, 0x53, 0x30, 0xC4, 0, 0, 0, 0, 0, 0, 0, 0 }.Concat(Ascii("SF61B 01.02.03")).Concat(new byte[] { 0, 0, 0, 0x03 }).ToArray());
            // The battery reply carries 87, which appears as "87 %" and as the value of a visible
            // progress bar.
            s.OnCommand(new byte[] { 0x02, 0x53, 0x30, 0x62, 0x03 }, new byte[] { 0x02, 0x53, 0x30, 0x42, 0, 0, 0, 0, 0, 0, 87, 0x03 });
            Start(s);
            Server(s);

            BTMain.PullFwVersionfromDevice(s.Address);
            string[] shown = CloseDialog((FormFwVersions f) => new[] { f.textBoxVerString.Text, f.textBoxBatteryChargeState.Text, f.progressBar1.Value.ToString(), f.progressBar1.Visible.ToString() });

            Assert.Equal(new[] { "Sub system versions:\r\nSF61B 01.02.03", "87 %", "87", "True" }, shown);
            // After the dialog the host sends the Ack sequence to the scanner.
            s.WaitFor(ServerTests.Ack);
        }

        [Fact]
        public void PullFwVersion_Sf51WithNoAnswer_GivesTheScansBack()
        {
            // Both SF51 workers send this query and get no answer.
            byte[] versionOld = { 0x02, 0x53, 0x30, 0x44, 0x00, 0x03 };
            Scanner c = Scanner("(00:10:20:30:44:60)", "SF51B 000FB3", 7936);
            Scanner v = Scanner("(00:10:20:30:44:61)", "SF51B 000FB3", 7936);
            Start(c, v);
            Client(c);
            Server(v);

            BTMain.PullFwVersionfromDevice(c.Address);
            BTMain.PullFwVersionfromDevice(v.Address);
            c.WaitFor(versionOld);
            v.WaitFor(versionOld);
            // Each worker waits one second for the answer.
            Thread.Sleep(1500);
            // Once the workers give up, scans from both links must reach the host again.
            c.Send(Ascii("from client\r"));
            v.Send(Ascii("from server\r"));
            Until(() => Scans.Count == 2, "both scans");
        }

        [Fact]
        public void PullFwVersion_Sf61BatteryReplyWithoutTheLevel_IsNotSupported()
        {
            byte[] battery = { 0x02, 0x53, 0x30, 0x62, 0x03 };
            // This reply is one byte shorter than the one with the level, and for both client and
            // server it reads as "[not supported]".
            byte[] noLevel = { 0x02, 0x53, 0x30, 0x42, 0, 0, 0, 0, 0, 0x03 };
            Scanner c = Scanner("(00:10:20:30:44:70)", "SF61B 0016A4", 7936);
            Scanner v = Scanner("(00:10:20:30:44:71)", "SF61B 0016A4", 7936);
            c.OnCommand(battery, noLevel);
            v.OnCommand(battery, noLevel);
            Start(c, v);
            Client(c);
            Server(v);

            foreach (Scanner s in new[] { c, v })
            {
                BTMain.PullFwVersionfromDevice(s.Address);
                Assert.Equal("[not supported]", CloseDialog((FormFwVersions f) => f.textBoxBatteryChargeState.Text));
            }
        }

        [Fact]
        public void PullFwVersion_DisconnectedScanner_GetsTheWarning()
        {
            Scanner s = Scanner("(00:10:20:30:44:40)", "Xenon 1902g");
            // Disposed before starting, so AddDevice lists the scanner but cannot link to it.
            s.Dispose();
            Start(s);
            BTMain.AddDevice(s.Address);

            // Runs on its own thread because the warning box blocks until CloseDialog closes it.
            Thread host = new Thread(() => BTMain.PullFwVersionfromDevice(s.Address));
            host.Start();
            string title = CloseDialog((Form f) => f.Text);
            host.Join();
            Assert.Equal("W a r n i n g", title);
        }

        [Fact]
        public void BeepOnBel_EnablesOnceThenEchoesBel()
        {
            // The delay is static, so it is saved here and restored in finally.
            uint delay = BTMain.iBeepOnBellDelayValue;
            BTMain.iBeepOnBellDelayValue = 50;
            try
            {
                Scanner s = Scanner("(00:10:20:30:44:50)", "Xenon 1902g");
                s.OnCommand(Ascii("BELBEP1."), Ascii("BELBEP1\u0006."));
                Start(s);
                Client(s);

                BTMain.DoBeepOnBel(s.Address, true);
                byte[] first = s.WaitFor(new byte[] { 0x07 });
                // The first write is the enable command, framed like the other menu commands,
                // followed by one BEL byte.
                Assert.Equal(Ascii("\u0016M\rBELBEP1.\u0007"), first);

                BTMain.EchoBelCharToDevice(s.Address);
                // Waiting past the first write's length: exactly one byte more shows that the echo
                // sends only a BEL and does not repeat the enable.
                byte[] second = s.WaitFor(new byte[] { 0x07 }, first.Length);
                Assert.Equal(first.Length + 1, second.Length);
            }
            finally
            {
                BTMain.iBeepOnBellDelayValue = delay;
            }
        }
    }
}
