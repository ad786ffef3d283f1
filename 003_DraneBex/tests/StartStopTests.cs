using System.IO;
using System.Linq;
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
            Scanner[] scanners = Enumerable.Range(0, 8).Select(i => Scanner("(00:10:20:30:41:0" + i + ")", "SF61B 0016A4 #" + i, 7936)).ToArray();
            WriteRadio("radio baWidComm (00:1A:7D:DA:71:14)", scanners);
            BTMain.Start();

            Assert.Contains("WidComm (00:1A:7D:DA:71:14)", Stacks);
            for (int i = 0; i < 7; i++)
            {
                Server(scanners[i]);
            }
            scanners[7].Dial(ListenPort);
            scanners[7].WaitUnlinked();

            BTMain.Stop();
            scanners[0].WaitUnlinked();
        }

        [Fact]
        public void Start_SeveralRadios_TheHostPicksOrTheFirstIsTaken()
        {
            string[] offered = null;
            string answer = "BlueSoleil";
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
        public void Start_NoRadio_ARadioPluggedInLaterIsTaken()
        {
            Scanner s = Scanner("(00:10:20:30:41:10)", "SF61B 0016A4", 7936);
            WriteRadio("# no radio yet", s);
            BTMain.Start();
            Assert.True(HasError("No bluetooth stack found"));

            File.AppendAllText(RadioFile, "radio baToshiba (00:1A:7D:DA:71:16)\n");
            Until(() => Stacks.Contains("Toshiba (00:1A:7D:DA:71:16)"), "the new stack");
            Server(s);
        }
    }
}
