/*
 * Describes one RP1210 device as its vendor's INI lists it. The public fields are what XML
 * serialization stores; the computed overrides are excluded.
 */
using System.Xml.Serialization;

namespace CANAdapters.RP1210
{
    /// <summary>
    /// A device of an RP1210 vendor, as its INI file lists it.
    /// </summary>
    public class RP1210DeviceInfo : DeviceInfo
    {
        public string Vendor;
        public short DeviceID;
        public string DeviceName;
        public string DeviceDescription;

        [XmlIgnore]
        public override CANAdapterType Type { get { return CANAdapterType.RP1210; } }

        [XmlIgnore]
        public override string DisplayName
        {
            get { return string.Format("{0} {1}", Vendor, DeviceDescription); }
        }

        /// <summary>
        /// RP1210 connects with Baud=Auto.
        /// </summary>
        [XmlIgnore]
        public override bool AutoBaud
        {
            get { return true; }
        }

        public RP1210DeviceInfo() { }

        public override bool Equals(object obj)
        {
            RP1210DeviceInfo other = obj as RP1210DeviceInfo;
            if (other == null)
                return false;

            // Devices match on vendor and DeviceID alone, so a saved device still matches after
            // its name or description changes in the INI.
            return other.Vendor == Vendor && other.DeviceID == DeviceID;
        }
    }
}
