// Stand-in for the wcl Bluetooth library: not the vendor's code. See README.md.
namespace wcl
{
    /// <summary>
    /// The result codes that the stand-in returns.
    /// </summary>
    public static class wclErrors
    {
        public const int WCL_E_SUCCESS = 0;
        public const int WCL_E_UNABLE_CONNECT = 0x00010001;
        public const int WCL_E_CONNECTION_EXISTS = 0x00010002;
        public const int WCL_E_BLUETOOTH_API_NOT_AVAILABLE = 0x00010003;
        public const int WCL_E_ACCESS_DENIED = 0x00010004;

        /// <summary>
        /// A readable text for a result code.
        /// </summary>
        public static string wclGetErrorMessage(int error)
        {
            switch (error)
            {
                case WCL_E_SUCCESS: return "Success.";
                case WCL_E_UNABLE_CONNECT: return "Unable to connect to the remote device.";
                case WCL_E_CONNECTION_EXISTS: return "A connection exists or is being made.";
                case WCL_E_BLUETOOTH_API_NOT_AVAILABLE: return "The Bluetooth API is not available.";
                case WCL_E_ACCESS_DENIED: return "Access denied: the remote device refused authentication.";
                default: return "Unknown error 0x" + error.ToString("X8") + ".";
            }
        }
    }
}
