/*
 * Opens one bus channel through the ETAS OCI proxy, sends frames on it and turns received frames
 * into MessageRecieved events. The constructor must run its steps in order: it creates the
 * controller, opens it running, then creates the transmit and receive queues on that controller
 * handle and adds a pass-all filter to the receive queue. SendMessage writes to the transmit
 * queue, and the filter methods swap the one filter held in _RxFilter. The library calls
 * RxCallbackFunction for each frame. Dispose or the finalizer destroys the receive queue and then
 * the controller.
 */
using System;
using System.Linq;

namespace CANAdapters.ETASOCI
{
    public class ETASOCICANChannel : ICANChannel, IDisposable
    {
        int _ControllerHandle = 0;
        int _TxQueue = 0;
        int _RxQueue = 0;
        /// <summary>
        /// The delegate is kept in a field so that it stays reachable while native code holds a
        /// pointer to it.
        /// </summary>
        private OCDProxy.OCI_CANRxCallbackFunctionSingleMsg _RxCallback;

        /// <summary>
        /// The same one-element array is used for every add and remove, so a remove passes exactly
        /// the filter values that were last added.
        /// </summary>
        OCDProxy.OCI_CANRxFilter[] _RxFilter = new OCDProxy.OCI_CANRxFilter[1];

        public ETASOCICANChannel(ETASOCIDeviceInfo devInfo, int baud)
        {
            //Create Controller
            OCDProxy.OCI_CreateCANControllerVersion(devInfo.URI, new CSIBind.BOA_Version(1, 1, 0, 0), out _ControllerHandle);

            //Configure
            OCDProxy.OCI_CANConfiguration cconfig = new OCDProxy.OCI_CANConfiguration();
            cconfig.baudrate = (uint)baud;
            cconfig.BTL_Cycles = 10;
            cconfig.samplePoint = 50;
            cconfig.samplesPerBit = OCDProxy.OCI_CANSamplesPerBit.OCI_CAN_THREE_SAMPLES_PER_BIT;
            cconfig.SJW = 1;
            cconfig.syncEdge = OCDProxy.OCI_CANSyncEdge.OCI_CAN_SINGLE_SYNC_EDGE;
            cconfig.canFDEnabled = 0u;
            cconfig.selfReceptionMode = OCDProxy.OCI_SelfReceptionMode.OCI_SELF_RECEPTION_OFF;
            cconfig.physicalMedia = OCDProxy.OCI_CANMediaType.OCI_CAN_MEDIA_HIGH_SPEED;

            //Open Controller
            OCDProxy.OCI_OpenCANController(_ControllerHandle, cconfig, new OCDProxy.OCI_CANControllerProperties(OCDProxy.OCI_ControllerPropertiesMode.OCI_CONTROLLER_MODE_RUNNING));

            //Create Tx & Rx Queues
            OCDProxy.OCI_CreateCANTxQueue(_ControllerHandle, new OCDProxy.OCI_CANTxQueueConfiguration(), out _TxQueue);
            OCDProxy.OCI_CANRxQueueConfiguration rxqc = new OCDProxy.OCI_CANRxQueueConfiguration();
            // The delegate must be stored before its pointer is given to the receive queue
            // configuration, because a delegate that is only held by native code can be garbage
            // collected.
            _RxCallback = RxCallbackFunction;
            rxqc.onFrame.function = _RxCallback;
            rxqc.selfReceptionMode = OCDProxy.OCI_SelfReceptionMode.OCI_SELF_RECEPTION_OFF;
            OCDProxy.OCI_CreateCANRxQueue(_ControllerHandle, rxqc, out _RxQueue);

            //Add filter
            _RxFilter[0].frameIDMask = 0x0;
            _RxFilter[0].frameIDValue = 0x0;
            _RxFilter[0].tag = 0;
            OCDProxy.OCI_AddCANFrameFilter(_RxQueue, _RxFilter);
        }

