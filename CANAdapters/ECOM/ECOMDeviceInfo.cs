/*
 * Identifies an ECOM adapter only by its serial number, the one serialized field; the type, the
 * display name and the fixed false AutoBaud are computed and left out of XML.
 */
using System;
using System.Xml.Serialization;

namespace CANAdapters.ECOM
{
    public class ECOMDeviceInfo : DeviceInfo
    {
        public uint Serial;

        [XmlIgnore]
        public override CANAdapterType Type { get { return CANAdapterType.ECOM; } }

        [XmlIgnore]
        public override string DisplayName
        {
            get { return string.Format("ECOM {0}", Serial); }
        }

        [XmlIgnore]
        public override bool AutoBaud
        {
            get { return false; }
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the object before it sets
        /// Serial.
        /// </summary>
        public ECOMDeviceInfo() { }
        public ECOMDeviceInfo(uint serial)
        {
            Serial = serial;
        }

        /// <summary>
        /// Two infos are equal when both are ECOMDeviceInfo with the same Serial; null or any other
        /// type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            ECOMDeviceInfo other = obj as ECOMDeviceInfo;
            if (other == null)
                return false;

            return other.Serial == Serial;
        }
    }
}
