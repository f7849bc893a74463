namespace CANAdapters.RP1210
{
    #region Enumerations

    #region RP1210 API Commands
    /// <summary>
    /// Possible commands that can be used when invoking <code>RP1210_ClientCommand</code>,
    /// <code>RP1210_BlockOnSendMessage</code>, <code>RP1210_SendMessage</code>, and callback <code>CommandCallback</code>.
    /// </summary>
    public enum RP1210Commands
    {
        ///<summary>
        /// Reset Device
        ///</summary>
        ResetDevice = 0,

        /// <summary>
        /// Set the all Filter States to Pass.
        /// </summary>
        /// 
        SetAllFilterStatesToPass = 3,

        /// <summary>
        /// Set Message Filtering, J1939 Protocol.
        /// </summary>
        /// 
        SetMessageFilteringForJ1939 = 4,
 
        /// <summary>
        /// Set Message Filtering, CAN Protocol.
        /// </summary>
        /// 
        SetMessageFilteringForCAN = 5,

        /// <summary>
        /// Set message filtering for J1708.
        /// </summary>
        SetMessageFilteringForJ1708 = 7,

        /// <summary>
        /// Set message filtering for J1850.
        /// </summary>
        SetMessageFilteringForJ1850 = 8,

        /// <summary>
        /// Set message filtering for ISO15765.
        /// </summary>
        SetMessageFilteringForISO15765 = 9,

        /// <summary>
        /// Vendor-specific driver command.  This command allows the manipulation of 
        /// driver (not hardware device) parameters via RP1210 protocol independent code.
        /// </summary>
        GenericDriverCommand = 14,

        /// <summary>
        /// Set J1708 Mode.
        /// </summary>
        SetJ1708Mode = 15,

        /// <summary>
        /// Echo Transmitted Messages to the application.
        /// </summary>
        EchoTransmittedMessages = 16,

        /// <summary>
        /// Set the all Filter States to Discard messages.
        /// </summary>
        SetAllFilterStatesToDiscard = 17,

        /// <summary>
        /// Set Message Receive.
        /// </summary>
        SetMessageRecieve = 18,

        /// <summary>
        /// Gain full control of a physical address via J1939.
        /// </summary>
        ProtectJ1939Address = 19,

        /// <summary>
        /// Set Broadcast for J1708.
        /// </summary>
        SetBroadcastForJ1708 = 20,

        /// <summary>
        /// Set Broadcast for CAN.
        /// </summary>
        SetBroadcastForCAN = 21,

        /// <summary>
        /// Set Broadcast for J1939.
        /// </summary>
        SetBroadcastForJ1939 = 22,

        /// <summary>
        /// Set Broadcast for J1850.
        /// </summary>
        SetBroadcastForJ1850 = 23,

        /// <summary>
        /// Set the J1708 filter type.
        /// </summary>
        SetJ1708FilterType = 24,//byte

        /// <summary>
        /// Set J1939 filter type.
        /// </summary>
        SetJ1939FilterType = 25,

        /// <summary>
        /// Set CAN filter type.
        /// </summary>
        SetCANFilterType = 26,//byte

        /// <summary>
        /// Set the J1939 interpacket time.
        /// </summary>
        SetJ1939InterpacketTime = 27,

        /// <summary>
        /// Set max error size.  Some adapters do not support this functionality.
        /// </summary>
        SetMaxErrorMessageSize = 28,

        /// <summary>
        /// Disallow the additional connections that is beyond a specified number of connections.
        /// </summary>
        /// <remarks>
        /// Implemented to support IntelliPort X4 and  SoloCAT devices for DG.
        /// In order to use this command, the last call to ClientConnect in the client must have been the
        /// last connection that will be done to the adapter that the client will make.
        /// </remarks>
        DisallowFurtherConnections = 29,

        /// <summary>
        /// Set J1850 filter type.
        /// </summary>
        SetJ1850FilterType = 30,//byte

        /// <summary>
        /// Releasses the J1939 address without terminating the connection.
        /// </summary>
        ReleaseJ1939Address = 31,
        SetISO15765FilterType = 32,
        SetBroadcastForISO15765 = 33,
        SetISO15765FlowControl = 34,
        ClearISO15765FlowControl = 35,
        SetJ1939Baud = 37,
        SetBlockTimeout = 215,
        SetJ1708Baud = 305,
        FlushTxRxBuffers = 39,
        SetBroadcastForKWP2000 = 41,
        SetBroadcastForISO9141 = 42,
        /// <summary>
        /// Get the protocol connected speed.
        /// </summary>
        /// <remarks>For 2.0b and J1939 tools</remarks>
        GetProtocolConnectionSpeed = 45,//long gives speed in bps 32 bit as bps
        SetISO9141KWP2000Mode = 46,//byte
        SetCANBaud = 47,//byte
        /// <summary>
        /// Get the wireless communications mode for the hardware device.
        /// </summary>
        GetWirelessState = 48,//byte 0=off,1=on
    }
    #endregion

    #region RP1210 API Protocols
    /// <summary>
    /// Possible protocols that are supported by RP1210.
    /// </summary>
    public enum RP1210Protocol 
    {
        /// <summary>
        /// Controller Area Network Standard.  Also refered to as “standard CAN”.
        /// </summary>
        /// <remarks><code>CAN_STD</code></remarks>
        CAN = 1,

        /// <summary>
        /// Controller Area Network Standard.
        /// </summary>
        /// <remarks><code>J1939_STD</code></remarks>
        J1939 = 2,

        /// <summary>
        /// ISO 15765 (ISO CAN).
        /// </summary>
        /// <remarks>ISO15765_STD</remarks>
        ISO15765 = 4
    }
    #endregion

    #region RP1210 Library Error Codes
    /// <summary>
    /// Internal RP1210DLL error codes
    /// </summary>
    public enum RP1210Error
    {
        DllNotInitialized = 128,
        InvalidClientId,
        ClientAlreadyConnected,
        ClientAreaFull,
        FreeMemory,
        NotEnoughMemory,
        InvalidDevice,
        DeviceInUse,
        InvalidProtocol,
        TxQueueFull,
        TxQueueCorrupt,
        RxQueueFull,
        RxQueueCorrupt,
        MessageToLong,
        HardwareNotResponding,
        CommandNotSupported,
        InvalidCommand,
        TxMessageStatus,
        AddressClaimFailed,
        CannotSetPriority,
        ClientDisconnected,
        ConnectNotAllowed,
        ChangeModeFailed,
        BusOff,
        CouldNotTxAddressClaimed,
        AddressLost,
        CodeNotFound,
        BlockNotAllowed,
        MultipleClientsConnected,
        AddressNeverClaimed,
        WindowHandleRequired,
        MessageNotSent,
        MaxNotifyExceeded,
        MaxFiltersExceeded,
        HardwareStatusChange,
        /// <summary>
        /// Can not write to setup file. (RP1210 Configuration)
        /// </summary>
        IniFileNotInWinDir = 202,
        /// <summary>
        /// Section not found in RP1210 Configuration file.
        /// </summary>
        IniSectionNotFound = 204,
        /// <summary>
        /// Key not found in RP1210 Configuration file.
        /// </summary>
        IniKeyNotFound,
        InvalidKeyString,
        /// <summary>
        /// Device is not configured as a supported device.
        /// </summary>
        DeviceNotSupported,
        InvalidPortParam,
        CommandTimedOut = 213,
        OSNotSupported = 220,
        CommandQueueIsFull = 222,
        CannotSetCANBaudrate = 224,
        CannotClaimBroadcastAddress,
        OutOfAddressResources,
        AddressReleaseFailed,
        CommDeviceInUse = 230,
        DataLinkConflict = 441,
        AdapterNotResponding = 453,
        CANBaudSetNonStandard,
        MultipleConnectionsNotAllowedNow,
        J1708BaudSetNonStandard = 456,
        J1939BaudSetNonStandard,
        ISO15765BaudSetNonStandard,
        InvalidIoCtlId = 600,
        NullParameter,
        HardwareNotSupported
    }
    #endregion

    #endregion
}
