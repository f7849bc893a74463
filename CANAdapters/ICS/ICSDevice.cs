/*
 * Enumerates attached adapters of nine hardware types through the driver wrapper and turns each
 * physical device into one ICSDeviceInfo per network it offers, so a caller gets a flat list of
 * selectable device-network pairs. A failed native search surfaces as the ICSException thrown by
 * icsneoFindNeoDevices.
 */
using System.Collections.Generic;
using CANAdapters;

namespace CANAdapters.ICS
{
    class ICSDevice
    {
        public static IEnumerable<ICSDeviceInfo> FindAvailableDevices()
        {
            // The array is the buffer the driver fills; devnum goes in as its capacity of 255, and
            // the loop below reads its returned value as the number of entries filled.
            NeoDevice[] devs = new NeoDevice[255];
            int devnum = devs.Length;
            // Bitwise OR of exactly the nine types the switch below handles, so the search is
            // limited to them.
            const eHardwareTypes dtype = eHardwareTypes.NEODEVICE_DW_VCAN | eHardwareTypes.NEODEVICE_VCAN41 | eHardwareTypes.NEODEVICE_BLUE | eHardwareTypes.NEODEVICE_VCAN3 | eHardwareTypes.NEODEVICE_VCAN42 | eHardwareTypes.NEODEVICE_YELLOW | eHardwareTypes.NEODEVICE_RED | eHardwareTypes.NEODEVICE_FIRE | eHardwareTypes.NEODEVICE_FIRE2;

            icsNeoDll.icsneoFindNeoDevices(dtype, ref devs, ref devnum);
            List<ICSDeviceInfo> devices = new List<ICSDeviceInfo>();
            for (int i = 0; i < devnum; i++)
            {
                // A device type without a case adds nothing. Example: one FIRE2 device yields four
                // entries (HS, LS, HSCAN2, HSCAN3), all sharing the same NeoDevice and serial
                // number.
                switch (devs[i].DeviceType)
                {
                    case eHardwareTypes.NEODEVICE_BLUE:
                    case eHardwareTypes.NEODEVICE_RED:
                    case eHardwareTypes.NEODEVICE_VCAN3:
                    case eHardwareTypes.NEODEVICE_YELLOW:
                        devices.Add(new ICSDeviceInfo(devs[i], eNETWORK_ID.NETID_HS));
                        devices.Add(new ICSDeviceInfo(devs[i], eNETWORK_ID.NETID_LS));
                        break;
                    case eHardwareTypes.NEODEVICE_VCAN41:
                    case eHardwareTypes.NEODEVICE_DW_VCAN:
                        devices.Add(new ICSDeviceInfo(devs[i], eNETWORK_ID.NETID_HS));
                        break;
                    case eHardwareTypes.NEODEVICE_VCAN42:
                        devices.Add(new ICSDeviceInfo(devs[i], eNETWORK_ID.NETID_HS));
                        devices.Add(new ICSDeviceInfo(devs[i], eNETWORK_ID.NETID_HSCAN2));
                        break;
                    case eHardwareTypes.NEODEVICE_FIRE:
                    case eHardwareTypes.NEODEVICE_FIRE2:
                        devices.Add(new ICSDeviceInfo(devs[i], eNETWORK_ID.NETID_HS));
                        devices.Add(new ICSDeviceInfo(devs[i], eNETWORK_ID.NETID_LS));
                        devices.Add(new ICSDeviceInfo(devs[i], eNETWORK_ID.NETID_HSCAN2));
                        devices.Add(new ICSDeviceInfo(devs[i], eNETWORK_ID.NETID_HSCAN3));
                        break;
                }
            }
            return devices;
        }
    }
}
