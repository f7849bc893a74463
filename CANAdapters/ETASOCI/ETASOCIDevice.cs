/*
 * Wraps a vendor CAN driver library that is loaded at run time, and finds CAN channels attached
 * over USB. OCDProxy loads the library once, binds each export to a delegate, and exposes static
 * wrappers. Each wrapper runs Initialize first, then calls the native function and passes its
 * status code to ParseResponse, which turns a negative code into an ETASOCIException carrying the
 * driver's error text. The nested structs and enums mirror native layouts, so their field order
 * and widths must stay as they are. ETASOCIDevice walks a protocol tree to collect channel URIs,
 * and each URI becomes an ETASOCIDeviceInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace CANAdapters.ETASOCI
{
    /// <summary>
    /// Holds all bindings in static fields, so the native library is loaded once per process and
    /// shared by every caller.
    /// </summary>
    internal class OCDProxy
    {
        /// <summary>
        /// Set only after every delegate below has been bound, so a failed load leaves it false and
        /// the next call tries again.
        /// </summary>
        private static bool _Loaded;

        /// <summary>
        /// Every binding uses Cdecl, so the caller cleans the stack; a mismatch with the export
        /// would corrupt the stack. CharSet.Ansi together with LPStr marshals the URI as a
        /// null-terminated single-byte string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int OCI_CreateCANControllerVersionFn(
          [MarshalAs(UnmanagedType.LPStr)] string uriLocation,
          ref CSIBind.BOA_Version apiVersion,
          out int controller);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OCI_OpenCANControllerFn(
          int handle,
          ref OCDProxy.OCI_CANConfiguration configuration,
          ref OCDProxy.OCI_CANControllerProperties controllerProperties);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OCI_CreateCANTxQueueFn(
          int controller,
          ref OCDProxy.OCI_CANTxQueueConfiguration configuration,
          out int queue);

        /// <summary>
        /// The array is passed as a pointer to its first element, and its element count is passed
        /// separately in size.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OCI_WriteCANDataFn(
          int queue,
          long timeout,
          [MarshalAs(UnmanagedType.LPArray)] OCDProxy.OCI_CANMessage[] messages,
          uint size,
          out uint remaining);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OCI_CreateCANRxQueueFn(
          int controller,
          ref OCDProxy.OCI_CANRxQueueConfiguration configuration,
          out int queue);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OCI_AddCANFrameFilterFn(
          int queue,
          [MarshalAs(UnmanagedType.LPArray)] OCDProxy.OCI_CANRxFilter[] filter,
          uint count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OCI_DestroyCANRxQueueFn(int queue);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OCI_DestroyCANControllerFn(int controller);

        /// <summary>
        /// The StringBuilder is marshalled as a writable ANSI buffer that the native side fills,
        /// with size giving the room it may use.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OCI_GetErrorFn(
          int handle,
          int code,
          [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder utf8Text,
          uint size);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OCI_RemoveCANFrameFilterFn(
          int queue,
          [MarshalAs(UnmanagedType.LPArray)] OCDProxy.OCI_CANRxFilter[] filter,
          uint count);

        private static OCDProxy.OCI_CreateCANControllerVersionFn _OCI_CreateCANControllerVersion;
        private static OCDProxy.OCI_OpenCANControllerFn _OCI_OpenCANController;
        private static OCDProxy.OCI_CreateCANTxQueueFn _OCI_CreateCANTxQueue;
        private static OCDProxy.OCI_WriteCANDataFn _OCI_WriteCANData;
        private static OCDProxy.OCI_CreateCANRxQueueFn _OCI_CreateCANRxQueue;
        private static OCDProxy.OCI_AddCANFrameFilterFn _OCI_AddCANFrameFilter;
        private static OCDProxy.OCI_DestroyCANRxQueueFn _OCI_DestroyCANRxQueue;
        private static OCDProxy.OCI_DestroyCANControllerFn _OCI_DestroyCANController;
        private static OCDProxy.OCI_GetErrorFn _OCI_GetError;
        private static OCDProxy.OCI_RemoveCANFrameFilterFn _OCI_RemoveCANFrameFilter;

        /// <summary>
        /// Reads the driver folder from the registry and loads the proxy library from it. If the
        /// registry key is missing, GetValue returns null and Path.Combine throws before any load
        /// is tried. LOAD_WITH_ALTERED_SEARCH_PATH makes Windows look for the library's
        /// dependencies in the library's own folder rather than in the application's folder.
        /// </summary>
        private static void Initialize()
        {
            if (OCDProxy._Loaded)
                return;
            IntPtr moduleHandle = WinAPI.LoadLibraryEx(Path.Combine((string) Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\ETAS\\BOA\\2", "Path", ""), "dll-ocdProxy.dll"), 0, WinAPI.LoadLibraryExFlags.LOAD_WITH_ALTERED_SEARCH_PATH);
            if (moduleHandle == IntPtr.Zero)
                throw new Exception("Failed to load external driver library.");
            // Each export is looked up by its exact name and wrapped in the delegate type whose
            // signature must match it.
            OCDProxy._OCI_CreateCANControllerVersion = (OCDProxy.OCI_CreateCANControllerVersionFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_CreateCANControllerVersion"), typeof (OCDProxy.OCI_CreateCANControllerVersionFn));
            OCDProxy._OCI_OpenCANController = (OCDProxy.OCI_OpenCANControllerFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_OpenCANController"), typeof (OCDProxy.OCI_OpenCANControllerFn));
            OCDProxy._OCI_CreateCANTxQueue = (OCDProxy.OCI_CreateCANTxQueueFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_CreateCANTxQueue"), typeof (OCDProxy.OCI_CreateCANTxQueueFn));
            OCDProxy._OCI_WriteCANData = (OCDProxy.OCI_WriteCANDataFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_WriteCANData"), typeof (OCDProxy.OCI_WriteCANDataFn));
            OCDProxy._OCI_CreateCANRxQueue = (OCDProxy.OCI_CreateCANRxQueueFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_CreateCANRxQueue"), typeof (OCDProxy.OCI_CreateCANRxQueueFn));
            OCDProxy._OCI_AddCANFrameFilter = (OCDProxy.OCI_AddCANFrameFilterFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_AddCANFrameFilter"), typeof (OCDProxy.OCI_AddCANFrameFilterFn));
            OCDProxy._OCI_DestroyCANRxQueue = (OCDProxy.OCI_DestroyCANRxQueueFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_DestroyCANRxQueue"), typeof (OCDProxy.OCI_DestroyCANRxQueueFn));
            OCDProxy._OCI_DestroyCANController = (OCDProxy.OCI_DestroyCANControllerFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_DestroyCANController"), typeof (OCDProxy.OCI_DestroyCANControllerFn));
            OCDProxy._OCI_GetError = (OCDProxy.OCI_GetErrorFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_GetError"), typeof (OCDProxy.OCI_GetErrorFn));
            OCDProxy._OCI_RemoveCANFrameFilter = (OCDProxy.OCI_RemoveCANFrameFilterFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(moduleHandle, "OCI_RemoveCANFrameFilter"), typeof (OCDProxy.OCI_RemoveCANFrameFilterFn));
            OCDProxy._Loaded = true;
        }

        /// <summary>
        /// Non-negative codes count as success and return at once. For a negative code, the text is
        /// read from the driver and thrown with the code. For example, error -5 on handle 7
        /// allocates a buffer of capacity 256, asks for at most 255 characters, and throws
        /// ETASOCIException(-5, text).
        /// </summary>
        private static void ParseResponse(int error, int handle)
        {
            if (error >= 0)
                return;
            System.Text.StringBuilder utf8Text = new System.Text.StringBuilder(256);
            OCDProxy._OCI_GetError(handle, error, utf8Text, (uint) (utf8Text.Capacity - 1));
            throw new ETASOCIException(error, utf8Text.ToString());
        }

        /// <summary>
        /// No handle exists before creation, so a handle of 0 is passed for the error lookup. The
        /// BOA_Version argument is copied here and then passed by ref.
        /// </summary>
        public static void OCI_CreateCANControllerVersion(string uriLocation, CSIBind.BOA_Version apiVersion, out int controller)
        {
            OCDProxy.Initialize();
            OCDProxy.ParseResponse(OCDProxy._OCI_CreateCANControllerVersion(uriLocation, ref apiVersion, out controller), 0);
        }

        public static void OCI_OpenCANController(int handle, OCDProxy.OCI_CANConfiguration configuration, OCDProxy.OCI_CANControllerProperties controllerProperties)
        {
            OCDProxy.Initialize();
            // configuration and controllerProperties are value copies, so anything the native call
            // writes into them is not seen by the caller.
            OCDProxy.ParseResponse(OCDProxy._OCI_OpenCANController(handle, ref configuration, ref controllerProperties), handle);
        }

        public static void OCI_CreateCANTxQueue(int controller, OCDProxy.OCI_CANTxQueueConfiguration configuration, out int queue)
        {
            OCDProxy.Initialize();
            OCDProxy.ParseResponse(OCDProxy._OCI_CreateCANTxQueue(controller, ref configuration, out queue), controller);
        }

        /// <summary>
        /// The count sent to the driver is messages.Length, so the whole array is offered at once.
        /// A null array throws NullReferenceException after Initialize but before any native call.
        /// remaining receives what the driver reports back.
        /// </summary>
        public static void OCI_WriteCANData(int queue, long timeout, OCDProxy.OCI_CANMessage[] messages, out uint remaining)
        {
            OCDProxy.Initialize();
            OCDProxy.ParseResponse(OCDProxy._OCI_WriteCANData(queue, timeout, messages, (uint) messages.Length, out remaining), queue);
        }

        public static void OCI_CreateCANRxQueue(int controller, OCDProxy.OCI_CANRxQueueConfiguration configuration, out int queue)
        {
            OCDProxy.Initialize();
            OCDProxy.ParseResponse(OCDProxy._OCI_CreateCANRxQueue(controller, ref configuration, out queue), controller);
        }

        public static void OCI_AddCANFrameFilter(int queue, OCDProxy.OCI_CANRxFilter[] filter)
        {
            OCDProxy.Initialize();
            // The filter count comes from the array length; the same pattern is used by
            // OCI_RemoveCANFrameFilter below.
            OCDProxy.ParseResponse(OCDProxy._OCI_AddCANFrameFilter(queue, filter, (uint) filter.Length), queue);
        }

        public static void OCI_DestroyCANRxQueue(int queue)
        {
            OCDProxy.Initialize();
            OCDProxy.ParseResponse(OCDProxy._OCI_DestroyCANRxQueue(queue), queue);
        }

        public static void OCI_DestroyCANController(int controller)
        {
            OCDProxy.Initialize();
            OCDProxy.ParseResponse(OCDProxy._OCI_DestroyCANController(controller), controller);
        }

        public static void OCI_RemoveCANFrameFilter(int queue, OCDProxy.OCI_CANRxFilter[] filter)
        {
            OCDProxy.Initialize();
            OCDProxy.ParseResponse(OCDProxy._OCI_RemoveCANFrameFilter(queue, filter, (uint) filter.Length), queue);
        }

        /// <summary>
        /// Values are single bits and can be combined. The ushort base matches the two-byte flags
        /// field in the message structs.
        /// </summary>
        public enum OCI_CANMsgFlag : ushort
        {
            OCI_CAN_MSG_FLAG_NONE = 0,
            OCI_CAN_MSG_FLAG_EXTENDED = 1,
            OCI_CAN_MSG_FLAG_REMOTE_FRAME = 2,
            OCI_CAN_MSG_FLAG_SELFRECEPTION = 4,
        }

        public enum OCI_CANMediaType : uint
        {
            OCI_CAN_MEDIA_HIGH_SPEED = 1,
            OCI_CAN_MEDIA_FAULT_TOLERANT = 2,
        }

        public enum OCI_CANSamplesPerBit : uint
        {
            OCI_CAN_ONE_SAMPLE_PER_BIT = 1,
            OCI_CAN_THREE_SAMPLES_PER_BIT = 2,
        }

        public enum OCI_CANSyncEdge : uint
        {
            OCI_CAN_SINGLE_SYNC_EDGE = 1,
            OCI_CAN_DUAL_SYNC_EDGE = 2,
            OCI_CAN_EDGE_FILTER_DURING_BUS_INTEGRATION = 4,
        }

        public enum OCI_SelfReceptionMode : uint
        {
            OCI_SELF_RECEPTION_OFF,
            OCI_SELF_RECEPTION_ON,
        }

        public enum OCI_CANBusParticipationMode : uint
        {
            OCI_BUSMODE_PASSIVE = 1,
            OCI_BUSMODE_ACTIVE = 2,
        }

        /// <summary>
        /// Passed by ref to the native open call, so fields follow default sequential layout and
        /// their order and sizes must match the native struct. The enum fields are uint-based so
        /// each one fills four bytes.
        /// </summary>
        public struct OCI_CANConfiguration
        {
            public uint baudrate;
            public uint samplePoint;
            public OCDProxy.OCI_CANSamplesPerBit samplesPerBit;
            public uint BTL_Cycles;
            public uint SJW;
            public OCDProxy.OCI_CANSyncEdge syncEdge;
            public OCDProxy.OCI_CANMediaType physicalMedia;
            public OCDProxy.OCI_SelfReceptionMode selfReceptionMode;
            public OCDProxy.OCI_CANBusParticipationMode busParticipationMode;
            public uint canFDEnabled;
            /// <summary>
            /// Embedded by value, so its whole layout is part of this struct's layout.
            /// </summary>
            public OCDProxy.OCI_CANFDConfiguration canFDConfig;
        }

        public enum OCI_CANFDRxMode : uint
        {
            OCI_CANFDRXMODE_CANFD_FRAMES_IGNORED = 1,
            OCI_CANFDRXMODE_CANFD_FRAMES_USING_CAN_MESSAGE = 2,
            OCI_CANFDRXMODE_CANFD_FRAMES_USING_CANFD_MESSAGE = 4,
            OCI_CANFDRXMODE_CANFD_FRAMES_USING_CANFD_MESSAGE_PADDING = 8,
        }

        public enum OCI_CANFDTxConfig : uint
        {
            OCI_CANFDTX_USE_CAN_FRAMES_ONLY = 1,
            OCI_CANFDTX_USE_CANFD_FRAMES_ONLY = 2,
            OCI_CANFDTX_USE_CAN_AND_CANFD_FRAMES = 4,
        }

        /// <summary>
        /// Pairs the classic-frame receive mode with the FD-frame receive mode. Both are uint
        /// enums, giving eight bytes in total.
        /// </summary>
        public struct OCI_CANFDRxConfig
        {
            public OCDProxy.OCI_CANRxMode canRxMode;
            public OCDProxy.OCI_CANFDRxMode canFdRxMode;
        }

        public struct OCI_CANFDConfiguration
        {
            public uint dataBitRate;
            public uint dataSamplePoint;
            public uint dataBTL_Cycles;
            public uint dataSJW;
            public uint flags;
            public uint txSecondarySamplePointOffset;
            public OCDProxy.OCI_CANFDRxConfig canFdRxConfig;
            public OCDProxy.OCI_CANFDTxConfig canFdTxConfig;
            public ushort txSecondarySamplePointFilterWindow;
            /// <summary>
            /// The two ushort fields together fill one four-byte slot at the end of the struct.
            /// </summary>
            public ushort reserved;
        }

        public struct OCI_CANTxQueueConfiguration
        {
            /// <summary>
            /// A struct with one field, so the native side receives a valid pointer to a four-byte
            /// block.
            /// </summary>
            public uint reserved;
        }

        public enum OCI_ControllerPropertiesMode : uint
        {
            OCI_CONTROLLER_MODE_RUNNING,
            OCI_CONTROLLER_MODE_SUSPENDED,
        }

        public struct OCI_CANControllerProperties
        {
            public OCDProxy.OCI_ControllerPropertiesMode mode;

            /// <summary>
            /// Lets callers build the properties with a chosen mode in one expression, for example
            /// RUNNING or SUSPENDED.
            /// </summary>
            public OCI_CANControllerProperties(OCDProxy.OCI_ControllerPropertiesMode mode)
            {
                this.mode = mode;
            }
        }

        /// <summary>
        /// Tells which member of OCI_CANMessageData holds valid data in an OCI_CANMessage. Reading
        /// any other member gives the same bytes read with a different layout.
        /// </summary>
        public enum OCI_CANMessageDataType : uint
        {
            OCI_CAN_RX_MESSAGE = 1,
            OCI_CAN_TX_MESSAGE = 2,
            OCI_CAN_ERROR_FRAME = 3,
            OCI_CAN_BUS_EVENT = 4,
            OCI_CAN_INTERNAL_ERROR_EVENT = 5,
            OCI_CAN_QUEUE_EVENT = 6,
            OCI_CAN_TIMER_EVENT = 7,
            OCI_CANFDRX_MESSAGE = 8,
            OCI_CANFDTX_MESSAGE = 9,
        }

        public enum OCI_CANRxMode : uint
        {
            OCI_CAN_RXMODE_CAN_FRAMES_IGNORED = 1,
            OCI_CAN_RXMODE_CAN_FRAMES_USING_CAN_MESSAGE = 2,
        }

        /// <summary>
        /// The mask selects which identifier bits are compared with frameIDValue.
        /// </summary>
        public struct OCI_CANRxFilter
        {
            public uint frameIDValue;
            public uint frameIDMask;
            public uint tag;
        }

        /// <summary>
        /// Fixed buffers make this an unsafe struct whose eight data bytes sit inline. The private
        /// res and res1 fields only hold byte positions so that dlc and data fall at the native
        /// offsets. dlc gives how many bytes of data are used.
        /// </summary>
        public unsafe struct OCI_CANRxMessage
        {
            public long timeStamp;
            public uint tag;
            public uint frameID;
            public OCDProxy.OCI_CANMsgFlag flags;
            private byte res;
            public byte dlc;
            private fixed byte res1[4];
            public fixed byte data[8];
        }

        /// <summary>
        /// The same inline layout as the receive message but without timestamp and tag. A one-byte
        /// res keeps dlc at the native offset.
        /// </summary>
        public unsafe struct OCI_CANTxMessage
        {
            public uint frameID;
            public OCDProxy.OCI_CANMsgFlag flags;
            private byte res;
            public byte dlc;
            public fixed byte data[8];
        }

        /// <summary>
        /// Shares its first two fields, timeStamp and tag, with the other event messages, so these
        /// line up inside the union.
        /// </summary>
        public struct OCI_QueueEventMessage
        {
            public long timeStamp;
            public uint tag;
            public OCDProxy.OCI_QueueEvent eventCode;
            public uint destination;
        }

        public enum OCI_QueueEvent : uint
        {
            OCI_QUEUE_UNDERRUN = 0,
            OCI_QUEUE_EMPTY = 1,
            OCI_QUEUE_NOT_EMPTY = 2,
            OCI_QUEUE_LOW_WATERMARK = 3,
            OCI_QUEUE_HIGH_WATERMARK = 4,
            OCI_QUEUE_FULL = 5,
            OCI_QUEUE_OVERFLOW = 6,
        }

        public struct OCI_TimerEventMessage
        {
            public long timeStamp;
            public uint tag;
            public OCDProxy.OCI_TimerEvent eventCode;
            public uint destination;
        }

        public enum OCI_TimerEvent : uint
        {
            OCI_TIMER_EVENT_SYNC_LOCK = 0,
            OCI_TIMER_EVENT_SYNC_LOSS = 1,
            OCI_TIMER_EVENT_LEAP_SECOND = 2,
        }

        public struct OCI_InternalErrorEventMessage
        {
            public long timeStamp;
            public uint tag;
            public OCDProxy.OCI_InternalErrorEvent eventCode;
            public uint errorCode;
        }

        public enum OCI_InternalErrorEvent : uint
        {
            OCI_INTERNAL_GENERAL_ERROR,
        }

        /// <summary>
        /// flags is declared as a plain ushort here rather than as OCI_CANMsgFlag, but its width is
        /// the same.
        /// </summary>
        public struct OCI_CANErrorFrameMessage
        {
            public long timeStamp;
            public uint tag;
            public uint frameID;
            public ushort flags;
            private byte res;
            public byte dlc;
            public uint type;
            public uint destination;
        }

        public struct OCI_CANEventMessage
        {
            public long timeStamp;
            public uint tag;
            public uint eventCode;
            public uint destination;
        }

        /// <summary>
        /// Every member starts at offset 0, so this works as a native union whose size is that of
        /// its largest member. Writing one member overwrites the bytes seen by all the others.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct OCI_CANMessageData
        {
            [FieldOffset(0)]
            public OCDProxy.OCI_CANRxMessage rxMessage;
            [FieldOffset(0)]
            public OCDProxy.OCI_CANTxMessage txMessage;
            [FieldOffset(0)]
            public OCDProxy.OCI_CANErrorFrameMessage errorFrameMessage;
            [FieldOffset(0)]
            public OCDProxy.OCI_CANEventMessage canEventMessage;
            [FieldOffset(0)]
            public OCDProxy.OCI_InternalErrorEventMessage internalErrorEventMessage;
            [FieldOffset(0)]
            public OCDProxy.OCI_TimerEventMessage timerEventMessage;
            [FieldOffset(0)]
            private OCDProxy.OCI_QueueEventMessage queueEventMessage;
        }

        /// <summary>
        /// The type tag comes first, then four reserved bytes, then the union. The reserved field
        /// keeps data at the offset the native side expects, so it must not be removed.
        /// </summary>
        public struct OCI_CANMessage
        {
            public OCDProxy.OCI_CANMessageDataType type;
            private uint reserved;
            public OCDProxy.OCI_CANMessageData data;
        }

        /// <summary>
        /// Called from native code with a reference to one message, plus the userData pointer that
        /// was registered with it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OCI_CANRxCallbackFunctionSingleMsg(
          IntPtr userData,
          ref OCDProxy.OCI_CANMessage msg);

        /// <summary>
        /// The delegate is marshalled as a raw function pointer. The caller must keep the delegate
        /// object reachable for as long as the driver may call it, or the garbage collector can
        /// reclaim it.
        /// </summary>
        public struct OCI_CANRxCallbackSingleMsg
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public OCDProxy.OCI_CANRxCallbackFunctionSingleMsg function;
            public IntPtr userData;
        }

        /// <summary>
        /// Passed by ref when a receive queue is created. onFrame and onEvent are separate
        /// callbacks, one for frames and one for events.
        /// </summary>
        public struct OCI_CANRxQueueConfiguration
        {
            public OCDProxy.OCI_CANRxCallbackSingleMsg onFrame;
            public OCDProxy.OCI_CANRxCallbackSingleMsg onEvent;
            public OCDProxy.OCI_SelfReceptionMode selfReceptionMode;
        }
    }

    /// <summary>
    /// Describes one channel by its URI. Every other property is computed, so URI is the only
    /// state.
    /// </summary>
    public class ETASOCIDeviceInfo : DeviceInfo
    {
        public string URI;

        /// <summary>
        /// XmlIgnore on the computed overrides keeps XmlSerializer from writing them, so only URI
        /// is stored.
        /// </summary>
        [XmlIgnore]
        public override CANAdapterType Type
        {
            get
            {
                return CANAdapterType.ETASOCI;
            }
        }

        [XmlIgnore]
        public override string DisplayName
        {
            get
            {
                return this.URI;
            }
        }

        /// <summary>
        /// Always false, so callers must supply a bit rate for this adapter type.
        /// </summary>
        [XmlIgnore]
        public override bool AutoBaud
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer to create instances when
        /// reading stored data.
        /// </summary>
        public ETASOCIDeviceInfo()
        {
        }

        public ETASOCIDeviceInfo(string uri)
        {
            this.URI = uri;
        }

        /// <summary>
        /// Two infos are equal when their URI strings match exactly and case-sensitively, whatever
        /// other object instances are involved. Any object that is not an ETASOCIDeviceInfo gives
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            ETASOCIDeviceInfo etasociDeviceInfo = obj as ETASOCIDeviceInfo;
            if (etasociDeviceInfo == null)
                return false;
            return etasociDeviceInfo.URI == this.URI;
        }
    }

    /// <summary>
    /// ErrorCode keeps the raw negative status from the driver, and Message holds the text returned
    /// by OCI_GetError.
    /// </summary>
    internal class ETASOCIException : Exception
    {
        public int ErrorCode;

        public ETASOCIException(int errorCode, string message)
          : base(message)
        {
            this.ErrorCode = errorCode;
        }
    }

    public class ETASOCIDevice
    {
        /// <summary>
        /// Builds a tree limited to physical node types, copies the root into a managed struct,
        /// collects URIs, and then destroys the native tree. The walk must finish before
        /// CSI_DestroyProtocolTree runs, because the tree handle is invalid after that. Select runs
        /// over a list that is already complete, so its lazy evaluation never touches the destroyed
        /// tree.
        /// </summary>
        public static IEnumerable<ETASOCIDeviceInfo> FindAvailableDevices()
        {
            IntPtr treeHandle;
            CSIBind.CSI_CreateProtocolTree("ETAS://USB", new CSIBind.CSI_NodeRange(CSIBind.CSI_NodeType.CSI_NODE_MIN_PHYSICAL_NODE, CSIBind.CSI_NodeType.CSI_NODE_MAX_PHYSICAL_NODE), out treeHandle);
            CSIBind.CSI_Tree tree = (CSIBind.CSI_Tree) Marshal.PtrToStructure(treeHandle, typeof (CSIBind.CSI_Tree));
            List<string> uris = ETASOCIDevice.FindCANNode(tree, "ETAS:/");
            CSIBind.CSI_DestroyProtocolTree(treeHandle);
            return uris.Select(x => new ETASOCIDeviceInfo(x));
        }

        private static List<string> FindCANNode(CSIBind.CSI_Tree tree, string prefix)
        {
            List<string> uris = new List<string>();
            // StartsWith with a string argument uses a culture-sensitive, case-sensitive
            // comparison.
            if (tree.item.uriName.StartsWith("CAN:"))
                uris.Add(prefix + "/" + tree.item.uriName);
            // A CAN node is still searched below, so CAN nodes nested under it are found too.
            if (tree.hasChild)
                uris.AddRange(ETASOCIDevice.FindCANNode(tree.child, prefix + "/" + tree.item.uriName));
            if (tree.hasSibling)
                uris.AddRange(ETASOCIDevice.FindCANNode(tree.sibling, prefix));
            return uris;
        }
    }
}
