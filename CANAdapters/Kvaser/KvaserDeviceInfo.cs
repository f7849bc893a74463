/*
 * Describes one Kvaser CAN channel for adapter selection: its display text and its equality, which
 * is decided by device name and on-card channel number alone.
 */
using System;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace CANAdapters.Kvaser
{
    public class KvaserDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// XmlSerializer writes only public members, so this internal channel index is not kept
        /// when the object is serialized to XML.
        /// </summary>
        internal int Channel;
        public string DeviceName;
        public uint ChannelOfDevice;
        public string SerialNumber;

        [XmlIgnore]
        public override CANAdapterType Type
        {
            get { return CANAdapterType.Kvaser; }
        }

        [XmlIgnore]
        public override string DisplayName
        {
            // For example, DeviceName "Interface" with ChannelOfDevice 1 gives "Interface Channel
            // 1".
            get { return string.Format("{0} Channel {1}", DeviceName, ChannelOfDevice); }
        }

        public override bool AutoBaud
        {
            get { return false; }
        }

        public override bool Equals(object item)
        {
            KvaserDeviceInfo dev = item as KvaserDeviceInfo;

            if (dev == null) return false;

            if (dev.DeviceName != this.DeviceName) return false;
            if (dev.ChannelOfDevice != this.ChannelOfDevice) return false;

            return true;
        }
    }
}
