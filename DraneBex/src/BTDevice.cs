/*
 * Carries one Bluetooth device's name, address, connection type, status and class-of-device. It is
 * built either from explicit values or from a wcl device record, whose name is read through the
 * selected radio. ToString joins name and address with one space.
 */
using System;
using wcl;

namespace DraneBex
{
    public class BTDevice
    {
        #region "public device properties"

        public String Name = "";
        public String Address = "";
        public BTConnectionType ConnectionType = BTConnectionType.Unknown;
        public BTDevStatus Status = BTDevStatus.Disconnected;
        public BTDevCOD ClassOfDevice = BTDevCOD.CODUnknown;
        #endregion

        #region "public methods"
        public BTDevice(string name, string address, BTConnectionType contype, BTDevStatus status)
        {
            Name = name;
            Address = address;
            ConnectionType = contype;
            Status = status;
        }
        /// <summary>
        /// This constructor marks the device as an Intermec scanner or not 
        /// </summary>
        /// <param name="device"></param>
        /// <param name="IsCODIntermecScanner"></param>
        internal BTDevice(wclBluetoothDevice device, bool IsCODIntermecScanner) : this(device) 
        {
           // Runs after the chained constructor has filled Name and Address; when the flag is
           // false, ClassOfDevice keeps its CODUnknown default.
           if (IsCODIntermecScanner) this.ClassOfDevice = BTDevCOD.CODIntermecScanner;
        }

        internal BTDevice(wclBluetoothDevice device)
        {
            int result = 0;
            // The name is only queried when a radio is selected; otherwise result stays 0 and Name
            // keeps its empty default. A failed query is reported through ErrorTrigger, but
            // Address is still copied below.
            if (BTMain.SelectedRadio != null) result = device.GetName(BTMain.SelectedRadio, ref Name);
            if (result != wclErrors.WCL_E_SUCCESS)
                BTEvents.ErrorTrigger(wclErrors.wclGetErrorMessage(result));
            Address = device.Address;
       }

        public override string ToString()
        {
            return Name + " " + Address;
        }
        #endregion
    }

}
