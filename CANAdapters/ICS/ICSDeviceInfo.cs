/*
 * Describes one network on one ICS device as a selectable adapter. It stores the NeoDevice and the
 * network id, and builds a display name from their enum Description attributes plus the serial
 * number. Two instances count as equal when device type, network and serial all match.
 */
using System;
using System.Xml.Serialization;

namespace CANAdapters.ICS
{
    public class ICSDeviceInfo : DeviceInfo
    {
        public NeoDevice Device;
        public eNETWORK_ID Network;

        [XmlIgnore]
        public override CANAdapterType Type { get { return CANAdapterType.ICS; } }
        [XmlIgnore]
        public override bool AutoBaud { get { return false; } }
        [XmlIgnore]
        public override string DisplayName
        {
            get
            {
                return GetDescription(Device.DeviceType) + " " + GetDescription(Network) + ":" + Device.SerialNumber.ToString();
            }
        }

        public ICSDeviceInfo(NeoDevice device, eNETWORK_ID network)
        {
            Device = device;
            Network = network;
        }
        /// <summary>
        /// The parameterless constructor lets XmlSerializer create instances; the computed
        /// properties are XmlIgnore, which leaves the public fields to be written.
        /// </summary>
        public ICSDeviceInfo() { }
        public override bool Equals(object obj)
        {
            ICSDeviceInfo o = obj as ICSDeviceInfo;
            if (o == null)
                return false;

            return o.Device.DeviceType == this.Device.DeviceType && o.Network == this.Network && o.Device.SerialNumber == this.Device.SerialNumber;
        }

        /// <summary>
        /// Returns the DescriptionAttribute text of an enum member. It falls back to
        /// value.ToString() when the value is not a single named member or the member has no such
        /// attribute, so a member without the attribute yields its own name.
        /// </summary>
        private string GetDescription(object value)
        {
            Type type = value.GetType();
            string name = Enum.GetName(type, value);
            if (name != null)
            {
                System.Reflection.FieldInfo field = type.GetField(name);
                if (field != null)
                {
                    System.ComponentModel.DescriptionAttribute attr =
                           Attribute.GetCustomAttribute(field,
                             typeof(System.ComponentModel.DescriptionAttribute)) as System.ComponentModel.DescriptionAttribute;
                    if (attr != null)
                    {
                        return attr.Description;
                    }
                }
            }
            return value.ToString();
        }
    }
}