        public void SendMessage(uint id, bool extendedId, byte[] data)
        {
            unsafe
            {
                uint cnt;
                OCDProxy.OCI_CANMessage[] mt = new OCDProxy.OCI_CANMessage[1];
                mt[0].type = OCDProxy.OCI_CANMessageDataType.OCI_CAN_TX_MESSAGE;
                mt[0].data.txMessage.frameID = id;
                mt[0].data.txMessage.flags = extendedId ? OCDProxy.OCI_CANMsgFlag.OCI_CAN_MSG_FLAG_EXTENDED : OCDProxy.OCI_CANMsgFlag.OCI_CAN_MSG_FLAG_NONE;
                // Payloads longer than eight bytes are cut down. A 10-byte array gives a dlc of 8
                // and drops bytes 8 and 9, while a 3-byte array gives a dlc of 3.
                mt[0].data.txMessage.dlc = (byte)Math.Min(data.Length, 8);
                // The fixed-size data buffer inside the struct can only be written through a
                // pinned pointer.
                fixed (byte* ptr = mt[0].data.txMessage.data)
                {
                    for (int i = 0; i < mt[0].data.txMessage.dlc; i++)
                    {
                        ptr[i] = data[i];
                    }
                }
                // The message goes out as a one-element batch, and cnt receives the count the
                // library reports.
                OCDProxy.OCI_WriteCANData(_TxQueue, 0, mt, out cnt);
            }
        }

        public void SetFilter(bool extended, uint value, uint mask)
        {
            //Remove current filters
            OCDProxy.OCI_RemoveCANFrameFilter(_RxQueue, _RxFilter);

            //Add filter
            _RxFilter[0].frameIDMask = mask;
            _RxFilter[0].frameIDValue = value;
            OCDProxy.OCI_AddCANFrameFilter(_RxQueue, _RxFilter);
        }

        public void ClearFilters()
        {
            //Remove current filters
            OCDProxy.OCI_RemoveCANFrameFilter(_RxQueue, _RxFilter);

            //Add filter
            _RxFilter[0].frameIDMask = 0;
            _RxFilter[0].frameIDValue = 0;
            OCDProxy.OCI_AddCANFrameFilter(_RxQueue, _RxFilter);
        }

        public event CanMsgHandler MessageRecieved;

        unsafe void RxCallbackFunction(IntPtr userData, ref OCDProxy.OCI_CANMessage msg)
        {
            // Only received data frames raise the event, and other message types are ignored.
            if (msg.type == OCDProxy.OCI_CANMessageDataType.OCI_CAN_RX_MESSAGE)
            {
                if(MessageRecieved != null)
                {
                    // The payload is copied into a managed array so that the handler gets data
                    // that does not depend on the callback's message buffer.
                    byte[] tmp = new byte[msg.data.rxMessage.dlc];
                    fixed (byte* ptr = msg.data.rxMessage.data)
                    {
                        for(int i = 0; i < tmp.Length; i++)
                        {
                            tmp[i] = ptr[i];
                        }
                    }
                    // Bit 0 of the frame's flags is passed to handlers as the extended-identifier
                    // flag.
                    MessageRecieved(msg.data.rxMessage.frameID, (msg.data.rxMessage.flags & OCDProxy.OCI_CANMsgFlag.OCI_CAN_MSG_FLAG_EXTENDED) != 0, tmp);
                }
            }
        }

        public Exception GetRecieveException()
        {
            return null;
        }

        #region IDisposable Support
        private bool _Disposed = false;

        /// <summary>
        /// A handle of zero means that step never produced a handle, so it is skipped. The receive
        /// queue is destroyed before the controller it was created on.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (_RxQueue != 0)
                {
                    OCDProxy.OCI_DestroyCANRxQueue(_RxQueue);
                }
                if (_ControllerHandle != 0)
                {
                    OCDProxy.OCI_DestroyCANController(_ControllerHandle);
                }
                _Disposed = true;
            }
        }

        ~ETASOCICANChannel()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // The handles are already released, so the finalizer does not need to run.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
