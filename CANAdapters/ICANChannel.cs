/*
 * Declares the adapter kinds and a shared CAN channel contract for sending frames, setting and
 * clearing receive filters, raising received frames and reporting receive exceptions.
 */
using System;

namespace CANAdapters
{
    public enum CANAdapterType { RP1210, Kvaser, ETASOCI, ECOM, ICS }

    public delegate void CanMsgHandler(uint id, bool ext, byte[] data);

    public interface ICANChannel : IDisposable
    {
        void SendMessage(uint id, bool extendedId, byte[] data);
        void SetFilter(bool extended, uint value, uint mask);
        void ClearFilters();
        event CanMsgHandler MessageRecieved;
        Exception GetRecieveException();
    }
}
