/*
 * Lists attached ECOM adapters through an ecommlib search handle and builds one ECOMDeviceInfo per
 * serial number found. The finally block closes the handle even when FindNextDevice throws, and a
 * search that finds nothing returns an empty list.
 */
using System.Collections.Generic;

namespace CANAdapters.ECOM
{
    public class ECOMDevice
    {
        public static IEnumerable<ECOMDeviceInfo> FindAvailableDevices()
        {
            var devices = new List<ECOMDeviceInfo>();
            var deviceSearch = ecommlib.StartDeviceSearch(ecommlib.SearchType.FIND_ALL);
            ecommlib.DeviceInfo info;
            try
            {
                while (ecommlib.FindNextDevice(deviceSearch, out info))
                {
                    devices.Add(new ECOMDeviceInfo(info.SerialNumber));
                }
            }
            finally
            {
                ecommlib.CloseDeviceSearch(deviceSearch);
            }
            return devices;
        }
    }
}
