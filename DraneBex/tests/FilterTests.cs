/*
 * Tests BTFilter end to end. Adding an address reports the filter list, and turning the filter on
 * and calling Update drops connected scanners that are not allowed. Adds of addresses outside the
 * list are then ignored.
 */
using System.Linq;
using Xunit;

namespace DraneBex.Tests
{
    /// <summary>
    /// BTFilter: the host's list of the scanners it allows.
    /// </summary>
    public class FilterTests : Host
    {
        [Fact]
        public void Filter_KeepsOnlyTheAllowedScanners()
        {
            string[] filterList = null;
            BTEvents.UpdateFilterListeventHandler onList = addresses => filterList = addresses;
            BTEvents.OnUpdateFilterList += onList;
            Scanner allowed = Scanner("(00:10:20:30:4A:00)", "Xenon 1902g");
            Scanner other = Scanner("(00:10:20:30:4A:01)", "Xenon 1902g");
            Scanner late = Scanner("(00:10:20:30:4A:02)", "Xenon 1902g");
            try
            {
                BTFilter.AddDevice(allowed.Address);
                // The reported list keeps the parentheses but is lower-cased: "4A" becomes "4a".
                Assert.Equal(new[] { "(00:10:20:30:4a:00)" }, filterList);
            }
            finally
            {
                BTEvents.OnUpdateFilterList -= onList;
            }
            Start(allowed, other, late);
            BTMain.AddDevice(allowed.Address);
            BTMain.AddDevice(other.Address);
            UntilListed(allowed, BTConnectionType.Client);
            UntilListed(other, BTConnectionType.Client);

            BTFilter.Filter = true;
            // Update applies the filter to links already made, so the scanner that is not allowed
            // is dropped.
            BTFilter.Update();
            other.WaitUnlinked();
            BTMain.AddDevice(late.Address);
            Assert.Equal(new[] { allowed.Address }, BTMain.GetBTDeviceList().Select(d => d.Address).ToArray());
            // The late scanner is neither listed nor dialed.
            Assert.Equal(0, late.Accepted);
        }
    }
}
