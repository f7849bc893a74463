/*
 * Exception carrying a message for ECOM adapter failures.
 */
using System;

namespace CANAdapters.ECOM
{
    class ECOMException : Exception
    {
        public ECOMException(string message) : base(message) { }
    }
}
