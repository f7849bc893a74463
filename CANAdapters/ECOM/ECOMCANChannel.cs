/*
 * Opens one adapter channel and runs a background loop that drains the extended and standard
 * receive queues, filters each frame by mask and value, and raises MessageRecieved for frames that
 * pass. The constructor maps the bit rate, opens the device, enables transmit and starts the loop.
 * SendMessage and the filter methods are called from other threads. The filter pairs are guarded
 * by one lock, and the loop copies them once per batch. Loop errors are stored rather than thrown
 * and are read through GetRecieveException. Dispose cancels the loop, waits for it and then closes
 * the handle.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using NLog;

namespace CANAdapters.ECOM
{
    /// <summary>
    /// Represents a CAN channel on an ECOM device.
    /// </summary>
    public class ECOMCANChannel : ICANChannel
    {
        /// <summary>
        /// The handle of the ECOM device returned by CANOpen.
        /// </summary>
        uint _Handle;
        /// <summary>
        /// Started by the constructor and waited on by Dispose, so the handle is not closed while a
        /// pass is still using it.
        /// </summary>
        Task _RecieveTask;
        /// <summary>
        /// Only Dispose cancels this token. The loop checks it at the top of each pass, so a pass
        /// in progress, including its pause, finishes first.
        /// </summary>
        CancellationTokenSource _CancelRecieveTask = new CancellationTokenSource();
        /// <summary>
        /// Holds only the latest exception from the loop. Each later failure overwrites it, and it
        /// is never cleared.
        /// </summary>
        Exception _RecieveException;

        /// <summary>
        /// The fields start at zero, and a zero mask lets every ID pass, so all frames are accepted
        /// until SetFilter is called.
        /// </summary>
        uint _ExtMask;
        uint _ExtValue;
        uint _StdMask;
        uint _StdValue;
        object _FilterLock = new object();

        public ECOMCANChannel(ECOMDeviceInfo info, int baud)
        {
            ecommlib.CANBaudRate baudCode;
            // Only these four exact rates are accepted. For example, 250000 maps to CAN_BAUD_250K,
            // while 250001 throws before the device is opened.
            switch (baud)
            {
                case 125000:
                    baudCode = ecommlib.CANBaudRate.CAN_BAUD_125K;
                    break;
                case 250000:
                    baudCode = ecommlib.CANBaudRate.CAN_BAUD_250K;
                    break;
                case 500000:
                    baudCode = ecommlib.CANBaudRate.CAN_BAUD_500K;
                    break;
                case 1000000:
                    baudCode = ecommlib.CANBaudRate.CAN_BAUD_1MB;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unsupported baud rate.");
            }

            // Every later call to the device uses this handle.
            _Handle = ecommlib.CANOpen(info.Serial, baudCode);

            // Ensure CAN transmitting is enabled after opening port
            ecommlib.CANSetupDevice(_Handle, ecommlib.SetupCommand.CAN_CMD_TRANSMIT, 0);

            // Start long running task to recieve messages
            _RecieveTask = Task.Factory.StartNew(RecieveAction, TaskCreationOptions.LongRunning);
        }
        
        unsafe void RecieveAction()
        {
            while (!_CancelRecieveTask.IsCancellationRequested)
            {
                try
                {
                    // Get the number of messages in receive queue.
                    int extQueue = ecommlib.GetQueueSize(_Handle, ecommlib.Queue.CAN_GET_EFF_SIZE);
                    // Both sizes are read once per pass. Frames that arrive after these reads wait
                    // for the next pass.
                    int stdQueue = ecommlib.GetQueueSize(_Handle, ecommlib.Queue.CAN_GET_SFF_SIZE);

                    // Recieve extended messages
                    if (extQueue > 0)
                    {
                        uint extMask;
                        uint extValue;
                        // Copying the pair under the lock keeps a concurrent SetFilter from mixing
                        // an old mask with a new value. The whole batch uses one consistent pair.
                        lock (_FilterLock)
                        {
                            extMask = _ExtMask;
                            extValue = _ExtValue;
                        }

                        for (int i = 0; i < extQueue; i++)
                        {
                            ecommlib.EFFMessage msg;
                            ecommlib.CANReceiveMessageEx(_Handle, out msg);

                            // The value is ANDed with the mask, so value bits outside the mask are
                            // ignored. For example, mask 0x7F0 and value 0x120 accept IDs 0x120 to
                            // 0x12F: 0x125 & 0x7F0 = 0x120 matches. Frames that fail the test are
                            // still read from the queue and then dropped.
                            if ((msg.ID & extMask) == (extMask & extValue))
                            {
                                // Only DataLength bytes are copied out of the fixed buffer, into a
                                // new array for each frame.
                                byte[] data = new byte[msg.DataLength];
                                for (int j = 0; j < msg.DataLength; j++)
                                    data[j] = msg.Data[j];

                                // Handlers run synchronously on the background thread, so a slow
                                // handler delays polling. Windows Forms handlers must marshal to
                                // the UI thread before touching controls.
                                FireMessageRecieved(msg.ID, true, data);
                            }
                        }
                    }

                    // Recieve standard messages
                    if (stdQueue > 0)
                    {
                        uint stdMask;
                        uint stdValue;
                        lock (_FilterLock)
                        {
                            stdMask = _StdMask;
                            stdValue = _StdValue;
                        }

                        for (int i = 0; i < stdQueue; i++)
                        {
                            ecommlib.SFFMessage msg;
                            ecommlib.CANReceiveMessage(_Handle, out msg);

                            // This uses the same mask and value rule as the extended frames, with
                            // the standard pair.
                            if ((msg.ID & stdMask) == (stdMask & stdValue))
                            {
                                byte[] data = new byte[msg.DataLength];
                                for (int j = 0; j < msg.DataLength; j++)
                                    data[j] = msg.Data[j];

                                FireMessageRecieved(msg.ID, false, data);
                            }
                        }
                    }

                    // If no messages were recieved, pause for a bit before trying again
                    if (extQueue == 0 && stdQueue == 0)
                    {
                        // When both queues are empty, a one-shot 2 ms timer completes this source,
                        // and the loop blocks on it so that idle polling does not spin.
                        var tcs = new TaskCompletionSource<bool>();
                        System.Timers.Timer timer = new System.Timers.Timer();
                        timer.Elapsed += (obj, args) => { tcs.TrySetResult(true); };
                        timer.Interval = 2;
                        timer.AutoReset = false;
                        timer.Start();
                        tcs.Task.Wait();
                    }
                }
                catch (Exception e)
                {
                    // Any failure is recorded, and the loop pauses 100 ms before the next pass, so
                    // a lasting fault is retried about ten times a second.
                    _RecieveException = e;
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
            }
        }

        /// <summary>
        /// Sends a message.
        /// </summary>
        /// <param name="id">The message identifier.</param>
        /// <param name="extendedId">True to use extended addressing, False otherwise.</param>
        /// <param name="data">The data to transmit.</param>
        public unsafe void SendMessage(uint id, bool extendedId, byte[] data)
        {
            if (extendedId)
            {
                ecommlib.EFFMessage msg = new ecommlib.EFFMessage();
                msg.ID = id;
                // At most 8 bytes are copied into the fixed buffer. A null data array throws at
                // data.Length.
                for (int i = 0; i < data.Length && i < 8; i++)
                {
                    msg.Data[i] = data[i];
                }
                msg.DataLength = (byte)data.Length;

                ecommlib.CANTransmitMessageEx(_Handle, msg);
            }
            else
            {
                ecommlib.SFFMessage msg = new ecommlib.SFFMessage();
                // The ID is passed through unmasked. No 11-bit limit is applied here.
                msg.ID = id;
                for (int i = 0; i < data.Length && i < 8; i++)
                {
                    msg.Data[i] = data[i];
                }
                msg.DataLength = (byte)data.Length;

                ecommlib.CANTransmitMessage(_Handle, msg);
            }
        }

        /// <summary>
        /// Sets a filter on incoming messages.
        /// </summary>
        /// <param name="extended">True to set the filter on extended IDs, False to set the filter on standard IDs.</param>
        /// <param name="value">The value to be anded with the bitmask.</param>
        /// <param name="mask">The bit mask to compare against on incoming IDs.</param>
        public void SetFilter(bool extended, uint value, uint mask)
        {
            // Both fields are written under the lock so the receive loop's snapshot always sees a
            // matching mask and value.
            lock (_FilterLock)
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
            }
        }

        /// <summary>
        /// Removes all message filters.
        /// </summary>
        public void ClearFilters()
        {
            // Zero masks make every ID pass, the same as the initial state.
            lock (_FilterLock)
            {
                _ExtValue = 0;
                _ExtMask = 0;
                _StdValue = 0;
                _StdMask = 0;
            }
        }

        /// <summary>
        /// Occurs when a CAN message is recieved.
        /// </summary>
        public event CanMsgHandler MessageRecieved;

        /// <summary>
        /// Fires the MessageRecieved event.
        /// </summary>
        /// <param name="id">The identifier of the recieved message.</param>
        /// <param name="ext">True if the recieved identifier is extended, False otherwise.</param>
        /// <param name="data">The recieved data.</param>
        void FireMessageRecieved(uint id, bool ext, byte[] data)
        {
            // When no handler is subscribed, received frames are drained and discarded.
            if (MessageRecieved != null)
                MessageRecieved(id, ext, data);
        }

        /// <summary>
        /// Returns null until the loop first fails. After that it stays non-null.
        /// </summary>
        public Exception GetRecieveException()
        {
            return _RecieveException;
        }

        #region IDisposable Support
        private bool _Disposed = false;

        public void Dispose()
        {
            // Standard IDisposable setup
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Repeated calls return early. Only the first call cancels the loop and closes the device.
        /// </summary>
        internal void Dispose(bool disposing)
        {
            // Bail out of already disposed
            if (_Disposed) return;

            // The wait lasts until the current pass ends, which can include the 2 ms idle pause or
            // the 100 ms error pause. Calling Dispose from a MessageRecieved handler would wait on
            // the task that is running it.
            if (disposing)
            {
                // Cancel and shut down recieve loop
                _CancelRecieveTask.Cancel();
                if (_RecieveTask != null)
                    _RecieveTask.Wait();
            }

            // When disposing, this runs after the loop has stopped, so the loop never calls into
            // the device with a closed handle.
            try
            {
                // Ignore exceptions on shutdown.
                ecommlib.CloseDevice(_Handle);
            }
            catch (Exception)
            { }

            // Set flag so we don't close multiple times
            _Disposed = true;
        }
        #endregion
    }
}
