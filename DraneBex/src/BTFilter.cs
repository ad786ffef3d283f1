/*
 * Keeps an allow-list of device addresses, stored lowercased so matching ignores case. While
 * Filter is on, Update removes any listed device that is not on it, and IsAllowed rejects such
 * addresses.
 */
using System;
using System.Collections.Generic;

namespace DraneBex
{
    public static class BTFilter
    {
        public static bool Filter = false;
        /// <summary>
        /// Add does not check for duplicates, so one address can appear more than once.
        /// </summary>
        static List<string> m_AllowedDevices = new List<string>();

        public static void Clear()
        {
            m_AllowedDevices.Clear();
        }

        public static void Update()
        {
            if (!Filter)
                return;

            BTDevice[] devices = BTMain.GetBTDeviceList();
            foreach (BTDevice dev in devices)
            {
                // Lowercasing here matches the stored form, so "AA:BB" and "aa:bb" count as the
                // same device.
                if (!m_AllowedDevices.Contains(dev.Address.ToLower()))
                    BTMain.RemoveDevice(dev.Address);
            }
        }

        public static void AddDevice(string address)
        {
            m_AllowedDevices.Add(address.ToLower());
            // Listeners receive an array copy of the whole list after each addition.
            BTEvents.UpdateFilterListTrigger(m_AllowedDevices.ToArray());
        }

        internal static bool IsAllowed(string address)
        {
            // With Filter off, every address passes.
            if (!Filter || m_AllowedDevices.Contains(address.ToLower()))
                return true;
            else
                return false;
        }
    }
}
