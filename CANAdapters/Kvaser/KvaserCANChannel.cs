/*
 * Opens one Kvaser channel at a fixed bitrate through CANlib and raises a MessageRecieved event
 * for each frame received on a long-running background task. The constructor finds the channel
 * number, opens the channel, sets the bitrate and goes bus-on before the reader starts, so the
 * reader only ever sees an open handle. Sending, filtering and reading all use that one handle.
 * Dispose stops the reader before it takes the bus off and closes the handle, so the loop is not
 * still reading from a closed handle.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CANAdapters.Kvaser
{
    /// <summary>
    /// Represents a CAN channel on a Kvaser device, driven through CANlib.
    /// </summary>
    public class KvaserCANChannel : ICANChannel
    {
        int _Handle;
        /// <summary>
        /// Milliseconds that each canReadWait waits for a frame. This bounds how long the reader
        /// takes to notice cancellation, and so how long Dispose waits.
        /// </summary>
        int _Responsiveness;
        Task _RecieveTask;
        CancellationTokenSource _CancelRecieveTask = new CancellationTokenSource();
        /// <summary>
        /// Last error the reader caught, returned by GetRecieveException; the loop keeps running
        /// after it.
        /// </summary>
        Exception _RecieveException;

        public KvaserCANChannel(KvaserDeviceInfo info, int baud, int responsiveness)
        {
            // Only the listed rates map to a CANlib constant. Any other rate, such as 20000,
            // throws before anything is opened.
            canBitrate bitrate;
            switch (baud)
            {
                case 1000000: bitrate = canBitrate.canBITRATE_1M; break;
                case 500000: bitrate = canBitrate.canBITRATE_500K; break;
                case 250000: bitrate = canBitrate.canBITRATE_250K; break;
                case 125000: bitrate = canBitrate.canBITRATE_125K; break;
                case 100000: bitrate = canBitrate.canBITRATE_100K; break;
                case 83000: bitrate = canBitrate.canBITRATE_83K; break;
                case 62000: bitrate = canBitrate.canBITRATE_62K; break;
                case 50000: bitrate = canBitrate.canBITRATE_50K; break;
                case 10000: bitrate = canBitrate.canBITRATE_10K; break;
                default:
                    throw new ArgumentOutOfRangeException("Unsupported baud rate.");
            }
            _Responsiveness = responsiveness;

            // Channel is not saved with the settings, so take it from the listed device that matches.
            KvaserDeviceInfo listed = KvaserDevice.FindAvailableDevices().FirstOrDefault(x => x.Equals(info));
            if (listed == null)
                throw new KvaserException(canStatus.canERR_NOTFOUND);

            // CANlib returns the handle, or a negative canStatus on failure, hence the cast below;
            // virtual channels may be opened too.
            _Handle = DynCanlib.canOpenChannel(listed.Channel, canOpen.canOPEN_ACCEPT_VIRTUAL);
            if (_Handle < 0)
                throw new KvaserException((canStatus)_Handle);
            Check(DynCanlib.canSetBusParams(_Handle, (int)bitrate, 0, 0, 0, 0, 0));
            Check(DynCanlib.canBusOn(_Handle));

            _RecieveTask = Task.Factory.StartNew(RecieveAction, TaskCreationOptions.LongRunning);
        }

        static void Check(canStatus status)
        {
            if (status != canStatus.canOK)
                throw new KvaserException(status);
        }

        void RecieveAction()
        {
            while (!_CancelRecieveTask.IsCancellationRequested)
            {
                try
                {
                    int id;
                    byte[] msg;
                    uint dlc, flag, time;
                    canStatus status = DynCanlib.canReadWait(_Handle, out id, out msg, out dlc, out flag, out time, (uint)_Responsiveness);
                    // No frame within the wait is normal, and looping back rechecks the
                    // cancellation flag.
                    if (status == canStatus.canERR_NOMSG || status == canStatus.canERR_TIMEOUT)
                        continue;
                    Check(status);

                    // Data is cut to the DLC, at most 8 bytes: a DLC of 3 gives a 3-byte array,
                    // and any DLC above 8 gives 8 bytes.
                    byte[] data = new byte[Math.Min(dlc, 8)];
                    Array.Copy(msg, data, data.Length);
                    FireMessageRecieved((uint)id, (flag & (uint)canMsg.canMSG_EXT) != 0, data);
                }
                catch (Exception e)
                {
                    // The error is stored rather than thrown so the task keeps reading; the 100 ms
                    // pause keeps a lasting fault from spinning the loop.
                    _RecieveException = e;
                    Thread.Sleep(100);
                }
            }
        }

        public void SendMessage(uint id, bool extendedId, byte[] data)
        {
            // canWrite gets an 8-byte buffer and a length of at most 8, so longer data is cut and
            // the unused bytes stay zero.
            byte[] msg = new byte[8];
            Array.Copy(data, msg, Math.Min(data.Length, 8));
            Check(DynCanlib.canWrite(_Handle, (int)id, msg, (uint)Math.Min(data.Length, 8), extendedId ? canMsg.canMSG_EXT : canMsg.canMSG_STD));
        }

        public void SetFilter(bool extended, uint value, uint mask)
        {
            // Mask and code are set apart for standard or extended frames. With a mask of 0 no id
            // bit is compared, which is how ClearFilters passes every frame.
            Check(DynCanlib.canAccept(_Handle, (int)mask, extended ? canFilter.canFILTER_SET_MASK_EXT : canFilter.canFILTER_SET_MASK_STD));
            Check(DynCanlib.canAccept(_Handle, (int)value, extended ? canFilter.canFILTER_SET_CODE_EXT : canFilter.canFILTER_SET_CODE_STD));
        }

        public void ClearFilters()
        {
            SetFilter(false, 0, 0);
            SetFilter(true, 0, 0);
        }

        public event CanMsgHandler MessageRecieved;

        void FireMessageRecieved(uint id, bool ext, byte[] data)
        {
            // Copying the delegate first means a handler removed on another thread cannot leave
            // null between the check and the call. Handlers run on the reader task's thread.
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

            // Only an explicit Dispose cancels and waits for the reader, which can take up to the
            // responsiveness time.
            if (disposing)
            {
                _CancelRecieveTask.Cancel();
                if (_RecieveTask != null)
                    _RecieveTask.Wait();
            }

            // Errors from going bus-off or closing are ignored, so the channel is always marked
            // disposed and a second call returns at once.
            try
            {
                DynCanlib.canBusOff(_Handle);
                DynCanlib.canClose(_Handle);
            }
            catch (Exception)
            { }

            _Disposed = true;
        }
        #endregion
    }
}
