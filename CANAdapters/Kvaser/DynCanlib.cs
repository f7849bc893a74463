/*
 * Binds the canlib32.dll driver at run time and wraps its exports as static methods that return
 * canStatus values. Each wrapper first calls LoadLibrary. On its first successful run, LoadLibrary
 * resolves every export by name, calls the driver's canInitializeLibrary once and sets _Loaded, so
 * callers need no setup step. Most wrappers only cast arguments and results between the enums and
 * the native ints. canGetChannelData, canReadWait and canIoCtl also build or decode the byte
 * buffers the driver works with.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CANAdapters;

namespace CANAdapters.Kvaser
{
    class DynCanlib
    {
        private delegate int KVcanAccept(int hnd, int envelope, uint flag);
        private delegate int KVcanBusOff(int hnd);
        private delegate int KVcanBusOn(int hnd);
        private delegate int KVcanClose(int hnd);
        private delegate int KVcanGetChannelData(int channel, int item, byte[] buffer, int bufsize);
        private delegate int KVcanGetNumberOfChannels(out int channelCount);
        private delegate void KVcanInitializeLibrary();
        private delegate int KVcanIoCtl(int hnd, uint func, byte[] buf, uint buflen);
        private delegate int KVcanOpenChannel(int channel, int flags);
        private delegate int KVcanReadWait(int hnd, out int id, byte[] msg, out uint dlc, out uint flag, out uint time, uint timeout);
        private delegate int KVcanSetBusParams(int hnd, int freq, uint tseg1, uint tseg2, uint sjw, uint noSampe, uint syncmode);
        private delegate int KVcanWrite(int hnd, int id, byte[] msg, uint dlc, uint flag);

        private static KVcanGetNumberOfChannels _KVcanGetNumberOfChannels;
        private static KVcanGetChannelData _KVcanGetChannelData;
        private static KVcanOpenChannel _KVcanOpenChannel;
        private static KVcanAccept _KVcanAccept;
        private static KVcanSetBusParams _KVcanSetBusParams;
        private static KVcanBusOn _KVcanBusOn;
        private static KVcanBusOff _KVcanBusOff;
        private static KVcanClose _KVcanClose;
        private static KVcanWrite _KVcanWrite;
        private static KVcanReadWait _KVcanReadWait;
        private static KVcanIoCtl _KVcanIoCtl;

        /// <summary>
        /// Becomes true only after all exports are bound and the driver is initialized; a failure
        /// before that leaves it false, so the next call retries the whole load.
        /// </summary>
        private static bool _Loaded = false;

        private static void LoadLibrary()
        {
            if (_Loaded)
                return;
            // The handle lives only in this local and is never freed, keeping the library loaded
            // for the bound delegates.
            IntPtr hDLL = WinAPI.LoadLibrary("canlib32.dll");
            if (hDLL == IntPtr.Zero)
                throw new Exception("Failed to load external driver library.");

            // The initialize export is bound to a local because it is called just once, below.
            KVcanInitializeLibrary kVcanInitializeLibrary = (KVcanInitializeLibrary)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canInitializeLibrary"), typeof(KVcanInitializeLibrary));
            _KVcanGetNumberOfChannels = (KVcanGetNumberOfChannels)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canGetNumberOfChannels"), typeof(KVcanGetNumberOfChannels));
            _KVcanGetChannelData = (KVcanGetChannelData)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canGetChannelData"), typeof(KVcanGetChannelData));
            _KVcanOpenChannel = (KVcanOpenChannel)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canOpenChannel"), typeof(KVcanOpenChannel));
            _KVcanAccept = (KVcanAccept)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canAccept"), typeof(KVcanAccept));
            _KVcanSetBusParams = (KVcanSetBusParams)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canSetBusParams"), typeof(KVcanSetBusParams));
            _KVcanBusOn = (KVcanBusOn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canBusOn"), typeof(KVcanBusOn));
            _KVcanBusOff = (KVcanBusOff)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canBusOff"), typeof(KVcanBusOff));
            _KVcanClose = (KVcanClose)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canClose"), typeof(KVcanClose));
            _KVcanWrite = (KVcanWrite)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canWrite"), typeof(KVcanWrite));
            _KVcanReadWait = (KVcanReadWait)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canReadWait"), typeof(KVcanReadWait));
            _KVcanIoCtl = (KVcanIoCtl)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "canIoCtl"), typeof(KVcanIoCtl));

            // Initialization runs only after every other export resolved. A missing export makes
            // GetDelegateForFunctionPointer throw on the null pointer, which leaves the driver
            // uninitialized and _Loaded false.
            kVcanInitializeLibrary();
            _Loaded = true;
        }


        public static canStatus canGetNumberOfChannels(out int numChannels)
        {
            LoadLibrary();
            return (canStatus)_KVcanGetNumberOfChannels(out numChannels);
        }

        /// <summary>
        /// Picks a buffer size and decoding by item. Text items use 1024 bytes, 32-bit items use 4
        /// bytes read as UInt32, and serial and revision items use 8 bytes read as Int64. Any other
        /// item throws NotImplementedException before the driver is called. The status is returned
        /// even on failure, with buffer still set from whatever the array holds.
        /// </summary>
        public static canStatus canGetChannelData(int channel, canChannelData item, out object buffer)
        {
            LoadLibrary();
            switch (item)
            {
                case canChannelData.canCHANNELDATA_CHANNEL_NAME:
                case canChannelData.canCHANNELDATA_MFGNAME_ASCII:
                case canChannelData.canCHANNELDATA_DEVDESCR_ASCII:
                case canChannelData.canCHANNELDATA_DRIVER_NAME:
                case canChannelData.canCHANNELDATA_DEVNAME_ASCII:
                case canChannelData.canCHANNELDATA_REMOTE_PROFILE_NAME:
                case canChannelData.canCHANNELDATA_REMOTE_HOST_NAME:
                case canChannelData.canCHANNELDATA_REMOTE_MAC:
                    byte[] strbuf = new byte[1024];
                    canStatus strrtn = (canStatus)_KVcanGetChannelData(channel, (int)item, strbuf, strbuf.Length);
                    // The text ends at the first zero byte, so trailing buffer bytes are ignored;
                    // for example, bytes 'A','B',0,... give "AB". With no zero byte, all 1024
                    // bytes are decoded, and ASCII decoding turns bytes above 127 into '?'.
                    buffer = System.Text.Encoding.ASCII.GetString(strbuf.TakeWhile(x => x != 0).ToArray());
                    return strrtn;
                case canChannelData.canCHANNELDATA_CHANNEL_CAP:
                case canChannelData.canCHANNELDATA_TRANS_CAP:
                case canChannelData.canCHANNELDATA_CHANNEL_FLAGS:
                case canChannelData.canCHANNELDATA_CARD_TYPE:
                case canChannelData.canCHANNELDATA_CARD_NUMBER:
                case canChannelData.canCHANNELDATA_CHAN_NO_ON_CARD:
                case canChannelData.canCHANNELDATA_DLL_FILETYPE:
                case canChannelData.canCHANNELDATA_TRANS_TYPE:
                case canChannelData.canCHANNELDATA_DEVICE_PHYSICAL_POSITION:
                case canChannelData.canCHANNELDATA_UI_NUMBER:
                case canChannelData.canCHANNELDATA_TIMESYNC_ENABLED:
                case canChannelData.canCHANNELDATA_CHANNEL_QUALITY:
                case canChannelData.canCHANNELDATA_ROUNDTRIP_TIME:
                case canChannelData.canCHANNELDATA_BUS_TYPE:
                case canChannelData.canCHANNELDATA_TIME_SINCE_LAST_SEEN:
                case canChannelData.canCHANNELDATA_REMOTE_OPERATIONAL_MODE:
                    byte[] d32 = new byte[4];
                    canStatus rtn32 = (canStatus)_KVcanGetChannelData(channel, (int)item, d32, d32.Length);
                    // BitConverter reads in the machine's byte order; if the driver wrote nothing,
                    // the zeroed array yields 0.
                    buffer = BitConverter.ToUInt32(d32, 0);
                    return rtn32;
                case canChannelData.canCHANNELDATA_CARD_SERIAL_NO:
                case canChannelData.canCHANNELDATA_TRANS_SERIAL_NO:
                case canChannelData.canCHANNELDATA_CARD_FIRMWARE_REV:
                case canChannelData.canCHANNELDATA_CARD_HARDWARE_REV:
                    byte[] d64 = new byte[8];
                    canStatus rtn64 = (canStatus)_KVcanGetChannelData(channel, (int)item, d64, d64.Length);
                    // Decoded as a signed 64-bit value, again in the machine's byte order.
                    buffer = BitConverter.ToInt64(d64, 0);
                    return rtn64;
                default:
                    throw new NotImplementedException();
            }
        }
        
        /// <summary>
        /// Unlike the other wrappers, the native int is returned uncast rather than as canStatus.
        /// </summary>
        public static int canOpenChannel(int channel, canOpen flags)
        {
            LoadLibrary();
            return _KVcanOpenChannel(channel, (int)flags);
        }

        public static canStatus canAccept(int handle, int envelope, canFilter flag)
        {
            LoadLibrary();
            return (canStatus)_KVcanAccept(handle, envelope, (uint)flag);
        }

        /// <summary>
        /// All bus-timing values go straight through to the driver without range checks; freq is a
        /// signed int while the rest are uint.
        /// </summary>
        public static canStatus canSetBusParams(int handle, int freq, uint tseg1, uint tseg2, uint sjw, uint noSamp, uint syncmode)
        {
            LoadLibrary();
            return (canStatus)_KVcanSetBusParams(handle, freq, tseg1, tseg2, sjw, noSamp, syncmode);
        }

        public static canStatus canBusOn(int handle)
        {
            LoadLibrary();
            return (canStatus)_KVcanBusOn(handle);
        }

        public static canStatus canBusOff(int handle)
        {
            LoadLibrary();
            return (canStatus)_KVcanBusOff(handle);
        }

        public static canStatus canClose(int handle)
        {
            LoadLibrary();
            return (canStatus)_KVcanClose(handle);
        }

        /// <summary>
        /// msg is passed as is, with dlc given separately from the array's length.
        /// </summary>
        public static canStatus canWrite(int handle, int id, byte[] msg, uint dlc, canMsg flag)
        {
            LoadLibrary();
            return (canStatus)_KVcanWrite(handle, id, msg, dlc, (uint)flag);
        }

        /// <summary>
        /// A fresh 8-byte array is allocated for each call and handed to the driver to fill; bytes
        /// the driver does not write stay zero, and id, dlc, flag and time come straight from the
        /// native out parameters.
        /// </summary>
        public static canStatus canReadWait(int handle, out int id, out byte[] msg, out uint dlc, out uint flag, out uint time, uint timeout)
        {
            LoadLibrary();
            msg = new byte[8];
            return (canStatus)_KVcanReadWait(handle, out id, msg, out dlc, out flag, out time, timeout);
        }

        /// <summary>
        /// The int is turned into its four bytes in the machine's byte order, so on a little-endian
        /// machine a val of 1 becomes {1, 0, 0, 0}, and buflen is 4. The buffer is local, so
        /// anything the driver writes back into it is discarded.
        /// </summary>
        public static canStatus canIoCtl(int handle, uint func, int val)
        {
            LoadLibrary();
            byte[] buf = BitConverter.GetBytes(val);
            return (canStatus)_KVcanIoCtl(handle, func, buf, (uint)buf.Length);
        }
    }
}
