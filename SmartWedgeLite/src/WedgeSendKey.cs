/*
 * Turns input bytes into a key-sequence string in which ^, % and + mark Ctrl, Alt and Shift, and
 * braced names such as {ENTER} stand for keys. ConvertWedgeChars resets the shared Modifiers
 * state, wraps reserved characters in braces through ReplaceEscapeChars, and then either decodes
 * the result whole or walks it byte by byte. The prefix bytes 0x81, 0xFF, 0x8D, 0x8F and 0x90 open
 * short sequences, and key codes inside them go through ProcessSpecialChar, which looks up
 * ISCPSpecialCharArray or toggles modifiers. Modifier flags live in static fields and carry from
 * byte to byte, so the active modifiers are prefixed to each plain character outside braces.
 */
using System;
using System.Collections;
using System.Text;
using SmartWedgeLite.Properties;

namespace SmartWedgeLite
{
    public static class WedgeSendKey
    {
        private const byte ISCP_0x00 = 0;
        private const byte ISCP_0x81 = 129;
        private const byte ISCP_0x8D = 141;
        private const byte ISCP_0x8F = 143;
        private const byte ISCP_0xFF = 255;
        private const byte ISCP_0x90 = 144;
        /// <summary>
        /// Key codes at or above this value produce no output in ProcessSpecialChar.
        /// </summary>
        private const byte ISCP_RANGE = 64;
        private const byte HSM_ESCAPE_CHAR = 255;

        /// <summary>
        /// These codes toggle a modifier instead of emitting text, and each left and right pair
        /// toggles the same flag in Modifiers.
        /// </summary>
        private const byte ISCP_LALT = 9;
        private const byte ISCP_LCTRL = 22;
        private const byte ISCP_LSHIFT = 23;
        private const byte ISCP_RALT = 52;
        private const byte ISCP_RCTRL = 50;
        private const byte ISCP_RSHIFT = 51;

        private static string MOD_ALT = "%";
        private static string MOD_CTRL = "^";
        private static string MOD_SHIFT = "+";
        
        /// <summary>
        /// Caret notation for control codes 0 to 31: index n from 1 to 26 gives ^ plus the nth
        /// letter, and indexes 0 and 28 hold empty strings.
        /// </summary>
        private static string[] SpecialCharArray = { "", "^A", "^B", "^C", "^D", "^E", "^F", "^G", "^H", "^I", "^J", "^K", 
                                                        "^L", "^M", "^N", "^O", "^P", "^Q", "^R", "^S", "^T", "^U", "^V", 
                                                        "^W", "^X", "^Y", "^Z", "^[", "", "^]", "^6", "^-" };

        /// <summary>
        /// Indexed by key code. Column 0 names the key and column 1 holds its output. A +, ^ or %
        /// in the output toggles that modifier in ProcessSpecialChar rather than being copied, and
        /// an empty output emits only the current modifier string.
        /// </summary>
        private static string[,] ISCPSpecialCharArray = new string[53, 2]
    {
        { "[Delete]", "{DEL}" },
        { "[Enter]", "{ENTER}" },
        { "[Return]", "{ENTER}" },
        { "[Send]", "{ENTER}" },
        { "[Field +]", "{PGUP}" },
        { "[Field Ex]", "{INSERT}" },
        { "[Home]", "{HOME}" },
        { "[End]", "{END}" },
        { "[Tab]", "{TAB}" },
        { "[Alt]", "" },
        { "[Bk Tab]", "+{TAB}" },
        { "[Bk Space]", "{BACKSPACE}" },
        { "[Right Arrow]", "{RIGHT}" },
        { "[Left Arrow]", "{LEFT}" },
        { "[Up Arrow]", "{UP}" },
        { "[Down Arrow]", "{DOWN}" },
        { "[Clear]", "" },
        { "[Field -]", "{PGDN}" },
        { "[Dup]", "" },
        { "[Escape]", "{ESCAPE}" },
        { "[Ln Feed]", "{DOWN}" },
        { "[Reset]", "" },
        { "[Ctrl L]", "" },
        { "[Shift L]", "" },
        { "[F1]", "{F1}" },
        { "[F2]", "{F2}" },
        { "[F3]", "{F3}" },
        { "[F4]", "{F4}" },
        { "[F5]", "{F5}" },
        { "[F6]", "{F6}" },
        { "[F7]", "{F7}" },
        { "[F8]", "{F8}" },
        { "[F9]", "{F9}" },
        { "[F10]", "{F10}" },
        { "[F11]", "{F11}" },
        { "[F12]", "{F12}" },
        { "[F13]", "{F13}" },
        { "[F14]", "{F14}" },
        { "[F15]", "{F15}" },
        { "[F16]", "{F16}" },
        { "[F17]", "+{F5}" },
        { "[F18]", "+{F6}" },
        { "[F19]", "+{F7}" },
        { "[F18]", "+{F8}" },
        { "[F19]", "+{F9}" },
        { "[F20]", "+{F10}" },
        { "[F21]", "+{F11}" },
        { "[F22]", "+{F12}" },
        { "[Page Up]", "{PGUP}" },
        { "[Page Dn]", "{PGDN}" },
        { "[Ctrl R]", "" },
        { "[Shift R]", "" },
        { "[Alt Gr]", "" }
    };
        
