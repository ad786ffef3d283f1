namespace DraneBex
{
    /// <summary>
    /// Scanner-control (ISCP) framing. A high-level message is 'S', the sequence as the digit
    /// '0' + sequence, then the message itself; on the link it travels in a link-level frame, STX
    /// 0x02, the payload, ETX 0x03. A scanner answers a request with the request's sequence and a
    /// message that starts with the request's first byte plus 0x80, or 'B' for the battery level;
    /// a framed reply to sequence 0 therefore starts 02 53 30.
    /// </summary>
    internal static class ISCP
    {
        #region Messages

        /// <summary>
        /// Asks for the firmware versions of the sub systems; the reply message starts 0xC4.
        /// </summary>
        internal static readonly byte[] STR_FW_ver = new byte[] { 0x44 };

        /// <summary>
        /// Asks for the battery level; the reply message starts 'B', then the level in percent.
        /// </summary>
        internal static readonly byte[] STR_FW_batt = new byte[] { 0x62 };

        /// <summary>
        /// Asks the scanner to drop the link.
        /// </summary>
        internal static readonly byte[] SW_Disconnect = new byte[] { 0x58 };

        /// <summary>
        /// A scanner's message for an accepted command: 'R' and result code 0.
        /// </summary>
        internal static readonly byte[] Result_Ok = new byte[] { 0x52, 0x00 };

        /// <summary>
        /// The payload of the link-level acknowledgement, ACK.
        /// </summary>
        internal static readonly byte[] LL_Ack = new byte[] { 0x06 };

        /// <summary>
        /// Older SF51 firmware takes whole frames as they are: sequence 0 and a zero parameter
        /// byte after the message.
        /// </summary>
        internal static readonly byte[] STR_FW_ver_Old = new byte[] { 0x02, 0x53, 0x30, 0x44, 0x00, 0x03 };
        internal static readonly byte[] SW_Disconnect_Old = new byte[] { 0x02, 0x53, 0x30, 0x58, 0x00, 0x03 };

        #endregion

        #region Framing

        /// <summary>
        /// The link-level frame: STX, the payload, ETX.
        /// </summary>
        internal static byte[] BuildFrameLL(byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 2];
            frame[0] = 0x02;
            payload.CopyTo(frame, 1);
            frame[frame.Length - 1] = 0x03;
            return frame;
        }

        /// <summary>
        /// The high-level message 'S', '0' + sequence, message; framed wraps it in a link-level
        /// frame, else it is left bare.
        /// </summary>
        internal static byte[] BuildFrameHL(byte[] message, byte sequence, bool framed)
        {
            byte[] hl = new byte[message.Length + 2];
            hl[0] = 0x53;
            hl[1] = (byte)('0' + sequence);
            message.CopyTo(hl, 2);
            return framed ? BuildFrameLL(hl) : hl;
        }

        /// <summary>
        /// True when pattern occurs in data as one run, found by the clients' byte search.
        /// </summary>
        internal static bool ByteContains(byte[] data, byte[] pattern)
        {
            return BTClients.SearchP(data, pattern) > -1;
        }

        #endregion
    }
}
