/*
 * Exception carrying the driver's error severity and whether the driver reports that a restart is
 * needed.
 */
using System;

namespace CANAdapters.ICS
{
    class ICSException : Exception
    {
        public eErrorSeverity Severity;
        public bool RestartNeeded;
        public ICSException(string message, eErrorSeverity severity, bool restartNeeded) : base(message) 
        {
            Severity = severity;
            RestartNeeded = restartNeeded;
        }
    }
}