        /// <summary>
        /// Wraps each reserved character byte in braces so that it is later read as a literal, and
        /// copies other bytes unchanged. For example, a+b (61 2B 62) becomes a{+}b (61 7B 2B 7D
        /// 62).
        /// </summary>
        public static byte[] ReplaceEscapeChars(byte[] InputBytes, Encoding encoding)
        {
            ArrayList newbytes = new ArrayList();
            string temp;
            int i;
            byte b;

            for(i=0; i < InputBytes.Length; i++)
            {
                b = InputBytes[i];
                
                // Each byte is decoded on its own, so only single-byte characters can match the
                // cases below.
                temp = encoding.GetString(InputBytes, i, 1);

                switch (temp)
                {
                    case "{":
                    case "}":
                    case "(":
                    case ")":
                    case "[":
                    case "]":
                    case "^":
                    case "%":
                    case "+":
                    case "~":
                        newbytes.Add((byte)'{');
                        newbytes.Add(b);
                        newbytes.Add((byte)'}');
                        continue;
                }

                newbytes.Add(b);
            }

            // The ArrayList holds boxed bytes, and ToArray with the element type turns them back
            // into a byte[].
            return (byte[])newbytes.ToArray(typeof(byte));

        }
        
        /// <summary>
        /// Returns the key-sequence string for the input, using the encoding both to find reserved
        /// characters and to decode emitted bytes.
        /// </summary>
        public static string ConvertWedgeChars(byte[] InputBytes, Encoding encoding)
        {
            // The modifier flags are static and persist between calls, so they are cleared first.
            // Without this, a Shift toggled in one call would prefix the text of the next.
            Modifiers.Initialize();
            string returnstring = "";
            bool escapeseq = false;


            // Encode escape chars as escaped - this keeps them from being
            // attached to anything else - like {str(123)}
            InputBytes = ReplaceEscapeChars(InputBytes, encoding);

            // With the UTF8 setting on, the escaped bytes are decoded as a whole and no prefix
            // sequence is interpreted.
            if (SWL.Default.UTF8) 
            {
                return encoding.GetString(InputBytes);
            }

            for (int i = 0; i < InputBytes.Length; i++)
            {
                byte b = InputBytes[i];
                switch (b)
                {
                    // A prefix byte, 0x81 or 0xFF, followed by 0x81 or 0xFF emits that second byte
                    // literally. Any other following byte is a key code. Both forms consume two
                    // bytes, so FF 01 becomes "{ENTER}". A key code that is a reserved character was
                    // wrapped as "{c}" above: c is the key code, and the braces are consumed with it.
                    case ISCP_0x81:
                    case HSM_ESCAPE_CHAR:
                        if (InputBytes.Length > i + 1)
                        {
                            byte nextByte = InputBytes[i + 1];
                            // Here i moves onto the wrapped code c, and the i++ below moves it
                            // onto the closing brace, so FF { + } consumes four bytes.
                            if (nextByte == '{')
                            {
                                nextByte = InputBytes[i + 2];
                                i += 2;
                            }
                            switch (nextByte)
                            {
                                case ISCP_0x81:
                                case HSM_ESCAPE_CHAR:
                                    // Emits the second prefix byte itself, decoded, after the
                                    // active modifiers.
                                    returnstring = returnstring + GetModifiers(escapeseq) + encoding.GetString(InputBytes, i + 1, 1);
                                    break;
                                default:
                                    returnstring += ProcessSpecialChar(nextByte);
                                    break;
                            }
                            i++;
                        }
                        continue;
                    // 8D 8D emits a literal 0x8D. Otherwise each following byte is treated as a
                    // key code until the closing 0x8D or the end of the data.
                    case ISCP_0x8D:
                        if (InputBytes.Length > i + 1)
                        {
                            byte nextByte = InputBytes[i + 1];
                            if (nextByte != ISCP_0x8D)
                            {
                                // For example, 8D 0C 0C 8D yields {RIGHT}{RIGHT}. The loop stops
                                // with i on the last code, and the i++ below consumes the closing
                                // 8D.
                                while (nextByte != ISCP_0x8D && InputBytes.Length > i)
                                {
                                    returnstring += ProcessSpecialChar(nextByte);
                                    i++;
                                    nextByte = InputBytes.Length > i + 1 ? InputBytes[i + 1] : ISCP_0x8D;
                                }
                            }
                            else
                            {
                                returnstring = returnstring + GetModifiers(escapeseq) + encoding.GetString(InputBytes, i + 1, 1);
                            }
                            i++;
                        }
                        continue;
                    // 8F FF emits a literal 0xFF. Otherwise the bytes after 0x8F are skipped
                    // without output up to the next 0xFF, which the i++ below also consumes, so 8F
                    // 41 42 FF emits nothing.
                    case ISCP_0x8F:
                        if (InputBytes.Length > i + 1)
                        {
                            byte nextByte = InputBytes[i + 1];
                            if (nextByte != HSM_ESCAPE_CHAR)
                            {
                                while (nextByte != HSM_ESCAPE_CHAR && InputBytes.Length > i + 2)
                                {
                                    i++;
                                    nextByte = InputBytes[i + 1];
                                }
                            }
                            else
                            {
                                returnstring = returnstring + GetModifiers(escapeseq) + encoding.GetString(InputBytes, i + 1, 1);
                            }
                            i++;
                        }
                        continue;
                    // 90 00 emits a decoded 0x00 and consumes both bytes. After any other byte
                    // only the 0x90 is dropped, and the next byte is handled normally.
                    case ISCP_0x90:
                        if (InputBytes.Length > i + 1)
                        {
                            byte nextByte = InputBytes[i + 1];
                            if (nextByte == ISCP_0x00)
                            {
                                returnstring = returnstring + GetModifiers(escapeseq) + encoding.GetString(InputBytes, i + 1, 1);
                                i++;
                            }
                        }
                        continue;
                    // Characters inside braces, such as ENTER in {ENTER} or + in {+}, are emitted
                    // without the modifier prefix.
                    case (byte)'{':
                        escapeseq = true;
                        returnstring += encoding.GetString(InputBytes, i, 1);
                        continue;
                    // The brace mode stays on only when another brace follows. In {}} the first
                    // closing brace keeps it on so that the escaped brace gets no modifiers, and
                    // the last one turns it off.
                    case (byte)'}':
                        if (InputBytes.Length > i + 1)
                        {
                            escapeseq = InputBytes[i + 1] == '}';
                        }
                        else
                        {
                            escapeseq = false;
                        }
                        returnstring += encoding.GetString(InputBytes, i, 1);
                        continue;
                }
                // A plain byte is emitted after the modifiers that are toggled on. With Shift on,
                // a becomes +a.
                returnstring = returnstring + GetModifiers(escapeseq) + encoding.GetString(InputBytes, i, 1);
            }
            return returnstring;
        }

