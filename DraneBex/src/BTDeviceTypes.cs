/*
 * Enumerations for device class, connection role and device connection status.
 */
namespace DraneBex
{
    public enum BTDevCOD { CODIntermecScanner=0x00, CODUnknown=1}

    public enum BTConnectionType { Client, Server, Unknown}

    public enum BTDevStatus { Connected, Disconnected }

}
