namespace CANAdapters.RP1210
{
    #region Enumerations
    /// <summary>
    /// Enumeration used when publishing an address claim.
    /// </summary>
    public enum J1939FilterSource
    {
        /// <summary>
        /// PGN for J1939 protocol.
        /// </summary>
        PGN = 1,

        /// <summary>
        /// Source address for J1939 protocol.
        /// </summary>
        SourceAddress = 4,

        /// <summary>
        /// Destination address for J1939 protocol.
        /// </summary>
        DestinationAddress = 8
    };

    /// <summary>
    /// SAE Compliant Heavy Vehicle Industry Groups.
    /// <seealso cref="SAE J1939-81" />
    /// </summary>
    public enum IndustryGroup
    {
        /// <summary>
        /// Global
        /// </summary>
        Global = 0,
        /// <summary>
        /// On-highway Equipment
        /// </summary>
        OnHighway = 1,
        /// <summary>
        /// Agricultural and Forestry Equipment
        /// </summary>
        AgriculturalForestry = 2,
        /// <summary>
        /// Construction Equipment
        /// </summary>
        Construction = 3,
        /// <summary>
        /// Marine Equipment
        /// </summary>
        Marine = 4,
        /// <summary>
        /// Industrial/Process Control/Stationary (gensets, compressors, etc.)
        /// </summary>
        Industrial = 5,
    }
    #endregion

    #region Delegates
    /// <summary>
    /// Callback function for a J1939 message.
    /// </summary>
    /// <param name="priority">Priority (0,1...7)</param>
    /// <param name="pgn">Parameter group numbers (main IDs) 0..0x3ffff</param>
    /// <param name="srcAddr">Source address</param>
    /// <param name="destAddr">Destination address</param>
    /// <param name="data">up to 1785 bytes</param>
    public delegate void J1939MsgHandler(byte priority, uint pgn, byte srcAddr, byte destAddr, byte[] data);

    /// <summary>
    /// Callback function for ISO15765 messages
    /// </summary>
    /// <param name="data">up to 1785 bytes</param>
    public delegate void ISO15765MsgHandler(byte[] data);
    #endregion
}
