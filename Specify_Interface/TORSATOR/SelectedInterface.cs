/*
 * Reads and writes the chosen device and baud rate as XML with XmlSerializer, which needs the
 * public parameterless constructor and writes the public fields.
 */
using System.Text;

using CANAdapters;

using System.IO;
using System.Xml.Serialization;

namespace TORSATOR
{
    public class SelectedInterface
    {
        public DeviceInfo Device;
        public DeviceInfo CCPDevice;
        public int BaudRate;

        public SelectedInterface() 
        { 
        }
        public SelectedInterface(DeviceInfo device, int baudRate)
        {
            this.Device = device;
            this.BaudRate = baudRate;
        }

        public void SaveToXML(string filename)
        {
            // FileMode.Create replaces any existing file, and the ASCII encoding writes characters
            // outside ASCII as question marks.
            using (FileStream f = new FileStream(filename, FileMode.Create, FileAccess.Write))
            using (StreamWriter s = new StreamWriter(f, Encoding.ASCII))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SelectedInterface));
                serializer.Serialize(s, this);
            }
        }

        /// <summary>
        /// Errors from opening or parsing the file are not caught here and reach the caller.
        /// </summary>
        public static SelectedInterface LoadFromXML(string filename)
        {
            using (FileStream f = File.OpenRead(filename))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SelectedInterface));
                return (SelectedInterface)serializer.Deserialize(f);
            }
        }
    }
}
