namespace CANAdapters.ICS
{
    public enum eErrorSeverity
    {
        icsspyErrCritical = 0x10,
        icsspyErrExclamation = 0x30,    // AKA icsspyErrWarning
        icsspyErrInformation = 0x40,
        icsspyErrQuestion = 0x20,
    } //Error opCode bit flags

    public enum eDATA_STATUS_BITFIELD_1 : uint
    {
        //3.0 Message decoded status bits. Used only with eMessage.StatusBitField
        SPY_STATUS_GLOBAL_ERR = 0x00000001,
        SPY_STATUS_TX_MSG = 0x00000002,
        SPY_STATUS_XTD_FRAME = 0x00000004,
        SPY_STATUS_REMOTE_FRAME = 0x00000008,
        SPY_STATUS_CRC_ERROR = 0x00000010,
        SPY_STATUS_CAN_ERROR_PASSIVE = 0x00000020,
        SPY_STATUS_INCOMPLETE_FRAME = 0x00000040,
        SPY_STATUS_LOST_ARBITRATION = 0x00000080,
        SPY_STATUS_UNDEFINED_ERROR = 0x00000100,
        SPY_STATUS_CAN_BUS_OFF = 0x00000200,
        SPY_STATUS_CAN_ERROR_WARNING = 0x00000400,
        SPY_STATUS_BUS_SHORTED_PLUS = 0x00000800,
        SPY_STATUS_BUS_SHORTED_GND = 0x00001000,

        SPY_STATUS_CHECKSUM_ERROR = 0x00002000,
        SPY_STATUS_BAD_MESSAGE_BIT_TIME_ERROR = 0x00004000,
        SPY_STATUS_IFR_DATA = 0x00008000,
        SPY_STATUS_COMM_IN_OVERFLOW = 0x00010000,
        SPY_STATUS_COMM_OUT_OVERFLOW = 0x00020000,
        SPY_STATUS_COMM_MISC_ERROR = 0x00040000,

        SPY_STATUS_BREAK = 0x00080000,
        SPY_STATUS_AVSI_REC_OVERFLOW = 0x00100000,
        SPY_STATUS_TEST_TRIGGER = 0x00200000,
        SPY_STATUS_AUDIO_COMMENT = 0x00400000,
        SPY_STATUS_GPS_DATA = 0x00800000,
        SPY_STATUS_ANALOG_DIGITAL_INPUT = 0x01000000,

        SPY_STATUS_TEXT_COMMENT = 0x02000000,
        SPY_STATUS_NETWORK_MESSAGE_TYPE = 0x04000000,
        SPY_STATUS_VSI_TX_UNDERRUN = 0x08000000,
        SPY_STATUS_VSI_IFR_CRC_BIT = 0x10000000,
        SPY_STATUS_INIT_MESSAGE = 0x20000000,
        SPY_STATUS_HIGH_SPEED = 0x40000000, // obsolete
        SPY_STATUS_FLEXRAY_SECOND_STARTUP_FRAME = 0x40000000, // for FlexRay
        SPY_STATUS_EXTENDED = 0x80000000,
    };

    public enum eDATA_STATUS_BITFIELD_2 : uint
    {
        //Misc status bits used in .StatusBitField2
        SPY_STATUS2_HAS_VALUE = 0x00000001,
        SPY_STATUS2_VALUE_IS_BOOLEAN = 0x00000002,
        SPY_STATUS2_HIGH_VOLTAGE = 0x00000004,
        SPY_STATUS2_LONG_MESSAGE = 0x00000008,
        SPY_STATUS2_GLOBAL_CHANGE = 0x00010000,
        SPY_STATUS2_ERROR_FRAME = 0x00020000, // for FlexRay
        SPY_STATUS2_END_OF_LONG_MESSAGE = 0x00100000,  // CM - Condition Message
        SPY_STATUS2_LIN_ERR_RX_BREAK_NOT_0 = 0x00200000,
        SPY_STATUS2_LIN_ERR_RX_BREAK_TOO_SHORT = 0x00400000,
        SPY_STATUS2_LIN_ERR_RX_SYNC_NOT_55 = 0x00800000,
        SPY_STATUS2_LIN_ERR_RX_DATA_GREATER_8 = 0x01000000,
        SPY_STATUS2_LIN_ERR_TX_RX_MISMATCH = 0x02000000,
        SPY_STATUS2_LIN_ERR_MSG_ID_PARITY = 0x04000000,
        SPY_STATUS2_ISO_FRAME_ERROR = 0x08000000,
        SPY_STATUS2_LIN_SYNC_FRAME_ERROR = 0x08000000,
        SPY_STATUS2_ISO_OVERFLOW_ERROR = 0x10000000,
        SPY_STATUS2_LIN_ID_FRAME_ERROR = 0x10000000,
        SPY_STATUS2_ISO_PARITY_ERROR = 0x20000000,
        SPY_STATUS2_LIN_SLAVE_BYTE_ERROR = 0x20000000,
        SPY_STATUS2_RX_TIMEOUT_ERROR = 0x40000000,
        SPY_STATUS2_LIN_NO_SLAVE_DATA = 0x80000000,

        //Used only for MOST message identification 
        SPY_STATUS2_MOST_PACKET_DATA = 0x00200000,
        SPY_STATUS2_MOST_STATUS = 0x00400000, // should not be used
        PY_STATUS2_MOST_LOW_LEVEL = 0x00800000, // should not be used 
        SPY_STATUS2_MOST_CONTROL_DATA = 0x01000000,
        SPY_STATUS2_MOST_MHP_USER_DATA = 0x02000000, // should not be used
        SPY_STATUS2_MOST_MHP_CONTROL_DATA = 0x04000000,
        SPY_STATUS2_MOST_I2S_DUMP = 0x08000000,
        SPY_STATUS2_MOST_TOO_SHORT = 0x10000000, // for MOST fcode + destination address < 64 bits
        SPY_STATUS2_MOST_MOST50 = 0x20000000,
        SPY_STATUS2_MOST_MOST150 = 0x40000000,
        SPY_STATUS2_MOST_CHANGED_PAR = 0x80000000,

        //Used only for ETHERNET message identification 
        SPY_STATUS2_ETHERNET_CRC_ERROR = 0x00200000,         // CRC Error Ethernet
        SPY_STATUS2_ETHERNET_FRAME_TOO_SHORT = 0x00400000, // edge cut on FCS causes this (ethernet frame too short)
        SPY_STATUS2_ETHERNET_FCS_AVAILABLE = 0x00800000  // as we now assume the the live frame might not contain any FCS we have this info
    };

    public enum eDATA_STATUS_BITFIELD_3 : uint
    {
        SPY_STATUS3_LIN_JUST_BREAK_SYNC = (1 << 0),          //LIN:pod01 just returns this lin frame as ID_ONLY if data response data is coming later
        SPY_STATUS3_LIN_SLAVE_DATA_TOO_SHORT = (1 << 1),     //LIN:If a lin only frame comes down from logger is too short and need some more data from the chip 
        SPY_STATUS3_LIN_ONLY_UPDATE_SLAVE_TABLE_ONCE = (1 << 2), //LIN:If this lin frame is a slave response frame it is just supposed to update the slave table once                                                    
    };

    public struct NeoDevice
    {
        public eHardwareTypes DeviceType;
        public int Handle;
        public int NumberOfClients;
        public int SerialNumber; // In ASCII not decimal!
        public int MaxAllowedClients;
    }
}
