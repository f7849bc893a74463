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
            while (ecommlib.FindNextDevice(deviceSearch, out info))
            {
                devices.Add(new ECOMDeviceInfo(info.SerialNumber));
            }
            ecommlib.CloseDeviceSearch(deviceSearch);
            return devices;
        }
    }
}
