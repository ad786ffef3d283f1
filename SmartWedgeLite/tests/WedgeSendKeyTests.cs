/*
 * Checks WedgeSendKey's conversion of scanner bytes into SendKeys text: each test builds a byte
 * array from mixed string and numeric parts, converts it, and compares the result with the
 * expected key string. One test flips the shared SWL.Default.UTF8 setting, and its finally block
 * always restores false so later tests convert in byte mode.
 */
using System.Text;
using SmartWedgeLite.Properties;
using Xunit;

// The modifier state of WedgeSendKey is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartWedgeLite.Tests
{
    /// <summary>
    /// Turns scanner bytes into SendKeys text through WedgeSendKey, as the wedge does.
    /// </summary>
    public class WedgeSendKeyTests
    {
        #region Helpers

        /// <summary>
        /// One byte a character, so that the ISCP bytes above 0x7F come back as themselves.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        /// <summary>
        /// Strings go in one byte per character; any other part goes through Convert.ToByte, so a
        /// number outside 0 to 255 throws. Bytes("A", 0xFF) gives { 0x41, 0xFF }.
        /// </summary>
        static byte[] Bytes(params object[] parts)
        {
            var all = new System.Collections.Generic.List<byte>();
            foreach (object part in parts)
            {
                if (part is string) { all.AddRange(Latin1.GetBytes((string)part)); }
                else { all.Add(System.Convert.ToByte(part)); }
            }
            return all.ToArray();
        }

        static string Convert(params object[] parts)
        {
            // Decoding with Latin1 means a byte passed through literally comes back as the
            // character of the same value.
            return WedgeSendKey.ConvertWedgeChars(Bytes(parts), Latin1);
        }

        #endregion

        #region Jobs

        [Fact]
        public void Scan_BecomesSendKeysText()
        {
            // "A" passes unchanged, the pair 0xFF 0x01 becomes {ENTER}, and "B" follows.
            Assert.Equal("A{ENTER}B", Convert("A", 0xFF, 0x01, "B"));
        }

        [Fact]
        public void Utf8Mode_EscapesOnlyWithoutKeyTranslation()
        {
            SWL.Default.UTF8 = true;
            try
            {
                // In UTF-8 mode the bytes above 0x7F and the 0x01 come back unchanged; only the
                // reserved "+" is wrapped.
                byte[] input = Encoding.UTF8.GetBytes("\u00e4+b\u00ff\u0001");
                Assert.Equal("\u00e4{+}b\u00ff\u0001", WedgeSendKey.ConvertWedgeChars(input, Encoding.UTF8));
            }
            finally
            {
                SWL.Default.UTF8 = false;
            }
        }

        [Fact]
        public void ReplaceEscapeChars_WrapsEachReservedCharacter()
        {
            // "x" and "-" are not reserved, so they stay bare.
            byte[] result = WedgeSendKey.ReplaceEscapeChars(Encoding.ASCII.GetBytes("{}()[]^%+~x-"), Encoding.ASCII);
            Assert.Equal("{{}{}}{(}{)}{[}{]}{^}{%}{+}{~}x-", Encoding.ASCII.GetString(result));
        }

        #endregion

        #region Rules

        [Fact]
        public void PlainText_PassesWithReservedCharactersEscaped()
        {
            Assert.Equal("a{+}b{%}", Convert("a+b%"));
        }

        [Fact]
        public void PrefixBytes_GiveKeysOrTheirLiteralSecondByte()
        {
            Assert.Equal("x{TAB}", Convert("x", 0x81, 0x08));
            // A doubled prefix byte yields that byte itself as a character.
            Assert.Equal("\u0081\u00ff", Convert(0x81, 0x81, 0xFF, 0xFF));
            Assert.Equal("{F12}{DEL}", Convert(0xFF, 35, 0xFF, 0x00));
            Assert.Equal("{F14}+{F5}", Convert(0xFF, 37, 0x81, 40));
        }

        [Fact]
        public void CodesOutsideTheTable_GiveNothing()
        {
            // An unknown code after a prefix drops both bytes, leaving only "a" and "b".
            Assert.Equal("ab", Convert("a", 0xFF, 64, 0x81, 0x7F, 0xFF, 60, "b"));
        }

        [Fact]
        public void Modifiers_ToggleAPrefixOutsideBraces()
        {
            Assert.Equal("^a{+}^b", Convert(0xFF, 22, "a+b"));
            // After 0xFF 50, only "+" still prefixes "b".
            Assert.Equal("^+a+b", Convert(0xFF, 22, 0xFF, 23, "a", 0xFF, 50, "b"));
            Assert.Equal("%a%^b", Convert(0xFF, 52, "a", 0xFF, 22, "b"));
            // A held modifier prefixes only plain characters, never a braced escape.
            Assert.Equal("^a{}}^b", Convert(0xFF, 22, "a}b"));
        }

        [Fact]
        public void Modifiers_FromATableEntryMergeWithHeldOnesAndResetEachScan()
        {
            // The table entry's own modifier joins the held one and both stay held for "a"; the
            // next call starts with none.
            Assert.Equal("^+{TAB}^+a", Convert(0xFF, 22, 0xFF, 10, "a"));
            Assert.Equal("a", Convert("a"));
        }

        [Fact]
        public void Sequence8D_GivesKeysUntilItsEndOrALiteral8D()
        {
            // 0x8D opens a run of key codes that ends at the next 0x8D or at the end of input.
            Assert.Equal("{ENTER}{TAB}c", Convert(0x8D, 0x01, 0x08, 0x8D, "c"));
            Assert.Equal("\u008dc", Convert(0x8D, 0x8D, "c"));
            Assert.Equal("a{ENTER}{TAB}", Convert("a", 0x8D, 0x01, 0x08));
        }

        [Fact]
        public void Sequence8F_SkipsUpToFFOrGivesALiteralFF()
        {
            // 0x8F drops everything through the next 0xFF, unless 0xFF follows at once.
            Assert.Equal("aB", Convert("a", 0x8F, "xy", 0xFF, "B"));
            Assert.Equal("\u00ffc", Convert(0x8F, 0xFF, "c"));
        }

        [Fact]
        public void Sequence90_GivesOnlyAFollowingNul()
        {
            Assert.Equal("\0c", Convert(0x90, 0x00, "c"));
            // 0x90 without a following 0x00 vanishes, and the next byte is kept.
            Assert.Equal("c", Convert(0x90, "c"));
        }

        #endregion
    }
}
