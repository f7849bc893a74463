/*
 * Drives a CAN channel through an RP1210 vendor DLL loaded by name from the Windows system folder,
 * binding each API function it uses as a delegate. The constructor connects a client with a CAN
 * protocol string, sets all filters to pass and starts a polling reader task that decodes each
 * message into a MessageRecieved event. Sending and filtering build the RP1210 byte layouts by
 * hand, MSB first. The filter state for both frame kinds is kept, so each change resends both.
 * Dispose stops the reader first, then disconnects the client and frees the DLL, because every
 * delegate points into that library.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CANAdapters.RP1210
{
    /// <summary>
    /// Represents a CAN channel on an RP1210 device, through the vendor's DLL in the system folder.
    /// </summary>
    public class CANChannel : ICANChannel
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short RP1210_ClientConnectFn(IntPtr hwndClient, short nDeviceID, [MarshalAs(UnmanagedType.LPStr)] string fpchProtocol, int lSendBuffer, int lReceiveBuffer, short nIsAppPacketizingIncomingMsgs);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short RP1210_ClientDisconnectFn(short nClientID);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short RP1210_SendMessageFn(short nClientID, byte[] fpchClientMessage, short nMessageSize, short nNotifyStatusOnTx, short nBlockOnSend);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short RP1210_ReadMessageFn(short nClientID, [In, Out] byte[] fpchAPIMessage, short nBufferSize, short nBlockOnRead);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short RP1210_SendCommandFn(short nCommandNumber, short nClientID, byte[] fpchClientCommand, short nMessageSize);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short RP1210_GetErrorMsgFn(short errorCode, [In, Out] byte[] fpchDescription);

        /// <summary>
        /// Module handle of the vendor DLL; the delegates below stay usable only while it is
        /// loaded.
        /// </summary>
        IntPtr _Library;
        /// <summary>
        /// Client id from RP1210_ClientConnect, passed to every send, read and command.
        /// </summary>
        short _ClientID;
        RP1210_ClientDisconnectFn _ClientDisconnect;
        RP1210_SendMessageFn _SendMessage;
        RP1210_ReadMessageFn _ReadMessage;
        RP1210_SendCommandFn _SendCommand;
        RP1210_GetErrorMsgFn _GetErrorMsg;

        Task _RecieveTask;
        CancellationTokenSource _CancelRecieveTask = new CancellationTokenSource();
        Exception _RecieveException;

        /// <summary>
        /// Last filter set for each frame kind. SetFilter always sends both, so the kind not being
        /// changed keeps its filter.
        /// </summary>
        uint _ExtMask;
        uint _ExtValue;
        uint _StdMask;
        uint _StdValue;

        /// <summary>
        /// Connects to the device with the CAN protocol; a baud of 0 connects with Baud=Auto.
        /// </summary>
        public CANChannel(RP1210DeviceInfo info, int baud)
        {
            _Library = WinAPI.LoadLibrary(Path.Combine(WinAPI.GetSystemDirectory(), info.Vendor + ".dll"));
            if (_Library == IntPtr.Zero)
                throw new Exception("Failed to load external driver library.");
            var clientConnect = Function<RP1210_ClientConnectFn>("RP1210_ClientConnect");
            _ClientDisconnect = Function<RP1210_ClientDisconnectFn>("RP1210_ClientDisconnect");
            _SendMessage = Function<RP1210_SendMessageFn>("RP1210_SendMessage");
            _ReadMessage = Function<RP1210_ReadMessageFn>("RP1210_ReadMessage");
            _SendCommand = Function<RP1210_SendCommandFn>("RP1210_SendCommand");
            _GetErrorMsg = Function<RP1210_GetErrorMsgFn>("RP1210_GetErrorMsg");

            // Baud is given in kbit/s: 250000 gives "CAN:Baud=250", and 0 gives "CAN:Baud=Auto".
            string protocol = "CAN:Baud=" + (baud == 0 ? "Auto" : (baud / 1000).ToString());
            short client = clientConnect(IntPtr.Zero, info.DeviceID, protocol, 0, 0, 0);
            // Client ids run from 0 to 127, error codes start at 128.
            if (client >= (short)RP1210Error.DllNotInitialized)
            {
                // The error text is fetched while GetErrorMsg is still loaded. The library is then
                // freed here, because a constructor that throws leaves no object to dispose.
                Exception error = MakeException(client);
                WinAPI.FreeLibrary(_Library);
                throw error;
            }
            _ClientID = client;

            // RP1210 discards every message until the filters are set to pass.
            Command(RP1210Commands.SetAllFilterStatesToPass, new byte[0]);

            _RecieveTask = Task.Factory.StartNew(RecieveAction, TaskCreationOptions.LongRunning);
        }

        T Function<T>(string name)
        {
            // GetDelegateForFunctionPointer returns Delegate, hence the cast through object. A
            // name the DLL does not export gives a zero pointer from GetProcAddress, which the
            // marshaller rejects.
            return (T)(object)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(_Library, name), typeof(T));
        }

        Exception MakeException(int code)
        {
            // The driver writes a NUL-terminated description into this 81-byte buffer; only the
            // bytes before the first zero become the message.
            byte[] description = new byte[81];
            _GetErrorMsg((short)code, description);
            return new RP1210Exception((RP1210Error)code, Encoding.ASCII.GetString(description.TakeWhile(x => x != 0).ToArray()));
        }

        void Check(short rtn)
        {
            // RP1210 calls return 0 on success and an error code otherwise.
            if (rtn != 0)
                throw MakeException(rtn);
        }

        void Command(RP1210Commands command, byte[] data)
        {
            Check(_SendCommand((short)command, _ClientID, data, (short)data.Length));
        }

        void RecieveAction()
        {
            byte[] buffer = new byte[128];
            while (!_CancelRecieveTask.IsCancellationRequested)
            {
                try
                {
                    // The last argument 0 makes the read non-blocking: an empty queue returns 0
                    // and the loop sleeps 2 ms, so it never blocks through cancellation. A
                    // negative result is an error code, negated.
                    short count = _ReadMessage(_ClientID, buffer, (short)buffer.Length, 0);
                    if (count < 0)
                        throw MakeException(-count);
                    if (count == 0)
                    {
                        Thread.Sleep(2);
                        continue;
                    }

                    // Timestamp (4 bytes), message type (0 standard, 1 extended), id MSB first, data.
                    bool ext = buffer[4] != 0;
                    int idLength = ext ? 4 : 2;
                    uint id = 0;
                    // The id is built MSB first: bytes 01 23 at offsets 5 and 6 of a standard
                    // frame give 0x123.
                    for (int i = 0; i < idLength; i++)
                        id = (id << 8) | buffer[5 + i];
                    // Data is what remains after the 5-byte header and the id. A 17-byte extended
                    // message gives 17 - 5 - 4 = 8 data bytes.
                    byte[] data = new byte[count - 5 - idLength];
                    Array.Copy(buffer, 5 + idLength, data, 0, data.Length);
                    FireMessageRecieved(id, ext, data);
                }
                catch (Exception e)
                {
                    // The error is kept for GetRecieveException, and the pause stops a lasting
                    // fault from spinning the loop.
                    _RecieveException = e;
                    Thread.Sleep(100);
                }
            }
        }

        public void SendMessage(uint id, bool extendedId, byte[] data)
        {
            // The message sent is the type byte, then the id MSB first, then at most 8 data bytes,
            // with no timestamp.
            int idLength = extendedId ? 4 : 2;
            int length = Math.Min(data.Length, 8);
            byte[] msg = new byte[1 + idLength + length];
            msg[0] = (byte)(extendedId ? 1 : 0);
            for (int i = 0; i < idLength; i++)
                msg[idLength - i] = (byte)(id >> (8 * i));
            Array.Copy(data, 0, msg, 1 + idLength, length);
            Check(_SendMessage(_ClientID, msg, (short)msg.Length, 0, 0));
        }

        /// <summary>
        /// Passes only the frames of each kind whose id, masked, equals the value masked; a zero mask passes all of a kind.
        /// </summary>
        public void SetFilter(bool extended, uint value, uint mask)
        {
            if (extended)
            {
                _ExtValue = value;
                _ExtMask = mask;
            }
            else
            {
                _StdValue = value;
                _StdMask = mask;
            }
            // Each filter: message type, mask and header, both MSB first.
            byte[] filters = new byte[18];
            // The standard filter takes bytes 0–8 and the extended filter bytes 9–17, each as a
            // type byte, a 4-byte mask and a 4-byte header.
            WriteFilter(filters, 0, 0, _StdMask, _StdValue);
            WriteFilter(filters, 9, 1, _ExtMask, _ExtValue);
            // All filters are set to discard first, so only the two sent next pass frames.
            Command(RP1210Commands.SetAllFilterStatesToDiscard, new byte[0]);
            Command(RP1210Commands.SetMessageFilteringForCAN, filters);
        }

        static void WriteFilter(byte[] filters, int offset, byte type, uint mask, uint value)
        {
            filters[offset] = type;
            for (int i = 0; i < 4; i++)
            {
                // The mask goes to offset+1..+4 and the value to offset+5..+8, MSB first; mask
                // 0x1FFFFFFF gives 1F FF FF FF.
                filters[offset + 4 - i] = (byte)(mask >> (8 * i));
                filters[offset + 8 - i] = (byte)(value >> (8 * i));
            }
        }

        public void ClearFilters()
        {
            // The stored state is zeroed, so a later SetFilter of one kind sends a zero mask for
            // the other kind, which passes all of those frames.
            _ExtValue = _ExtMask = _StdValue = _StdMask = 0;
            Command(RP1210Commands.SetAllFilterStatesToPass, new byte[0]);
        }

        public event CanMsgHandler MessageRecieved;

        void FireMessageRecieved(uint id, bool ext, byte[] data)
        {
            var e = MessageRecieved;
            if (e != null)
                e(id, ext, data);
        }

        public Exception GetRecieveException()
        {
            return _RecieveException;
        }

        #region IDisposable Support
        private bool _Disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal void Dispose(bool disposing)
        {
            if (_Disposed) return;

            if (disposing)
            {
                // Cancel and wait before disconnecting: the reader calls ReadMessage with the
                // client id and library that are released below.
                _CancelRecieveTask.Cancel();
                if (_RecieveTask != null)
                    _RecieveTask.Wait();
            }

            // Errors while disconnecting or freeing are ignored, so the channel is always marked
            // disposed and later calls return at once.
            try
            {
                _ClientDisconnect(_ClientID);
                WinAPI.FreeLibrary(_Library);
            }
            catch (Exception)
            { }

            _Disposed = true;
        }
        #endregion
    }
}
