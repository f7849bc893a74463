/*
 * Stand-in: an engine ECU (a device) at J1939 address 0x00 on a CAN channel, for TORSATOR's tests.
 * It answers Requests for DM19, Component Identification and VIN from the make, model, serial number
 * and VIN its creator gives and from the image it holds, and takes J1939-73 memory access (DM14 erase
 * and write, DM16 data, answered by DM15) into that image. Its calibration id is the image's first
 * 16 bytes and its CVN the sum of the image's bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CANAdapters;
using TORSATOR;

namespace Stubs
{
    /// <summary>
    /// A task started by the constructor serves incoming messages until Dispose cancels it, waits
    /// for it and then disposes the J1939 object and the channel. A DM14 write only records pointer
    /// and length and answers Proceed; the next DM16 must repeat that length in its first byte, and
    /// its bytes are copied into Image, enlarging it when needed. Erase empties the whole image
    /// whatever its pointer; other commands get Operation Failed.
    /// </summary>
    internal class StandInEcu : IDisposable
    {
        const byte Address = 0x00;
        const int Proceed = 0, OperationCompleted = 4, OperationFailed = 5;

        ICANChannel _Channel;
        J1939 _J1939;
        string _ComponentIdentification, _Vin;
        CancellationTokenSource _Stop = new CancellationTokenSource();
        Task _Task;
        int _WritePointer = -1, _WriteLength;

        public byte[] Image;

        public StandInEcu(ICANChannel channel, string make, string model, string serial, string vin, byte[] image)
        {
            _Channel = channel;
            _J1939 = new J1939(channel, Address);
            _ComponentIdentification = make + "*" + model + "*" + serial + "*1*";
            _Vin = vin + "*";
            Image = image;
            _Task = Task.Run(() => Serve());
        }

        public static string CalibrationId(byte[] image)
        {
            return Encoding.ASCII.GetString(image, 0, Math.Min(16, image.Length)).TrimEnd('\0');
        }

        public static uint CVN(byte[] image)
        {
            return image.Aggregate(0u, (sum, x) => sum + x);
        }

        void Serve()
        {
            while (!_Stop.IsCancellationRequested)
            {
                J1939.Message m;
                try { m = _J1939.Recieve(x => true, 1000, _Stop.Token); }
                catch (OperationCanceledException) { return; }
                if (m == null) continue;

                if (m.PGN == J1939.PGN_Request)
                {
                    uint pgn = (uint)(m.Data[0] | m.Data[1] << 8 | m.Data[2] << 16);
                    if (pgn == J1939.PGN_DM19)
                    {
                        byte[] dm19 = new byte[20];
                        BitConverter.GetBytes(CVN(Image)).CopyTo(dm19, 0);
                        Array.Copy(Image, 0, dm19, 4, Math.Min(16, Image.Length));
                        _J1939.Send(pgn, m.Source, dm19);
                    }
                    else if (pgn == J1939.PGN_ComponentIdentification)
                        _J1939.Send(pgn, J1939.GlobalAddress, Encoding.ASCII.GetBytes(_ComponentIdentification));
                    else if (pgn == J1939.PGN_VehicleIdentification)
                        _J1939.Send(pgn, J1939.GlobalAddress, Encoding.ASCII.GetBytes(_Vin));
                }
                else if (m.PGN == J1939.PGN_DM14)
                {
                    int length = m.Data[0] | (m.Data[1] >> 5) << 8;
                    int command = m.Data[1] >> 1 & 7;
                    int pointer = m.Data[2] | m.Data[3] << 8 | m.Data[4] << 16;
                    if (command == 0)
                    {
                        Image = new byte[0];
                        Status(m.Source, OperationCompleted);
                    }
                    else if (command == 2)
                    {
                        _WritePointer = pointer;
                        _WriteLength = length;
                        Status(m.Source, Proceed);
                    }
                    else
                        Status(m.Source, OperationFailed);
                }
                else if (m.PGN == J1939.PGN_DM16)
                {
                    if (_WritePointer < 0 || m.Data[0] != _WriteLength || m.Data.Length < 1 + _WriteLength)
                    {
                        Status(m.Source, OperationFailed);
                        continue;
                    }
                    byte[] image = Image;
                    if (image.Length < _WritePointer + _WriteLength)
                        Array.Resize(ref image, _WritePointer + _WriteLength);
                    Array.Copy(m.Data, 1, image, _WritePointer, _WriteLength);
                    Image = image;
                    _WritePointer = -1;
                    Status(m.Source, OperationCompleted);
                }
            }
        }

        void Status(byte tool, int status)
        {
            _J1939.Send(J1939.PGN_DM15, tool, new byte[] { 0, (byte)(status << 1 | 1), 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
        }

        public void Dispose()
        {
            _Stop.Cancel();
            _Task.Wait();
            _J1939.Dispose();
            _Channel.Dispose();
        }
    }
}
