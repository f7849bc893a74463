/*
 * Keeps the CAN link settings. SelectedInterface names the adapter device and bit rate, and saves
 * or loads itself as XML through XmlSerializer. The serializer uses the parameterless constructor
 * and the public fields.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;
using CANAdapters;

namespace TORSATOR
{
	public struct ESNLookupSettings
	{
		public bool Enabled;
		public string ConnectionString;
		public string Command;
	}
	/// <summary>
	/// This class represents containes the CAN Adapter and baudrate that should be used for communication.
	/// </summary>
	public class SelectedInterface
	{
		public DeviceInfo Device;
		/// <summary>
		/// The two-argument constructor leaves CCPDevice null. Only an assignment or a loaded file
		/// fills it.
		/// </summary>
		public DeviceInfo CCPDevice;
		public int BaudRate;
		public SelectedInterface() { } //for serialization only
		public SelectedInterface(DeviceInfo device, int baudRate) {
			Device = device;
			BaudRate = baudRate;
		}
		public void SaveToXML(string filename)
		{
			using (FileStream FS = new FileStream(filename, FileMode.Create, FileAccess.Write))
			{
				using (StreamWriter SW = new StreamWriter(FS, Encoding.ASCII))
				{
					XmlSerializer XS = new XmlSerializer(typeof(SelectedInterface));
					XS.Serialize(SW, this);
				}
			}
		}
		public static SelectedInterface LoadFromXML(string filename)
		{
			using (FileStream FS = File.OpenRead(filename))
			{
				XmlSerializer XS = new XmlSerializer(typeof(SelectedInterface));
				return XS.Deserialize(FS) as SelectedInterface;
			}
		}
	}

}
