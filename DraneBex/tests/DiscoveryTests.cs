/*
 * Tests BTDiscovery.DiscoverDevices, which reports through BTEvents.OnDiscoveryComplete. The quick
 * pass reports with canrestart false and the slow pass with canrestart true. A handler records
 * every report in a locked list, and the test waits for the slow one. It then checks the order of
 * the passes, the device names, and the class mapping of each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DraneBex.Tests
{
    /// <summary>
    /// BTDiscovery.DiscoverDevices: a quick pass, then a slow one.
    /// </summary>
    public class DiscoveryTests : Host
    {
        /// <summary>
        /// Each entry is one report: the devices and the canrestart flag. Every access takes the
        /// lock, because reports and test reads can overlap.
        /// </summary>
        readonly List<Tuple<BTDevice[], bool>> m_Found = new List<Tuple<BTDevice[], bool>>();

        void OnDiscoveryComplete(BTDevice[] devices, bool canrestart)
        {
            lock (m_Found) { m_Found.Add(Tuple.Create(devices, canrestart)); }
        }

        [Fact]
        public void DiscoverDevices_ReportsBothPassesAndMarksIntermecScanners()
        {
            Scanner a = Scanner("(00:10:20:30:43:00)", "CK71", 525568);
            Scanner b = Scanner("(00:10:20:30:43:01)", "CN51", 525848);
            Scanner c = Scanner("(00:10:20:30:43:02)", "SF61B 0016A4", 7936);
            Start(a, b, c);
            BTEvents.OnDiscoveryComplete += OnDiscoveryComplete;
            try
            {
                BTDiscovery.DiscoverDevices();
                // The slow pass is the report with canrestart true.
                Until(() => { lock (m_Found) { return m_Found.Any(f => f.Item2); } }, "the slow pass");
            }
            finally
            {
                BTEvents.OnDiscoveryComplete -= OnDiscoveryComplete;
            }
            Tuple<BTDevice[], bool>[] found;
            lock (m_Found) { found = m_Found.ToArray(); }
            // The first report must be the quick pass.
            Assert.False(found[0].Item2);
            foreach (Tuple<BTDevice[], bool> pass in found)
            {
                Assert.Equal(new[] { "CK71", "CN51", "SF61B 0016A4" }, pass.Item1.Select(d => d.Name).ToArray());
                // Class values 525568 and 525848 come out as CODIntermecScanner, and 7936 as
                // CODUnknown.
                Assert.Equal(new[] { BTDevCOD.CODIntermecScanner, BTDevCOD.CODIntermecScanner, BTDevCOD.CODUnknown }, pass.Item1.Select(d => d.ClassOfDevice).ToArray());
            }
        }

        [Fact]
        public void DiscoverDevices_NothingFound_RaisesTheError()
        {
            // Starts with no scanners, so discovery finds nothing.
            Start();
            BTDiscovery.DiscoverDevices();
            Until(() => HasError("Discovery found no Bluetooth device!"), "the error");
        }
    }
}
