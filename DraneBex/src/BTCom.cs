/*
 * Holds RedirectCOM, which only constructs a wcl serial device object and a wcl virtual COM port
 * object as locals.
 */
using wcl;
using wclCommon;

namespace DraneBex
{
    static class BTCom
    {
        public static void RedirectCOM()
        {
            wclSerialDevice port = new wclSerialDevice();
            wclVirtualCOMPort vcom = new wclVirtualCOMPort();
        }
    }
}
