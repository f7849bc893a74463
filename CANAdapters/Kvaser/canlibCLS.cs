/*
 * Declares the integer codes used with the CAN library: status results, predefined bitrate
 * selectors, open flags, message flags, channel-data item selectors and filter selectors. Every
 * enum is internal and has an int base, so its values pass to native calls as plain 32-bit
 * integers and can be cast back from returned ones.
 */
namespace CANAdapters.Kvaser
{
    #region Enums
    /// <summary>
    /// Zero means success and every error is negative, so a result can be tested with result &lt;
    /// 0. Codes such as -6, -14 or -20 have no member and show as plain numbers when cast.
    /// </summary>
    internal enum canStatus : int
    {
        canOK = 0,
        canERR_PARAM = -1,
        canERR_NOMSG = -2,
        canERR_NOTFOUND = -3,
        canERR_NOMEM = -4,
        canERR_NOCHANNELS = -5,
        canERR_TIMEOUT = -7,
        canERR_NOTINITIALIZED = -8,
        canERR_NOHANDLES = -9,
        canERR_INVHANDLE = -10,
        canERR_INIFILE = -11,
        canERR_DRIVER = -12,
        canERR_TXBUFOFL = -13,
        canERR_HARDWARE = -15,
        canERR_DYNALOAD = -16,
        canERR_DYNALIB = -17,
        canERR_DYNAINIT = -18,
        canERR_NOT_SUPPORTED = -19,
        canERR_DRIVERLOAD = -23,
        canERR_DRIVERFAILED = -24,
        canERR_NOCONFIGMGR = -25,
        canERR_NOCARD = -26,
        canERR_REGISTRY = -28,
        canERR_LICENSE = -29,
        canERR_INTERNAL = -30,
        canERR_NO_ACCESS = -31,
        canERR_NOT_IMPLEMENTED = -32,
        canERR_DEVICE_FILE = -33,
        canERR_HOST_FILE = -34,
        canERR_DISK = -35,
        canERR_CRC = -36,
        canERR_CONFIG = -37,
        canERR_MEMO_FAIL = -38,
        canERR_SCRIPT_FAIL = -39,
        canERR_SCRIPT_WRONG_VERSION = -40,
    }

    internal enum canBitrate : int
    {
        /// <summary>
        /// The selectors are negative constants, each one step lower from -1 to -9. The order is
        /// not by speed: 83K (-8) comes after 50K (-7).
        /// </summary>
        canBITRATE_1M = -1,
        canBITRATE_500K = -2,
        canBITRATE_250K = -3,
        canBITRATE_125K = -4,
        canBITRATE_100K = -5,
        canBITRATE_62K = -6,
        canBITRATE_50K = -7,
        canBITRATE_83K = -8,
        canBITRATE_10K = -9,
    }

    /// <summary>
    /// The flags are distinct bits and may be OR-combined; for example, canOPEN_EXCLUSIVE |
    /// canOPEN_ACCEPT_VIRTUAL gives 0x0028.
    /// </summary>
    internal enum canOpen : int
    {
        canOPEN_EXCLUSIVE = 0x0008,
        canOPEN_REQUIRE_EXTENDED = 0x0010,
        canOPEN_ACCEPT_VIRTUAL = 0x0020,
        canOPEN_OVERRIDE_EXCLUSIVE = 0x0040,
        canOPEN_REQUIRE_INIT_ACCESS = 0x0080,
        canOPEN_NO_INIT_ACCESS = 0x0100,
        canOPEN_ACCEPT_LARGE_DLC = 0x0200,
    }

    /// <summary>
    /// These are also distinct bits. canMSG_STD and canMSG_EXT sit in separate bits, so a flag word
    /// can be tested for each on its own.
    /// </summary>
    internal enum canMsg : int
    {
        canMSG_RTR = 0x0001,
        canMSG_STD = 0x0002,
        canMSG_EXT = 0x0004,
        canMSG_WAKEUP = 0x0008,
    }

    /// <summary>
    /// The item selectors run from 1 to 36 with no gaps. They are not bits, so OR-combining them
    /// yields another selector rather than a set; for example, 1 | 2 gives 3, which is
    /// canCHANNELDATA_CHANNEL_FLAGS.
    /// </summary>
    internal enum canChannelData : int
    {
        canCHANNELDATA_CHANNEL_CAP = 1,
        canCHANNELDATA_TRANS_CAP = 2,
        canCHANNELDATA_CHANNEL_FLAGS = 3,
        canCHANNELDATA_CARD_TYPE = 4,
        canCHANNELDATA_CARD_NUMBER = 5,
        canCHANNELDATA_CHAN_NO_ON_CARD = 6,
        canCHANNELDATA_CARD_SERIAL_NO = 7,
        canCHANNELDATA_TRANS_SERIAL_NO = 8,
        canCHANNELDATA_CARD_FIRMWARE_REV = 9,
        canCHANNELDATA_CARD_HARDWARE_REV = 10,
        canCHANNELDATA_CARD_UPC_NO = 11,
        canCHANNELDATA_TRANS_UPC_NO = 12,
        canCHANNELDATA_CHANNEL_NAME = 13,
        canCHANNELDATA_DLL_FILE_VERSION = 14,
        canCHANNELDATA_DLL_PRODUCT_VERSION = 15,
        canCHANNELDATA_DLL_FILETYPE = 16,
        canCHANNELDATA_TRANS_TYPE = 17,
        canCHANNELDATA_DEVICE_PHYSICAL_POSITION = 18,
        canCHANNELDATA_UI_NUMBER = 19,
        canCHANNELDATA_TIMESYNC_ENABLED = 20,
        canCHANNELDATA_DRIVER_FILE_VERSION = 21,
        canCHANNELDATA_DRIVER_PRODUCT_VERSION = 22,
        canCHANNELDATA_MFGNAME_UNICODE = 23,
        canCHANNELDATA_MFGNAME_ASCII = 24,
        canCHANNELDATA_DEVDESCR_UNICODE = 25,
        canCHANNELDATA_DEVDESCR_ASCII = 26,
        canCHANNELDATA_DRIVER_NAME = 27,
        canCHANNELDATA_CHANNEL_QUALITY = 28,
        canCHANNELDATA_ROUNDTRIP_TIME = 29,
        canCHANNELDATA_BUS_TYPE = 30,
        canCHANNELDATA_DEVNAME_ASCII = 31,
        canCHANNELDATA_TIME_SINCE_LAST_SEEN = 32,
        canCHANNELDATA_REMOTE_OPERATIONAL_MODE = 33,
        canCHANNELDATA_REMOTE_PROFILE_NAME = 34,
        canCHANNELDATA_REMOTE_HOST_NAME = 35,
        canCHANNELDATA_REMOTE_MAC = 36,

    }

    /// <summary>
    /// Code and mask selectors come in pairs: 3 and 4 for standard identifiers, and 5 and 6 for
    /// extended ones.
    /// </summary>
    internal enum canFilter : int
    {
        canFILTER_SET_CODE_STD = 3,
        canFILTER_SET_MASK_STD = 4,
        canFILTER_SET_CODE_EXT = 5,
        canFILTER_SET_MASK_EXT = 6,
    }
    #endregion
}