        /// <summary>
        /// Inside a brace sequence the prefix is suppressed, because a modifier there would become
        /// part of the braced key name.
        /// </summary>
        private static string GetModifiers(bool escapeseq)
        {
            if (escapeseq)
            {
                return "";
            }
            return Modifiers.m_ModString;
        }

        /// <summary>
        /// Maps a key code to output text and updates the shared modifier state. Modifier codes
        /// return an empty string.
        /// </summary>
        private static string ProcessSpecialChar(byte Input)
        {
            string returnstring = "";
            if (Input < ISCP_RANGE)
            {
                switch (Input)
                {
                    case ISCP_LALT:
                    case ISCP_RALT:
                        Modifiers.AltChange();
                        break;
                    case ISCP_LCTRL:
                    case ISCP_RCTRL:
                        Modifiers.CtrlChange();
                        break;
                    case ISCP_LSHIFT:
                    case ISCP_RSHIFT:
                        Modifiers.ShiftChange();
                        break;
                    default:
                        {
                            // Codes 53 to 63 pass the range check but have no table entry.
                            if (Input >= ISCPSpecialCharArray.GetLength(0))
                                return "";

                            string spec = ISCPSpecialCharArray[Input, 1];

                            // Each modifier sign in the table output is toggled in Modifiers and
                            // then stripped, so it reaches the output only through the modifier
                            // string.
                            if (spec.IndexOf(MOD_CTRL) > -1)
                            {
                                Modifiers.CtrlChange();
                                spec = spec.Replace(MOD_CTRL, "");
                            }

                            if (spec.IndexOf(MOD_ALT) > -1)
                            {
                                Modifiers.AltChange();
                                spec = spec.Replace(MOD_ALT, "");
                            }

                            if (spec.IndexOf(MOD_SHIFT) > -1)
                            {
                                Modifiers.ShiftChange();
                                spec = spec.Replace(MOD_SHIFT, "");
                            }

                            // The modifier string is read after the toggles, so it includes the
                            // table's own modifier, and that modifier stays on afterwards. Code 10
                            // gives "+{TAB}" and leaves Shift on for the following bytes.
                            returnstring = returnstring + Modifiers.m_ModString + spec;
                            break;
                        }
                }
            }
          
            return returnstring;
        }

