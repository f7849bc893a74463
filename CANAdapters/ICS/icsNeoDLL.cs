/*
 * Binds the icsneo40.dll driver at run time and exposes static wrappers for it. On the first
 * wrapper call, Initialize loads the library, resolves each export by name into a delegate field
 * and sets _Loaded. Every public wrapper calls Initialize first, so no separate setup call is
 * needed. The wrappers pin managed arrays for the pointer-taking exports. They turn a zero return
 * into an ICSException, either with a fixed message or with text that HandleError looks up from
 * the driver.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CANAdapters.ICS
{
    public class icsNeoDll
    {
        private delegate int icsneoClosePortFn(IntPtr hObject, out int pNumberOfErrors);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private unsafe delegate int icsneoFindNeoDevicesFn(eHardwareTypes DeviceTypes, NeoDevice* pNeoDevice, ref int pNumDevices);
        private delegate void icsneoFreeObjectFn(IntPtr hObject);
        private delegate int icsneoGetErrorInfoFn(int iErrorNumber, [MarshalAs(UnmanagedType.LPStr)]
            StringBuilder sErrorDescriptionShort, [MarshalAs(UnmanagedType.LPStr)]
            StringBuilder sErrorDescriptionLong, ref int iMaxLengthShort, ref int iMaxLengthLong, 
            out eErrorSeverity lErrorSeverity, out int lRestartNeeded);
        private delegate int icsneoGetLastAPIErrorFn(IntPtr hObject, out int piErrorNumber);
        private unsafe delegate int icsneoGetMessagesFn(IntPtr hObject, icsSpyMessage* pMsg, 
            out int pNumberOfMessages, out int pNumberOfErrors);
        private delegate int icsneoOpenNeoDeviceFn(ref NeoDevice pNeoDevice, out IntPtr hObject, 
            [MarshalAs(UnmanagedType.LPArray)] eNETWORK_ID[] bNetworkIDs, int bConfigRead, int bSyncToPC);
        private delegate int icsneoSetBitRateFn(IntPtr hObject, int BitRate, int NetworkID);
        private unsafe delegate int icsneoTxMessagesFn(IntPtr hObject, icsSpyMessage* pMsg, int lNetworkID, int lNumMessages);
        private delegate int icsneoWaitForRxMessagesWithTimeOutFn(IntPtr hObject, uint iTimeOut);

        private static icsneoFindNeoDevicesFn _icsneoFindNeoDevices;
        private static icsneoOpenNeoDeviceFn _icsneoOpenNeoDevice;
        private static icsneoSetBitRateFn _icsneoSetBitRate;
        private static icsneoClosePortFn _icsneoClosePort;
        private static icsneoFreeObjectFn _icsneoFreeObject;
        private static icsneoTxMessagesFn _icsneoTxMessages;
        private static icsneoGetMessagesFn _icsneoGetMessages;
        private static icsneoWaitForRxMessagesWithTimeOutFn _icsneoWaitForRxMessagesWithTimeOut;
        private static icsneoGetLastAPIErrorFn _icsneoGetLastAPIError;
        private static icsneoGetErrorInfoFn _icsneoGetErrorInfo;

        /// <summary>
        /// Set only after every export is bound; if loading or any binding throws, it stays false
        /// and the next wrapper call tries the whole load again.
        /// </summary>
        private static bool _Loaded = false;

        private static void Initialize()
        {
            if (_Loaded)
                return;
            // The module handle is kept only in this local and never freed, so the library stays
            // loaded for the delegates bound from it.
            IntPtr hDLL = WinAPI.LoadLibrary("icsneo40.dll");
            if (hDLL == IntPtr.Zero)
                throw new Exception("Failed to load external driver library.");

            // GetDelegateForFunctionPointer throws when GetProcAddress finds no export and returns
            // a null pointer, so a missing function fails here rather than at its first call.
            _icsneoFindNeoDevices = (icsneoFindNeoDevicesFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoFindNeoDevices"), typeof(icsneoFindNeoDevicesFn));
            _icsneoOpenNeoDevice = (icsneoOpenNeoDeviceFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoOpenNeoDevice"), typeof(icsneoOpenNeoDeviceFn));
            _icsneoSetBitRate = (icsneoSetBitRateFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoSetBitRate"), typeof(icsneoSetBitRateFn));
            _icsneoClosePort = (icsneoClosePortFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoClosePort"), typeof(icsneoClosePortFn));
            _icsneoFreeObject = (icsneoFreeObjectFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoFreeObject"), typeof(icsneoFreeObjectFn));
            _icsneoTxMessages = (icsneoTxMessagesFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoTxMessages"), typeof(icsneoTxMessagesFn));
            _icsneoGetMessages = (icsneoGetMessagesFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoGetMessages"), typeof(icsneoGetMessagesFn));
            _icsneoWaitForRxMessagesWithTimeOut = (icsneoWaitForRxMessagesWithTimeOutFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoWaitForRxMessagesWithTimeOut"), typeof(icsneoWaitForRxMessagesWithTimeOutFn));
            _icsneoGetLastAPIError = (icsneoGetLastAPIErrorFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoGetLastAPIError"), typeof(icsneoGetLastAPIErrorFn));
            _icsneoGetErrorInfo = (icsneoGetErrorInfoFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(hDLL, "icsneoGetErrorInfo"), typeof(icsneoGetErrorInfoFn));

            _Loaded = true;
        }

        /// <summary>
        /// Converts a zero return into an ICSException. It asks the driver for the last error
        /// number on this handle and, when that query returns 1, fetches the error's text, severity
        /// and restart flag into 255-character buffers, then throws with the long description. A
        /// non-zero return, or a zero one with no retrievable error, returns without effect.
        /// </summary>
        private static void HandleError(int rtn, IntPtr hObject)
        {
            int err;
            if (rtn == 0 && _icsneoGetLastAPIError(hObject, out err) == 1)
            {
                StringBuilder s1 = new StringBuilder(255);
                StringBuilder s2 = new StringBuilder(255);
                int slen = 255;
                eErrorSeverity severity;
                int restart;
                _icsneoGetErrorInfo(err, s1, s2, ref slen, ref slen, out severity, out restart);
                throw new ICSException(s2.ToString(), severity, restart == 1);
            }
        }

        public unsafe static void icsneoFindNeoDevices(eHardwareTypes deviceTypes, ref NeoDevice[] pNeoDevice, ref int pNumDevices)
        {
            Initialize();

            // Pinning keeps the array from moving while the driver writes device records into it.
            fixed (NeoDevice* devices = pNeoDevice)
            {
                int rtn;
                rtn = _icsneoFindNeoDevices(deviceTypes, devices, ref pNumDevices);
                // No handle exists yet to query a last error from, so a zero return throws a
                // generic ICSException instead of going through HandleError.
                if (rtn == 0)
                {
                    throw new ICSException("Unknown Error Finding Devices", eErrorSeverity.icsspyErrQuestion, false);
                }
            }
        }

        public static void icsneoOpenNeoDevice(NeoDevice pNeoDevice, out IntPtr hObject, eNETWORK_ID[] bNetworkIDs, int bConfigRead, int bSyncToPC)
        {
            Initialize();

            int rtn;
            // The struct argument is a local copy, so anything the driver writes back into it does
            // not reach the caller; only hObject is returned.
            rtn = _icsneoOpenNeoDevice(ref pNeoDevice, out hObject, bNetworkIDs, bConfigRead, bSyncToPC);
            if (rtn == 0)
            {
                throw new ICSException("Unknown Error Opening Port", eErrorSeverity.icsspyErrQuestion, false);
            }
        }

        public static void icsneoSetBitRate(IntPtr hObject, int BitRate, eNETWORK_ID NetworkID)
        {
            Initialize();

            // The network id is narrowed to byte before being widened to int, so only its low
            // eight bits reach the driver.
            HandleError(_icsneoSetBitRate(hObject, BitRate, (byte)NetworkID), hObject);
        }

        public static void icsneoClosePort(IntPtr hObject, out int pNumberOfErrors)
        {
            Initialize();

            HandleError(_icsneoClosePort(hObject, out pNumberOfErrors), hObject);
        }

        public static void icsneoFreeObject(IntPtr hObject)
        {
            Initialize();
            // The native function returns nothing, so there is no error check here.
            _icsneoFreeObject(hObject);
        }

        public unsafe static void icsneoTxMessages(IntPtr hObject, icsSpyMessage[] msgs, eNETWORK_ID lNetworkID)
        {
            Initialize();

            // Taking the address of msgs[0] needs a non-empty array; an empty one throws
            // IndexOutOfRangeException before any driver call. All messages go out on the single
            // network given, and msgs.Length is the count passed.
            fixed (icsSpyMessage* m = &msgs[0])
            {
                HandleError(_icsneoTxMessages(hObject, m, (byte)lNetworkID, msgs.Length), hObject);
            }
        }

        public unsafe static void icsneoGetMessages(IntPtr hObject, ref icsSpyMessage[] msgs, out int pNumberOfMessages, out int pNumberOfErrors)
        {
            Initialize();

            // The pinned array is passed without its length, so it must be large enough for what
            // the driver writes; pNumberOfMessages is the driver's count of messages. An empty
            // array throws as in icsneoTxMessages.
            fixed (icsSpyMessage* m = &msgs[0])
            {
                HandleError(_icsneoGetMessages(hObject, m, out pNumberOfMessages, out pNumberOfErrors), hObject); 
            }
        }

        public static void icsneoWaitForRxMessagesWithTimeOut(IntPtr hObject, uint iTimeOut)
        {
            Initialize();

            HandleError(_icsneoWaitForRxMessagesWithTimeOut(hObject, iTimeOut), hObject);
        }
    }
}
