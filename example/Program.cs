/*
 * Shows the CANAdapters API from the console. It lists the adapter types and the devices of one
 * type, then opens two of those devices at 250000 bit/s. It sends a standard and an extended frame
 * from the first device and prints what the second device's MessageRecieved handler gets. It then
 * sets an acceptance filter on the second device and shows that only the matching frame arrives.
 * The arguments default to Kvaser, device 0 and device 1.
 */
using System;
using System.Linq;
using System.Threading;
using CANAdapters;

namespace Example
{
    /// <summary>
    /// Lists the adapters, opens two channels of one type, sends on the first and prints what the second receives.
    /// Usage: Example.exe [type] [first device] [second device]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The type name is parsed ignoring case, and a name that is not a CANAdapterType
            // throws.
            var type = args.Length > 0 ? (CANAdapterType)Enum.Parse(typeof(CANAdapterType), args[0], true) : CANAdapterType.Kvaser;
            int first = args.Length > 1 ? int.Parse(args[1]) : 0, second = args.Length > 2 ? int.Parse(args[2]) : 1;

            Console.WriteLine("Available types: " + string.Join(", ", CANAdapter.FindAvailableTypes()));
            var devices = CANAdapter.FindAvailableDevices(type).ToList();
            for (int i = 0; i < devices.Count; i++)
                Console.WriteLine("{0} device {1}: {2}", type, i, devices[i].DisplayName);

            using (ICANChannel a = CANAdapter.CreateCANChannel(devices[first], 250000))
            using (ICANChannel b = CANAdapter.CreateCANChannel(devices[second], 250000))
            {
                b.MessageRecieved += (id, ext, data) =>
                    Console.WriteLine("received {0} 0x{1:X}: {2}", ext ? "extended" : "standard", id, BitConverter.ToString(data));

                Console.WriteLine("sending standard 0x123 and extended 0x18FEF100");
                a.SendMessage(0x123, false, new byte[] { 0x01, 0x02, 0x03 });
                a.SendMessage(0x18FEF100, true, new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 });
                // The pause lets the receiving channel raise its events before the next step
                // prints.
                Thread.Sleep(300);

                Console.WriteLine("filter on the second: standard ids 0x120-0x12F; sending 0x321 (dropped) and 0x125");
                // The mask 0x7F0 keeps the top seven bits of the 11-bit id. So 0x321 & 0x7F0 =
                // 0x320 does not match 0x120 and is dropped, while 0x125 & 0x7F0 = 0x120 passes.
                b.SetFilter(false, 0x120, 0x7F0);
                a.SendMessage(0x321, false, new byte[] { 0xAA });
                a.SendMessage(0x125, false, new byte[] { 0xBB });
                Thread.Sleep(300);
                Console.WriteLine("receive exception: " + (b.GetRecieveException() == null ? "none" : b.GetRecieveException().Message));
            }
        }
    }
}