        /// <summary>
        /// Holds the Ctrl, Alt and Shift flags and a string of their signs in the order they were
        /// turned on. The state is static, so it is shared by every call until Initialize runs.
        /// </summary>
        private static class Modifiers
        {
            private static bool modctrl = false;
            private static bool modalt = false;
            private static bool modshift = false;
            private static String modstring = "";

            /// <summary>
            /// Turning Ctrl on appends ^ and turning it off removes it. For example, Ctrl then
            /// Shift gives "^+", and toggling Ctrl again leaves "+".
            /// </summary>
            public static void CtrlChange()
            {
                modctrl = !modctrl;
                if (modctrl)
                    modstring += MOD_CTRL;
                else
                    modstring = modstring.Replace(MOD_CTRL, "");
            }

            public static void AltChange()
            {
                modalt = !modalt;
                if (modalt)
                    modstring += MOD_ALT;
                else
                    modstring = modstring.Replace(MOD_ALT, "");
            }

            public static void ShiftChange()
            {
                modshift = !modshift;
                if (modshift)
                    modstring += MOD_SHIFT;
                else modstring = modstring.Replace(MOD_SHIFT, "");

            }

            /// <summary>
            /// Read-only views of the state. Only the toggle methods and Initialize change it.
            /// </summary>
            public static string m_ModString { get { return modstring;  }}
            public static bool m_Ctrl { get { return modctrl; } }
            public static bool m_Alt { get { return modalt; } }
            public static bool m_Shift { get { return modshift; } }

            /// <summary>
            /// Clears all three flags and the sign string, so no modifier applies until a toggle
            /// runs.
            /// </summary>
            public static void Initialize()
            {
                modctrl = false;
                modalt = false;
                modshift = false;
                modstring = "";
            }
        }
    }
}
