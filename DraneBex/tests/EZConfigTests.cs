/*
 * Tests BTMain.ParseEZConfigFile on temporary files, with no radio or Host fixture. It checks the
 * command string stored in BTMain.EZConfigCmdList.
 */
using System.IO;
using Xunit;

namespace DraneBex.Tests
{
    /// <summary>
    /// BTMain.ParseEZConfigFile: the menu commands of an EZConfig file, which need no radio.
    /// </summary>
    public class EZConfigTests
    {
        [Fact]
        public void ParseEZConfigFile_PairsNamesWithValues()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "<Config><CommandName>BEPLVL</CommandName><CurrentValue>0</CurrentValue><CommandName>PAPSPC</CommandName><CurrentValue>1</CurrentValue></Config>");
                BTMain.ParseEZConfigFile(file);
                // Each CommandName is joined to the CurrentValue after it, and the pairs are
                // separated by ';'.
                Assert.Equal("BEPLVL0;PAPSPC1", BTMain.EZConfigCmdList);
                File.WriteAllText(file, "<Config/>");
                BTMain.ParseEZConfigFile(file);
                // A config with no commands leaves an empty string, not the earlier list.
                Assert.Equal("", BTMain.EZConfigCmdList);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
