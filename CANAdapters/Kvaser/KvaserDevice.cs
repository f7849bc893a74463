/*
 * Lists every CAN channel the Kvaser library reports and builds one KvaserDeviceInfo for each,
 * filled with its global index, device description, channel number on its card and card serial
 * number.
 */
using System.Collections.Generic;
using CANAdapters;
using Microsoft.Win32;

namespace CANAdapters.Kvaser
{
    public class KvaserDevice
    {
        public static List<KvaserDeviceInfo> FindAvailableDevices()
        {
            List<KvaserDeviceInfo> devices = new List<KvaserDeviceInfo>();

            int numChannels;

            DynCanlib.canGetNumberOfChannels(out numChannels);

            // If the library reports zero channels, the loop never runs and an empty list is
            // returned.
            for (int i = 0; i < numChannels; i++)
            {
                KvaserDeviceInfo di = new KvaserDeviceInfo();
                di.Channel = i;

                object deviceDescrAsciiObj;
                DynCanlib.canGetChannelData(i, canChannelData.canCHANNELDATA_DEVDESCR_ASCII, out deviceDescrAsciiObj);
                di.DeviceName = (string)deviceDescrAsciiObj;

                object chanNoOnCardObj;
                DynCanlib.canGetChannelData(i, canChannelData.canCHANNELDATA_CHAN_NO_ON_CARD, out chanNoOnCardObj);
                // Unboxing needs the returned object to hold exactly a uint; any other boxed type
                // throws InvalidCastException.
                di.ChannelOfDevice = (uint)chanNoOnCardObj;

                object cardSerialNoObj;
                DynCanlib.canGetChannelData(i, canChannelData.canCHANNELDATA_CARD_SERIAL_NO, out cardSerialNoObj);
                di.SerialNumber = cardSerialNoObj.ToString();

                devices.Add(di);
            }

            return devices;
        }
    }
}
