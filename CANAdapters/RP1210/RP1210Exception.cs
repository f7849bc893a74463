/*
 * Pairs an RP1210 error code with the driver's description of it.
 */
using System;

namespace CANAdapters.RP1210
{
    class RP1210Exception : Exception
    {
        public RP1210Error Error;
        public RP1210Exception(RP1210Error error, string message) : base(message)
        {
            Error = error;
        }
    }
}
