/*
 * Opens a neoVI device on one network at a given bit rate and starts a long-running task that
 * polls it for frames. Each polled frame on that network is checked against a standard or extended
 * mask/value filter, and matching frames go to MessageRecieved subscribers on the receive thread.
 * The filter fields are shared between that thread and SetFilter/ClearFilters under _FilterLock.
 * Dispose stops the loop before it closes and frees the device handle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CANAdapters.ICS
{
    internal class ICSCANChannel : ICANChannel, IDisposable
    {
        #region Private Variables

        private IntPtr _Handle;
        private eNETWORK_ID _Network;

        /// <summary>
        /// All four filter fields start at zero, and a zero mask passes every frame, so everything
        /// is delivered until SetFilter is called.
        /// </summary>
        private uint _ExtMask;
        private uint _ExtValue;
        private uint _StdMask;
        private uint _StdValue;
        /// <summary>
        /// Guards the four filter fields so the receive loop always reads a mask and value written
        /// together.
        /// </summary>
        private readonly object _FilterLock = new object();

        private Task _RecieveTask;
        private CancellationTokenSource _CancelRecieveTask = new CancellationTokenSource();
        /// <summary>
        /// Holds only the latest exception caught by the receive loop, and nothing here ever clears
        /// it.
        /// </summary>
        private Exception _RecieveException;

        #endregion
        #region Costructor

        public ICSCANChannel(ICSDeviceInfo info, int baud)
        {
            _Network = info.Network;
            icsNeoDll.icsneoOpenNeoDevice(info.Device, out _Handle, null, 1, 0);
            icsNeoDll.icsneoSetBitRate(_Handle, baud, _Network);

            // LongRunning gives the polling loop its own thread instead of holding a pool thread
            // for the channel's lifetime.
            _RecieveTask = Task.Factory.StartNew(RecieveAction, TaskCreationOptions.LongRunning);
        }



        #endregion

        private unsafe void RecieveAction()
        {
            // The buffer is allocated once and reused on every poll.
            icsSpyMessage[] Msgs = new icsSpyMessage[20000];
            int Count, Errors;
            while (!_CancelRecieveTask.IsCancellationRequested)
            {
                try
                {
                    icsNeoDll.icsneoGetMessages(_Handle, ref Msgs, out Count, out Errors);
                    for (int i = 0; i < Count; i++)
                    {
                        // Frames from the device's other networks are dropped here.
                        if (Msgs[i].NetworkID == this._Network)
                        {
                            // The extended-frame status bit decides which filter pair applies.
                            var ext = (Msgs[i].StatusBitField & eDATA_STATUS_BITFIELD_1.SPY_STATUS_XTD_FRAME) == eDATA_STATUS_BITFIELD_1.SPY_STATUS_XTD_FRAME;                            
                            var mask = default(uint);
                            var value = default(uint);
                            lock(_FilterLock)
                            {
                                mask = ext ? _ExtMask : _StdMask;
                                value = ext ? _ExtValue : _StdValue;
                            }

                            // Example: with mask 0x7F0 and value 0x120, id 0x123 gives 0x123 &
                            // 0x7F0 = 0x120, which equals 0x7F0 & 0x120, so it passes. Id 0x133
                            // gives 0x130 and is dropped.
                            if ((Msgs[i].ArbIDOrHeader & mask) == (mask & value))
                            {
                                // The payload is copied out because the next poll overwrites Msgs.
                                var dat = new byte[Msgs[i].NumberBytesData];
                                fixed (byte* fixedbuff = Msgs[i].Data)
                                {
                                    for (int d = 0; d < dat.Length; d++)
                                    {
                                        dat[d] = fixedbuff[d];
                                    }
                                }
                                // Handlers run synchronously on the receive thread. An exception
                                // they throw ends up in the catch below and skips the rest of this
                                // batch.
                                FireMessageRecieved((uint)Msgs[i].ArbIDOrHeader, ext, dat);
                            }
                        }
                    }
                    // The loop waits only after an empty poll, so a burst of frames is drained
                    // without pausing.
                    if (Count== 0)
                    {
                        //No Messages, go to sleep . . .
                        icsNeoDll.icsneoWaitForRxMessagesWithTimeOut(_Handle, 10);
                    }
                }
                catch (Exception ex)
                {
                    this._RecieveException = ex;
                    // The pause stops a repeatedly failing call from spinning the thread.
                    Thread.Sleep(100);
                }
            }
        }

        


        #region ICANChannel Interface
        #region Public Methods

        public unsafe void SendMessage(uint id, bool extendedId, byte[] data)
        {
            var msg = new icsSpyMessage[1];
            // A standard frame gets a status field of 0.
            msg[0].StatusBitField = extendedId ? eDATA_STATUS_BITFIELD_1.SPY_STATUS_XTD_FRAME : 0;
            msg[0].NetworkID = this._Network;
            msg[0].Protocol = ePROTOCOL.SPY_PROTOCOL_CAN;
            msg[0].NumberBytesHeader = 3;
            msg[0].DescriptionID = 0;
            msg[0].ArbIDOrHeader = (int)id;
            fixed (byte* fixedbuff = msg[0].Data)
            {
                byte x = 0;
                // Only the first 8 bytes are sent. NumberBytesData records how many were copied.
                while (x < data.Length && x < 8)
                {
                    fixedbuff[x] = data[x];
                    x++;
                }
                msg[0].NumberBytesData = x;
            }
            
            icsNeoDll.icsneoTxMessages(_Handle, msg,_Network);
        }

        public void SetFilter(bool extended, uint value, uint mask)
        {
            lock(_FilterLock)
            {
                if (extended)
                {
                    this._ExtValue = value;
                    this._ExtMask = mask;
                }
                else
                {
                    this._StdValue = value;
                    this._StdMask = mask;
                }
            }
        }

        public void ClearFilters()
        {
            lock (_FilterLock)
            {
                _ExtValue = 0;
                _ExtMask = 0;
                _StdValue = 0;
                _StdMask = 0;
            }
        }
        #endregion

        #region Public Events

        public event CanMsgHandler MessageRecieved;
        private void FireMessageRecieved(uint id, bool ext, byte[] data)
        {
            // The local copy keeps the handler list from changing to null between the check and
            // the call.
            var e = MessageRecieved;
            if (e != null)
            {
                e(id, ext, data);
            }
        }

        #endregion
        #region Recieve Exception

        public Exception GetRecieveException()
        {
            return this._RecieveException;
        }        
        #endregion
        #endregion

        #region IDisposable Interface

        private bool _Disposed;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal void Dispose(bool disposing)
        {
            if (this._Disposed) { return; }

            if (disposing)
            {
                // The loop is cancelled and awaited first, so it is no longer polling when the
                // handle is closed. The loop sees the cancel at its next pass, after at most one
                // 10 ms wait.
                _CancelRecieveTask.Cancel();
                if (_RecieveTask != null)
                {
                    _RecieveTask.Wait();
                }
            }
            // Errors while closing are swallowed, and _Disposed is still set, so a second Dispose
            // does nothing.
            try
            {
                int err;
                icsNeoDll.icsneoClosePort(this._Handle, out err);
                icsNeoDll.icsneoFreeObject(_Handle);
            }
            catch (Exception)
            {
            }
            this._Disposed = true;
        }
        #endregion
    }
}
