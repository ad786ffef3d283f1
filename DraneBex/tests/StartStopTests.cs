/*
 * Tests BTMain.Start and Stop against radios described in a radio file. The tests check the stack
 * picked when there are one, several or no radios, the limit of seven listening servers, and that
 * pairing and discovery happen only once after a restart. They also check that the servers start
 * listening again when the radio file changes while the host runs.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DraneBex.Tests
{
    /// <summary>
    /// BTMain.Start and Stop: the radio is selected, the authenticator and servers start.
    /// </summary>
    public class StartStopTests : Host
    {
        [Fact]
        public void Start_OneRadio_IsSelectedAndSevenServersListen()
        {
            // Eight scanners, addresses 41:00 to 41:07, all served by one radio line.
            Scanner[] scanners = Enumerable.Range(0, 8).Select(i => Scanner("(00:10:20:30:41:0" + i + ")", "SF61B 0016A4 #" + i, 7936)).ToArray();
            WriteRadio("radio baWidComm (00:1A:7D:DA:71:14)", scanners);
            BTMain.Start();

            // Each Stacks entry is the stack name followed by the radio address.
            Assert.Contains("WidComm (00:1A:7D:DA:71:14)", Stacks);
            for (int i = 0; i < 7; i++)
            {
                Server(scanners[i]);
            }
            // Seven servers are full, so the eighth scanner is dropped.
            scanners[7].Dial(ListenPort);
            scanners[7].WaitUnlinked();

            BTMain.Stop();
            // Stop also drops scanners that are linked.
            scanners[0].WaitUnlinked();
        }

        [Fact]
        public void Start_SeveralRadios_TheHostPicksOrTheFirstIsTaken()
        {
            string[] offered = null;
            string answer = "BlueSoleil";
            // The handler sees the offered stack names and sets its choice by ref.
            BTEvents.StackSelectionEventHandler pick = (string[] stacks, ref string selected) => { offered = stacks; selected = answer; };
            BTEvents.OnStackSelection += pick;
            try
            {
                WriteRadio(RADIO + "\nradio baBlueSoleil (00:1A:7D:DA:71:15)");
                BTMain.Start();
                Assert.Equal(new[] { "Microsoft", "BlueSoleil" }, offered);
                Assert.Contains("BlueSoleil (00:1A:7D:DA:71:15)", Stacks);
                // With BlueSoleil the device list is refreshed every 1.2 s.
                int lists = Lists.Count;
                Until(() => Lists.Count >= lists + 2, "two refreshes of the device list", 5);
                BTMain.Stop();

                // A name that is not offered raises the error, and the first stack, Microsoft, is
                // taken.
                answer = "Nowhere";
                BTMain.Start();
                Assert.True(HasError("No bluetooth stack selected"));
                Assert.Contains("Microsoft (00:1A:7D:DA:71:13)", Stacks);
            }
            finally
            {
                BTEvents.OnStackSelection -= pick;
            }
        }

        [Fact]
        public void Restart_PairsAndDiscoversOnce()
        {
            // The counters are incremented with Interlocked because the handler and the test
            // thread both touch them.
            int quickPasses = 0, slowPasses = 0;
            BTEvents.DiscoveryCompleteEventHandler count = (devices, canrestart) =>
            {
                if (canrestart) { Interlocked.Increment(ref slowPasses); } else { Interlocked.Increment(ref quickPasses); }
            };
            Scanner s = Scanner("(00:10:20:30:41:20)", "SF61B 0016A4", 7936, false, "1234");
            PinAnswer = "1234";
            Start(s);
            // After the restart the scanner must pair once, and one discovery must give one quick
            // pass.
            BTMain.Stop();
            BTMain.Start();
            Server(s);
            Assert.Single(PinRequests);

            BTEvents.OnDiscoveryComplete += count;
            try
            {
                BTDiscovery.DiscoverDevices();
                Until(() => slowPasses > 0, "the slow pass");
            }
            finally
            {
                BTEvents.OnDiscoveryComplete -= count;
            }
            Assert.Equal(1, quickPasses);
        }

        [Fact]
        public void StackChange_ClosesTheServersAndListensAgain()
        {
            Scanner s = Scanner("(00:10:20:30:41:30)", "SF61B 0016A4", 7936);
            Start(s);
            Server(s);

            // Adding a radio line while running closes the servers, which drops the scanner.
            File.AppendAllText(RadioFile, "radio baWidComm (00:1A:7D:DA:71:14)\n");
            s.WaitUnlinked();
            // The new servers listen once the radio is selected again.
            Until(() => HasError("No bluetooth stack selected"), "the radio selected again");
            // Gives the new servers time to listen before the scanner dials again.
            Thread.Sleep(500);
            Server(s);
        }

        [Fact]
        public void Start_NoRadio_ARadioPluggedInLaterIsTaken()
        {
            Scanner s = Scanner("(00:10:20:30:41:10)", "SF61B 0016A4", 7936);
            // A file with no radio line, so Start finds no stack.
            WriteRadio("# no radio yet", s);
            BTMain.Start();
            Assert.True(HasError("No bluetooth stack found"));

            // The radio added later is found without another Start, and it then serves the
            // scanner.
            File.AppendAllText(RadioFile, "radio baToshiba (00:1A:7D:DA:71:16)\n");
            Until(() => Stacks.Contains("Toshiba (00:1A:7D:DA:71:16)"), "the new stack");
            Server(s);
        }
    }
}
