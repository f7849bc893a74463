/*
 * Loads the ETAS BOA csiBind library from a registry-stored folder and binds two Cdecl exports,
 * one that builds a protocol tree and one that frees it. CSI_CreateProtocolTree returns a native
 * pointer, and the tree is read as CSI_Tree nodes whose sibling and child properties each copy
 * another native node into managed memory. Those copies still hold raw pointers into the native
 * tree, so any walk has to finish before CSI_DestroyProtocolTree is called on it. The structs
 * mirror native layouts, so field order and fixed sizes must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace CANAdapters.ETASOCI
{
    class CSIBind
    {
        /// <summary>
        /// With no CharSet given, the strings marshal as fixed ANSI fields of 128 and 4 characters,
        /// the last one holding the terminating null, so longer text is cut.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CSI_SubItem
        {
            public BOA_ServiceIdParam server;

            public CSI_NodeType nodeType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string uriName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
            public string visibleName;

            public BOA_Version version;

            /// <summary>
            /// Private reserved arrays are never read here but must stay so the later fields keep
            /// their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 88)]
            byte[] reserved2;

            public BOA_UuidBin serverAffinity;

            public BOA_UuidBin requiredAffinity0;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            int[] reserved;

            public BOA_UuidBin requiredAffinity1;

            public uint count;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public BOA_ServiceId[] requiredAPI;
        }

        /// <summary>
        /// Each node is its item plus native pointers to a sibling and a child; the properties copy
        /// the pointed-to node into a new struct on every access, so changes to a copy are not
        /// written back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CSI_Tree {
            public CSI_SubItem item;
            private IntPtr _sibling, _child;
            public CSI_Tree sibling {
                get { return (CSI_Tree) Marshal.PtrToStructure(_sibling, typeof (CSI_Tree)); }
            }
            /// <summary>
            /// Zero means no sibling; sibling passes _sibling straight to PtrToStructure, so this
            /// is checked first.
            /// </summary>
            public bool hasSibling {
                get { return _sibling != IntPtr.Zero; }
            }
            public CSI_Tree child {
                get { return (CSI_Tree) Marshal.PtrToStructure(_child, typeof(CSI_Tree)); }
            }
            public bool hasChild {
                get { return _child != IntPtr.Zero; }
            }
            public int childrenProbed;
        }

        /// <summary>
        /// The MIN and MAX members bound groups of node types and can serve as the min and max of a
        /// CSI_NodeRange.
        /// </summary>
        public enum CSI_NodeType : uint
        {
            CSI_NODE_MIN = 0,
            CSI_NODE_MIN_PHYSICAL_NODE = 8192,
            CSI_NODE_CONTROLLER_PORT = 8193,
            CSI_NODE_SUBSYSTEM = 8194,
            CSI_NODE_SYSTEM = 8195,
            CSI_NODE_INTERMEDIATE_INTERFACE = 8196,
            CSI_NODE_MAX_PHYSICAL_NODE = 12287,
            CSI_NODE_IMPLICIT_ESS = 14336,
            CSI_NODE_ALTERNATIVE = 14592,
            CSI_NODE_AUTO_FORWARD = 14848,
            CSI_NODE_MIN_LOGICAL_NODE = 16384,
            CSI_NODE_PROTOCOL_CSI_ECS = 16640,
            CSI_NODE_PROTOCOL_OCI = 16896,
            CSI_NODE_PROTOCOL_OCIG = 17024,
            CSI_NODE_PROTOCOL_OSI_DATALINK = 16896,
            CSI_NODE_PROTOCOL_OSI_NETWORK = 17408,
            CSI_NODE_PROTOCOL_OSI_TRANSPORT = 17920,
            CSI_NODE_PROTOCOL_OSI_SESSION = 18432,
            CSI_NODE_PROTOCOL_OSI_APPLICATION = 18944,
            CSI_NODE_PROTOCOL_AUTOMOTIVE_API = 19456,
            CSI_NODE_MAX_LOGICAL_NODE = 20479,
            CSI_NODE_MIN_SERVICE = 24576,
            CSI_NODE_MAX_SERVICE = 28671,
            CSI_NODE_MAX = 32767,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CSI_NodeRange
        {
            public CSI_NodeType min, max;

            public CSI_NodeRange(CSI_NodeType min, CSI_NodeType max) {
                this.min = min;
                this.max = max;
            }
        }


        /// <summary>
        /// Cdecl, unlike the StdCall used for ecommlib, must match these exports; the string
        /// parameter marshals as an ANSI pointer by default.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint CSI_CreateProtocolTreeFn(string uriName, CSI_NodeRange range, out IntPtr tree);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint CSI_DestroyProtocolTreeFn(IntPtr tree);

        [StructLayout(LayoutKind.Sequential)]
        public struct BOA_UuidBin
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] data;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BOA_UuidVersion
        {
            public BOA_UuidBin uuid;
            public BOA_Version version;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BOA_ServiceId
        {
            public BOA_UuidVersion api;
            public BOA_UuidVersion access;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BOA_ServiceIdParam
        {
            public BOA_ServiceId id;
            public uint count;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string accessParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BOA_Version
        {
            public byte majorVersion, minorVersion, bugfix, build;

            public BOA_Version(byte major, byte minor, byte bugfix, byte build)
            {
                this.majorVersion = major;
                this.minorVersion = minor;
                this.bugfix = bugfix;
                this.build = build;
            }
        }

        static bool _Loaded = false;
        /// <summary>
        /// Same load-once pattern as ecommlib: _Loaded is set only after both exports are bound, so
        /// a failed load is retried on the next call.
        /// </summary>
        static void Initialize() {
            if (_Loaded)
                return;

            // Registry.GetValue gives null when the key is missing and "" when the value is
            // missing, so dllPath becomes "" and Path.Combine yields just the file name.
            string dllPath = (string) Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ETAS\BOA\2", "Path", "") ?? "";

            // With a full path, LOAD_WITH_ALTERED_SEARCH_PATH makes Windows look for the DLL's own
            // dependencies in that folder.
            IntPtr Library = WinAPI.LoadLibraryEx(System.IO.Path.Combine(dllPath, "dll-csiBind.dll"), 0, WinAPI.LoadLibraryExFlags.LOAD_WITH_ALTERED_SEARCH_PATH);
            if (Library == IntPtr.Zero)
                throw new Exception("Failed to load external driver library.");
            _CSI_CreateProtocolTree = (CSI_CreateProtocolTreeFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CSI_CreateProtocolTree"), typeof (CSI_CreateProtocolTreeFn));
            _CSI_DestroyProtocolTree = (CSI_DestroyProtocolTreeFn) Marshal.GetDelegateForFunctionPointer(WinAPI.GetProcAddress(Library, "CSI_DestroyProtocolTree"), typeof (CSI_DestroyProtocolTreeFn));
            _Loaded = true;
        }

        private static CSI_CreateProtocolTreeFn _CSI_CreateProtocolTree;
        /// <summary>
        /// The native status code is returned unchanged, so failures raise no exception here.
        /// </summary>
        public static uint CSI_CreateProtocolTree(string uriName, CSI_NodeRange range, out IntPtr tree) {
            Initialize();
            return _CSI_CreateProtocolTree(uriName, range, out tree);
        }

        private static CSI_DestroyProtocolTreeFn _CSI_DestroyProtocolTree;
        public static uint CSI_DestroyProtocolTree(IntPtr tree)
        {
            Initialize();
            return _CSI_DestroyProtocolTree(tree);
        }
    }
}
