// Stand-in for the wcl Bluetooth library and the radio: not the vendor's code. See README.md.
using System;
using System.Threading;

namespace wcl
{
    /// <summary>
    /// Loads the Bluetooth API: the radios of the radio file become available, and a change of
    /// its radio lines (a stack plugged in or out) raises OnChanged.
    /// </summary>
    public class wclAPI
    {
        const int WATCH_PERIOD = 250;                                   // ms between two reads of the radio lines
        volatile bool m_Loaded;

        public event EventHandler OnChanged;
        public event EventHandler AfterLoad;

        public int Load()
        {
            if (m_Loaded) { return wclErrors.WCL_E_SUCCESS; }
            m_Loaded = true;
            wclStack.Load(this);
            Thread watch = new Thread(Watch);
            watch.IsBackground = true;
            watch.Start(wclStack.RadioLines());
            if (AfterLoad != null) { AfterLoad(this, EventArgs.Empty); }
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Unload()
        {
            if (!m_Loaded) { return wclErrors.WCL_E_SUCCESS; }
            m_Loaded = false;
            wclStack.Unload(this);
            return wclErrors.WCL_E_SUCCESS;
        }

        void Watch(object radioLines)
        {
            string last = (string)radioLines;
            while (m_Loaded)
            {
                Thread.Sleep(WATCH_PERIOD);
                string now = wclStack.RadioLines();
                if (now == last || !m_Loaded) { continue; }
                last = now;
                EventHandler handler = OnChanged;
                if (handler != null) { handler(this, EventArgs.Empty); }
            }
        }
    }
}
