/*
 * Routes CAN adapter discovery and channel creation to the vendor-specific classes chosen by
 * CANAdapterType. FindAvailableTypes and the parameterless FindAvailableDevices run every enum
 * value through the per-type FindAvailableDevices switch and swallow any exception, so one failing
 * driver does not hide the others. CreateCANChannel runs that same per-type search again to
 * confirm the device is present before it builds the matching channel.
 */
using CANAdapters.ETASOCI;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CANAdapters
{
    public class CANAdapter
    {
        private static NLog.Logger _Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A type is reported whenever its search finishes without throwing, even if it finds zero
        /// devices; the devices it finds are thrown away.
        /// </summary>
        public static List<CANAdapterType> FindAvailableTypes()
        {
            List<CANAdapterType> ret = new List<CANAdapterType>();
            foreach (CANAdapterType type in Enum.GetValues(typeof(CANAdapterType)))
            {
                try
                {
                    FindAvailableDevices(type);
                    ret.Add(type);
                }
                catch (Exception)
                { }
            }
            return ret;
        }

        /// <summary>
        /// Joins the results of every type in enum order; a type whose search throws adds nothing,
        /// and if no driver works the list is empty.
        /// </summary>
        public static IEnumerable<DeviceInfo> FindAvailableDevices()
        {
            var ret = new List<DeviceInfo>();
            foreach (CANAdapterType type in Enum.GetValues(typeof(CANAdapterType)))
            {
                try
                {
                    ret.AddRange(FindAvailableDevices(type));
                }
                catch (Exception)
                { }
            }
            return ret;
        }

        public static IEnumerable<DeviceInfo> FindAvailableDevices(CANAdapterType type)
        {
            _Logger.Debug(string.Format("Find Available Devices Type: {0}", type));
            switch (type)
            {
                case CANAdapterType.ETASOCI:
                    return ETASOCIDevice.FindAvailableDevices();

                case CANAdapterType.Kvaser:
                    return Kvaser.KvaserDevice.FindAvailableDevices();

                case CANAdapterType.RP1210:
                    return RP1210.RP1210Device.FindAvailableDevices(RP1210.RP1210Protocol.CAN);

                case CANAdapterType.ECOM:
                    return ECOM.ECOMDevice.FindAvailableDevices();

                case CANAdapterType.ICS:
                    return ICS.ICSDevice.FindAvailableDevices();
                // Enum values with no branch here throw, and both enumerating methods above catch
                // that and skip the type.
                default:
                    throw new NotImplementedException(string.Format("FindAvailable Devices for type {0} is not implemented.", type));
            }
        }

        public static ICANChannel CreateCANChannel(DeviceInfo info, int baud, int responsiveness = 40)
        {
            // Presence is checked by comparing the string forms of each found device and of info,
            // not by Equals; if the search itself throws, the exception reaches the caller.
            if (FindAvailableDevices(info.Type).Any(match => Convert.ToString(match).Equals(Convert.ToString(info))) == false)
                throw new Exception("CAN Interface not found.");

            switch (info.Type)
            {
                case CANAdapterType.ETASOCI:
                    // Each branch casts info to its adapter's subclass, so a subclass that does
                    // not match Type throws InvalidCastException; only Kvaser is given
                    // responsiveness.
                    return new ETASOCI.ETASOCICANChannel((ETASOCI.ETASOCIDeviceInfo)info, baud);

                case CANAdapterType.Kvaser:
                    return new Kvaser.KvaserCANChannel((Kvaser.KvaserDeviceInfo)info, baud, responsiveness);

                case CANAdapterType.RP1210:
                    return new RP1210.CANChannel((RP1210.RP1210DeviceInfo)info, baud);

                case CANAdapterType.ECOM:
                    return new ECOM.ECOMCANChannel((ECOM.ECOMDeviceInfo)info, baud);

                case CANAdapterType.ICS:
                    return new ICS.ICSCANChannel((ICS.ICSDeviceInfo)info, baud);
            }
            throw new NotImplementedException(string.Format("CreateCANChannel for type {0} is not implemented.", info.Type));
        }
    }
}
