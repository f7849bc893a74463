using System.ComponentModel;

namespace CANAdapters.ICS
{
    /// <summary>
    /// Network ids of the neoVI driver, as carried in icsSpyMessage.NetworkID.
    /// </summary>
    public enum eNETWORK_ID : byte
    {
        [Description("HS CAN")]
        NETID_HS = 1,
        [Description("LS CAN")]
        NETID_LS = 4,
        [Description("HS CAN2")]
        NETID_HSCAN2 = 42,
        [Description("HS CAN3")]
        NETID_HSCAN3 = 44,
    }

    /// <summary>
    /// Protocols of the neoVI driver, as carried in icsSpyMessage.Protocol.
    /// </summary>
    public enum ePROTOCOL : byte
    {
        SPY_PROTOCOL_CAN = 1,
    }
}
