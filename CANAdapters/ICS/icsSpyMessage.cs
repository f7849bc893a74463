/*
 * Defines a set of bit-flag hardware device types, some with human-readable Description labels,
 * and a message struct laid out field by field for exchange with a native library. Sequential
 * layout keeps the fields in declared order, so the struct's byte layout follows its field list.
 * No field of the struct uses the device-type enum.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CANAdapters.ICS
{
    #region Documentation

    /// <summary>
    /// Most values are single bits, so device types can be OR-combined and tested with a mask. The
    /// ANY_ and ALL members are such masks rather than single devices.
    /// </summary>
    public enum eHardwareTypes : uint
    {
        NEODEVICE_UNKNOWN   = 0x00000000,
        [Description("neoVI Blue")]
        NEODEVICE_BLUE      = 0x00000001,
        NEODEVICE_SW_VCAN   = 0x00000002,
        /// <summary>
        /// DW_VCAN, VCAN3 and VCAN41 share the label ValueCAN, so the label alone cannot be mapped
        /// back to one value.
        /// </summary>
        [Description("ValueCAN")]
        NEODEVICE_DW_VCAN   = 0x00000004,
        [Description("neoVI Fire")]
        NEODEVICE_FIRE      = 0x00000008,
        [Description("ValueCAN")]
        NEODEVICE_VCAN3     = 0x00000010,
        [Description("ValueCAN")]
        NEODEVICE_VCAN41    = 0x00000007,
        NEODEVICE_VCAN42    = 0x00400000,
        [Description("neoVI Yellow")]
        NEODEVICE_YELLOW    = 0x00000020,
        [Description("neoVI Red")]
        NEODEVICE_RED       = 0x00000040,
        NEODEVICE_ECU       = 0x00000080,
        NEODEVICE_IEVB             = 0x0000100,
        NEODEVICE_PENDANT          = 0x0000200,
        NEODEVICE_VIRTUAL_NEOVI    = 0x00000400,
        NEODEVICE_ECUCHIP_UART     = 0x00000800,    // UART device connected with ECUChip

        NEODEVICE_PLASMA_1_11      = 0x00001000,
        NEODEVICE_PLASMA_1_12      = 0x00010000,
        NEODEVICE_PLASMA_1_13      = 0x00020000, // 12 Network 
        /// <summary>
        /// Equals 0x00031000, so a device type matches any of the three when (type &amp; this) is
        /// nonzero.
        /// </summary>
        NEODEVICE_ANY_PLASMA       = (NEODEVICE_PLASMA_1_11 | NEODEVICE_PLASMA_1_12 | NEODEVICE_PLASMA_1_13),

        NEODEVICE_FIRE_VNET        = 0x00002000,
        NEODEVICE_NEOANALOG        = 0x00004000,

        NEODEVICE_ION_2            = 0x00040000,
        NEODEVICE_ION_3            = 0x00100000,
        /// <summary>
        /// Equals 0x00140000, which covers both ION bits.
        /// </summary>
        NEODEVICE_ANY_ION          = (NEODEVICE_ION_2 | NEODEVICE_ION_3),

        NEODEVICE_RADSTAR          = 0x00080000,
        NEODEVICE_VCANFD           = 0x00200000,

        NEODEVICE_ECU25            = 0x00800000,
        NEODEVICE_EEVB             = 0x01000000,
        NEODEVICE_VCANRF           = 0x02000000,

        [Description("neoVI Fire2")]
        NEODEVICE_FIRE2            = 0x04000000,
        NEODEVICE_FLEX             = 0x08000000,

        NEODEVICE_RADGALAXY        = 0x10000000,

        /// <summary>
        /// Sets every bit except 0x00004000, so NEODEVICE_NEOANALOG is the one single-bit type this
        /// mask leaves out.
        /// </summary>
        NEODEVICE_ALL              = 0xFFFFBFFF,
    }

    #endregion

    /// <summary>
    /// Original message struct from neoVI DLL
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct icsSpyMessage
    {
        public eDATA_STATUS_BITFIELD_1 StatusBitField;
        public eDATA_STATUS_BITFIELD_2 StatusBitField2;

        public uint TimeHardware;
        public uint TimeHardware2;
        public uint TimeSystem;
        public uint TimeSystem2;
        public byte TimeStampHardwareID;
        public byte TimeStampSystemID;

        public eNETWORK_ID NetworkID;
        public byte NodeID;
        public ePROTOCOL Protocol;
        public byte MessagePieceID;
        public byte ExtraDataPtrEnabled;
        public byte NumberBytesHeader;
        public byte NumberBytesData;
        public Int16 DescriptionID;

        public int ArbIDOrHeader;
        /// <summary>
        /// A fixed-size buffer stored inline in the struct, which is why the struct is unsafe. Its
        /// size is always 8 bytes, whatever NumberBytesData holds.
        /// </summary>
        public fixed byte Data[8];

        // neoVI with 64 bit timestamp and extendec data
        public eDATA_STATUS_BITFIELD_3 StatusBitField3;
        public uint StatusBitField4;
        /// <summary>
        /// IntPtr is 4 bytes in a 32-bit process and 8 in a 64-bit one, so the struct's size and
        /// the offset of MiscData depend on process bitness.
        /// </summary>
        public System.IntPtr iExtraDataPtr;

        public byte MiscData;
    }
}
