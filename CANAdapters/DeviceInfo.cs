/*
 * Abstract base for one discovered CAN interface; the XmlInclude list lets XmlSerializer write and
 * read any of the five vendor subclasses through a member typed as DeviceInfo.
 */
using System;
using System.Xml.Serialization;

namespace CANAdapters
{
    [XmlInclude(typeof(CANAdapters.ICS.ICSDeviceInfo))]
    [XmlInclude(typeof(CANAdapters.RP1210.RP1210DeviceInfo))]
    [XmlInclude(typeof(CANAdapters.ETASOCI.ETASOCIDeviceInfo))]
    [XmlInclude(typeof(CANAdapters.Kvaser.KvaserDeviceInfo))]
    [XmlInclude(typeof(CANAdapters.ECOM.ECOMDeviceInfo))]
    public abstract class DeviceInfo
    {
        public abstract CANAdapterType Type { get; }

        public abstract string DisplayName { get; }

        public abstract bool AutoBaud { get; }        
    }
}
