/*
 * Wraps the native ecommlib.dll CAN adapter driver. Initialize loads the library once and binds
 * each export to a StdCall delegate field, and every public static method calls Initialize before
 * forwarding its arguments to the matching delegate. The structs and enums mirror the driver's
 * records and byte codes, so their sizes, offsets and values must stay as they are. Most wrappers
 * pass the returned ErrorReturn to HandleError, which turns failures into an ECOMException but
 * lets the "nothing there" codes through. A search handle from StartDeviceSearch feeds
 * FindNextDevice until it returns false and then CloseDeviceSearch.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net.Sockets;

// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo

namespace CANAdapters.ECOM
{
    class ecommlib
    {
        // ReSharper disable InconsistentNaming

public enum MessageOptions : byte
{
    /// <summary>
    /// Single-bit values stored in the Options byte of SFFMessage and EFFMessage.
    /// </summary>
    Remote = 0x40,
    SelfReception = 0x10
}
/// <summary>
/// Plain byte constants rather than an enum, matching the byte setupProperty argument of
/// CANSetupDevice, which hands that byte to the driver unchanged.
/// </summary>
public const byte CAN_PROPERTY_ASYNC = 0;
public const byte CAN_PROPERTY_SYNC = 0x01;
public const byte CAN_PROPERTY_RECEIVE_TS = 0x10;
public const byte CAN_PROPERTY_DONT_RECEIVE_TS = 0x11;
public const byte CAN_EFF_MESSAGES = 0x30;
public const byte CAN_SFF_MESSAGES = 0x31;
public const byte CAN_ERR_MESSAGES = 0x32;
/// <summary>
/// HandleError treats ECI_NO_ERROR, ECI_NO_MORE_DEVICES, CAN_NO_RX_MESSAGES and
/// CAN_NO_ERROR_MESSAGES as non-failures and every other byte as an error, including values the
/// driver returns that are not named here.
/// </summary>
public enum ErrorReturn : byte
{
    ERR_COULD_NOT_START_CAN = 0xFF,	
    ERR_COULD_NOT_ENUMERATE = 0xFE,	
    ERR_SERIAL_NUMBER_NOT_FOUND = 0xFD,	
    ERR_DEVICE_CLOSED = 0xFC,	
    ERR_NO_DEVICES_ATTACHED= 0xFB,	
    ERR_INVALID_FIRMWARE = 0xFA,	
    ERR_ALREADY_OPEN_AS_CAN = 0xF9,	
    ERR_ALREADY_OPEN_AS_SERIAL = 0xF8,	
    ERR_NO_FREE_DEVICE = 0xF7,	
    ERR_INVALID_HANDLE	=	0xF6,
    ERR_CAN_COULD_NOT_READ_STATUS	=	0xF5,
    ERR_USB_TX_FAILED	=	0xF4,
    ERR_USB_RX_FAILED	=	0xF3,
    ERR_USB_TX_LENGTH_MISMATCH	=	0xF2,
    ERR_CAN_TX_TIMEOUT =	0xF1,
    ERR_CAN_TX_ABORTED	=	0xF0,
    ERR_CAN_TX_ABORTED_UNEXPECTED = 0xEF,
    ERR_NULL_DEVICE_HANDLE = 0xEE,
    ERR_INVALID_DEVICE_HANDLE	= 0xED,
    ERR_CAN_TX_BUFFER_FULL = 0xEC,
    ERR_CAN_RX_ZEROLENGTH_READ = 0xEB,
    ERR_CAN_NOT_OPENED = 0xEA,
    ERR_SERIAL_NOT_OPENED = 0xE9,
    ERR_COULD_NOT_START_THREAD = 0xE8,
    ERR_THREAD_STOP_TIMED_OUT = 0xE7,
    ERR_THREAD_ALREADY_RUNNING = 0xE6,
    ERR_RXTHREAD_ALREADY_RUNNING = 0xE5,
    ERR_CAN_INVALID_SETUP_PROPERTY = 0xE4,
    ERR_CAN_INVALID_SETUP_COMMAND = 0xE3,
    ERR_COMMAND_FAILED = 0xE2,
    ERR_SERIAL_INVALID_BAUD = 0xE1,
    ERR_DEVICE_UNPLUGGED = 0xE0,
    ERR_ALREADY_OPEN = 0xDF,
    ERR_NULL_DRIVER_HANDLE = 0XDE,
    ERR_SER_TX_BUFFER_FULL = 0xDD,
    ERR_NULL_DEV_SEARCH_HANDLE = 0xDC,
    ERR_INVALID_DEV_SEARCH_HANDLE = 0xDB,
    ERR_CONFIG_COMMAND_TIME_OUT = 0xD9,
    ERR_NO_LONGER_SUPPORTED = 0xD8,
    ERR_NULL_PTR_PASSED = 0xD7,
    ERR_INVALID_INPUT_BUFFER = 0xD6,
    ERR_INVALID_INPUT_COMMAND = 0xD5,
    ERR_ALREADY_OPEN_DIFFERENT_BAUD = 0xD4,
    ERR_ALREADY_OPEN_BY_PROCESS = 0xD3,
    ERR_TOO_MANY_CONNECTS = 0xD2,
    ERR_CAN_TX_NO_ACK = 0xD9,
    ERR_SJA1000_EXIT_RESET = 0x14,
    ERR_SJA1000_ENTER_RESET = 0x15,
    ECI_NO_ERROR = 0x00,
    CAN_NO_RX_MESSAGES = 0x88,
    CAN_NO_ERROR_MESSAGES = 0x89,
    ECI_NO_MORE_DEVICES = 0x80,
}

/// <summary>
/// Codes carried in ErrorMessage.ErrorCode, which the driver fills through GetErrorMessage.
/// </summary>
public enum ErrorControl : byte
{
    CAN_ERR_BUS = 0x11,
    CAN_ERR_BUS_OFF_EVENT = 0x12,
    CAN_ERR_RESET_AFTER_BUS_OFF = 0x13,
    CAN_ERR_RX_LIMIT_REACHED = 0x16,
    CAN_ERR_TX_LIMIT_REACHED = 0x17,
    CAN_BUS_BACK_ON_EVENT = 0x18,
    CAN_ARBITRATION_LOST = 0x19,
    CAN_ERR_PASSIVE = 0x1A,
    CAN_ERR_OVERRUN = 0x1B,
    CAN_ERR_OVERRUN_PC = 0x1C,
    ERR_ERROR_FIFO_OVERRUN = 0x20,
    ERR_EFF_RX_FIFO_OVERRUN = 0x21,
    ERR_SFF_RX_FIFO_OVERRUN = 0x22,
    CAN_RECEIVED_ERROR_MESSAGES = 0x23,
    CAN_RECEIVED_SFF_MESSAGES = 0x24,
    CAN_RECEIVED_EFF_MESSAGES = 0x25
}

/// <summary>
/// Flag byte passed to StartDeviceSearch.
/// </summary>
public enum SearchType : byte
{
    FIND_OPEN	= 0x82,
FIND_UNOPEN	 = 0x83,
    FIND_ALL = 0x87
}
public enum SetupCommand : byte
{
    CAN_CMD_TRANSMIT = 0x00,
    CAN_CMD_TIMESTAMPS = 0x10
}

/// <summary>
/// No explicit values, so the members are numbered 0 through 7 in declaration order and reach
/// GetQueueSize as those ints; reordering them changes what the driver is asked for.
/// </summary>
public enum Queue
{
    CAN_GET_EFF_SIZE,
    CAN_GET_MAX_EFF_SIZE,
    CAN_GET_SFF_SIZE,
    CAN_GET_MAX_SFF_SIZE,
    CAN_GET_ERROR_SIZE,
    CAN_GET_MAX_ERROR_SIZE,
    CAN_GET_TX_SIZE,
    CAN_GET_MAX_TX_SIZE
}
/// <summary>
/// Byte passed to CANOpen and CANOpenFiltered; CAN_LISTEN_ONLY is 0x80, a bit above the 0 to 3 rate
/// codes.
/// </summary>
public enum CANBaudRate : byte
{
    CAN_BAUD_250K = 0,
    CAN_BAUD_500K = 1,
    CAN_BAUD_1MB = 2,
    CAN_BAUD_125K = 3,
    CAN_LISTEN_ONLY = 0x80
}
/// <summary>
/// Sequential layout keeps the fields in the driver's order, with the identifier split across the
/// two bytes IDH and IDL instead of one integer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct SFFMessage {
    public UInt32 ID
    {
        // Rebuilds the identifier as IDH shifted up 8 bits OR IDL; for IDH 0x01 and IDL 0x23 it
        // returns 0x123.
        get {
            return ((UInt32)IDH) << 8 | IDL;
        }
        // Keeps only 11 bits: the top 3 go to IDH and the low 8 to IDL, so 0x7FF becomes IDH 0x07
        // and IDL 0xFF, while higher bits are dropped and 0x800 reads back as 0.
        set
        {
            IDH = (byte) ((value >> 8) & 0x7);
            IDL = (byte) (value & 0xFF);
        }
    }
    public byte IDH, IDL;
    /// <summary>
    /// A fixed inline buffer, which needs the unsafe struct, so the 8 payload bytes sit inside the
    /// record rather than behind an array reference.
    /// </summary>
    public fixed byte Data[8];
    public MessageOptions Options;
    public byte DataLength;
    public UInt32 TimeStamp;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct EFFMessage {
public UInt32 ID;
public fixed byte Data[8];
public MessageOptions Options;
public byte DataLength;
public UInt32 TimeStamp;
}
/// <summary>
/// With default packing the 4-byte size and two single bytes end at offset 6 and Timestamp aligns
/// to 8, so the record spans 16 bytes; Size pins that total.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct ErrorMessage {
    public UInt32 ErrorFIFOSize;
    public ErrorControl ErrorCode;
    public byte ErrorData;
    public Double Timestamp;
}
/// <summary>
/// Explicit offsets place each field where the driver writes it; byte 6 is unmapped, and after
/// DeviceHandle ends at 12 the bytes up to the 22-byte total have no field.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x16)]
public struct DeviceInfo
{
    [FieldOffset(0x0)] public UInt32 SerialNumber;		//the adapters serial number
    /// <summary>
    /// U1 marshals each flag as one byte to match the one-byte offsets; default bool marshalling
    /// uses 4 bytes and would spill into the next fields.
    /// </summary>
    [FieldOffset(0x4)] [MarshalAs(UnmanagedType.U1)] public bool CANOpen;             //set to true if opened for CAN messages
    [FieldOffset(0x5)] [MarshalAs(UnmanagedType.U1)] public bool SEROpen;             //set to true if opened for serial comms
    [FieldOffset(0x7)] [MarshalAs(UnmanagedType.U1)] public bool SyncCANTx;				//device is opened synchronously for the CAN message transmit
    [FieldOffset(0x8)] public UInt32 DeviceHandle;			//use the handle to open two channels: one synchronous for sending and one asynchronous for receive
}
/// <summary>
/// StdCall delegates whose parameter order and types must match the native exports exactly, or
/// arguments and the stack are misread.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate uint CANOpenFilteredFn([In] UInt32 SerialNumber, [In] CANBaudRate baud, [In] UInt32 code, [In] UInt32 mask, out ErrorReturn error);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate uint CANOpenFn([In] UInt32 Serial, [In] CANBaudRate baud, out ErrorReturn error);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn CANReceiveMessageExFn(UInt32 DeviceHandle, out EFFMessage message);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn CANReceiveMessageFn(UInt32 DeviceHandle, out SFFMessage message);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn CANSetupDeviceFn(UInt32 DeviceHandle, SetupCommand SetupCommand, byte SetupProperty);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn CANTransmitMessageExFn(UInt32 DeviceHandle, ref EFFMessage message);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn CANTransmitMessageFn(UInt32 DeviceHandle, ref SFFMessage message);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn CloseDeviceFn(UInt32 DeviceHandle);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn CloseDeviceSearchFn(UInt32 searchHandle);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn FindNextDeviceFn(UInt32 searchHandle, out DeviceInfo deviceInfo);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn GetDeviceInfoFn(UInt32 DeviceHandle, out DeviceInfo deviceInfo);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate ErrorReturn GetErrorMessageFn(UInt32 DeviceHandle, out ErrorMessage message);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate void GetFriendlyErrorMessageFn(ErrorReturn error, StringBuilder buffer, int buffer_size);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate int GetQueueSizeFn(UInt32 DeviceHandle, Queue flag);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
delegate UInt32 StartDeviceSearchFn(SearchType flag);

// ReSharper restore InconsistentNaming

        private static bool _Loaded = false;
        /// <summary>
        /// Binds all fifteen exports on first use; _Loaded is set only after every binding
        /// succeeds, so an exception during loading leaves it false and the next call tries again.
        /// </summary>
        private static void Initialize() {
            if (_Loaded)
                return;
            // Loaded by file name only, so the normal Windows DLL search order decides which file
            // is found.
            IntPtr Library = WinAPI.LoadLibrary("ecommlib.dll");
            if (Library == IntPtr.Zero)
                throw new Exception("Failed to load external driver library.");
            _CANOpen = (CANOpenFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CANOpen"), typeof (CANOpenFn));
            _CANTransmitMessageEx = (CANTransmitMessageExFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CANTransmitMessageEx"), typeof(CANTransmitMessageExFn));
            _CANTransmitMessage = (CANTransmitMessageFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CANTransmitMessage"), typeof(CANTransmitMessageFn));
            _CANReceiveMessageEx = (CANReceiveMessageExFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CANReceiveMessageEx"), typeof(CANReceiveMessageExFn));
            _CANReceiveMessage = (CANReceiveMessageFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CANReceiveMessage"), typeof(CANReceiveMessageFn));
            _GetErrorMessage = (GetErrorMessageFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "GetErrorMessage"), typeof(GetErrorMessageFn));
            _GetDeviceInfo = (GetDeviceInfoFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "GetDeviceInfo"), typeof(GetDeviceInfoFn));
            _CloseDevice = (CloseDeviceFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CloseDevice"), typeof(CloseDeviceFn));
            _CANOpenFiltered = (CANOpenFilteredFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CANOpenFiltered"), typeof(CANOpenFilteredFn));
            _CANSetupDevice = (CANSetupDeviceFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CANSetupDevice"), typeof(CANSetupDeviceFn));
            _GetQueueSize = (GetQueueSizeFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "GetQueueSize"), typeof(GetQueueSizeFn));
            _GetFriendlyErrorMessage = (GetFriendlyErrorMessageFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "GetFriendlyErrorMessage"), typeof(GetFriendlyErrorMessageFn));
            _StartDeviceSearch = (StartDeviceSearchFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "StartDeviceSearch"), typeof(StartDeviceSearchFn));
            _CloseDeviceSearch = (CloseDeviceSearchFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CloseDeviceSearch"), typeof(CloseDeviceSearchFn));
            _FindNextDevice = (FindNextDeviceFn)Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "FindNextDevice"), typeof(FindNextDeviceFn));
            _Loaded = true;
        }

        /// <summary>
        /// It needs _GetFriendlyErrorMessage to be bound, which holds because each caller runs
        /// Initialize first; the driver writes the text into a buffer of 0x50 (80) characters.
        /// </summary>
        static void HandleError(ErrorReturn error) {
            switch (error) {
                case ErrorReturn.ECI_NO_ERROR:
                case ErrorReturn.ECI_NO_MORE_DEVICES:
                case ErrorReturn.CAN_NO_RX_MESSAGES:
                case ErrorReturn.CAN_NO_ERROR_MESSAGES:
                    break;
                default:
                    StringBuilder sb = new StringBuilder(0x50);
                    _GetFriendlyErrorMessage(error, sb, sb.Capacity);
                    throw new ECOMException(sb.ToString());
            }
        }

        private static CANOpenFn _CANOpen;
/// <summary>
/// The driver reports status through the out parameter, not the return value, so the handle is
/// returned only after HandleError has accepted that status.
/// </summary>
public static UInt32 CANOpen(UInt32 serial, CANBaudRate baud)
{
    Initialize();
    ErrorReturn retval;
    uint handle = _CANOpen(serial, baud, out retval);
    HandleError(retval);
    return handle;
}

        private static CANTransmitMessageExFn _CANTransmitMessageEx;
/// <summary>
/// message is a by-value copy handed to the driver by ref, so anything the driver writes back into
/// it is not seen by the caller.
/// </summary>
public static void CANTransmitMessageEx(UInt32 deviceHandle, EFFMessage message)
{
    Initialize();
    HandleError(_CANTransmitMessageEx(deviceHandle, ref message));
}

        private static CANTransmitMessageFn _CANTransmitMessage;
public static void CANTransmitMessage(UInt32 deviceHandle, SFFMessage message)
{
    Initialize();
    HandleError(_CANTransmitMessage(deviceHandle, ref message));
}

        private static CANReceiveMessageExFn _CANReceiveMessageEx;
/// <summary>
/// CAN_NO_RX_MESSAGES passes HandleError, so an empty receive queue returns normally instead of
/// throwing, with message holding whatever the driver wrote.
/// </summary>
public static void CANReceiveMessageEx(UInt32 deviceHandle, out EFFMessage message)
{
    Initialize();
    HandleError(_CANReceiveMessageEx(deviceHandle, out message));
}

        private static CANReceiveMessageFn _CANReceiveMessage;
public static void CANReceiveMessage(UInt32 deviceHandle, out SFFMessage message)
{
    Initialize();
    HandleError(_CANReceiveMessage(deviceHandle, out message));
}

        private static GetErrorMessageFn _GetErrorMessage;
/// <summary>
/// Likewise CAN_NO_ERROR_MESSAGES returns normally when no error record is waiting.
/// </summary>
public static void GetErrorMessage(UInt32 deviceHandle, out ErrorMessage message)
{
    Initialize();
    HandleError(_GetErrorMessage(deviceHandle, out message));
}

        private static GetDeviceInfoFn _GetDeviceInfo;
public static void GetDeviceInfo(UInt32 deviceHandle, out DeviceInfo deviceInfo)
{
    Initialize();
    HandleError(_GetDeviceInfo(deviceHandle, out deviceInfo));
}

        private static CloseDeviceFn _CloseDevice;
public static void CloseDevice(UInt32 deviceHandle)
{
    Initialize();
    HandleError(_CloseDevice(deviceHandle));
}

        private static CANOpenFilteredFn _CANOpenFiltered;
/// <summary>
/// Same status handling as CANOpen; code and mask go to the driver unchanged.
/// </summary>
public static uint CANOpenFiltered(UInt32 serialNumber, CANBaudRate baud, UInt32 code, UInt32 mask)
{
    Initialize();
    ErrorReturn retval;
    uint handle = _CANOpenFiltered(serialNumber, baud, code, mask, out retval);
    HandleError(retval);
    return handle;
}

        private static CANSetupDeviceFn _CANSetupDevice;
/// <summary>
/// Command and property byte are passed through unchanged; any status other than the four accepted
/// codes throws.
/// </summary>
public static void CANSetupDevice(UInt32 deviceHandle, SetupCommand setupCommand, byte setupProperty)
{
    Initialize();
    HandleError(_CANSetupDevice(deviceHandle, setupCommand, setupProperty));
}

        private static GetQueueSizeFn _GetQueueSize;
/// <summary>
/// Returns the driver's int directly without HandleError, so a failure is not turned into an
/// exception here.
/// </summary>
public static int GetQueueSize(UInt32 deviceHandle, Queue flag)
{
    Initialize();
    return _GetQueueSize(deviceHandle, flag);
}

        private static GetFriendlyErrorMessageFn _GetFriendlyErrorMessage;

        private static StartDeviceSearchFn _StartDeviceSearch;
/// <summary>
/// Also unchecked: the raw search handle comes back as is and is the value FindNextDevice and
/// CloseDeviceSearch take.
/// </summary>
public static uint StartDeviceSearch(SearchType flag)
{
    Initialize();
    return _StartDeviceSearch(flag);
}

        private static CloseDeviceSearchFn _CloseDeviceSearch;
public static void CloseDeviceSearch(UInt32 searchHandle)
{
    Initialize();
    HandleError(_CloseDeviceSearch(searchHandle));
}

        private static FindNextDeviceFn _FindNextDevice;
/// <summary>
/// ECI_NO_MORE_DEVICES passes HandleError and gives false, ECI_NO_ERROR gives true, so a loop can
/// stop at false; any other status throws before the return.
/// </summary>
public static bool FindNextDevice(UInt32 searchHandle, out DeviceInfo deviceInfo)
{
    Initialize();
    ErrorReturn retval =  _FindNextDevice(searchHandle, out deviceInfo);
    HandleError(retval);
    return retval == ErrorReturn.ECI_NO_ERROR;
}
}
}
