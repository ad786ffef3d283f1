// Stand-in for the wcl Bluetooth library: not the vendor's code. See README.md.
namespace wclCommon
{
    /// <summary>
    /// A serial device; there are none on this host.
    /// </summary>
    public class wclSerialDevice
    {
    }

    /// <summary>
    /// A virtual COM port; there are none on this host.
    /// </summary>
    public class wclVirtualCOMPort
    {
    }
}
