/*
 * Turns a Kvaser library status code into an exception whose message holds the status name
 * followed by a readable explanation. The constructor passes the status to a static lookup and
 * joins the two parts before handing the text to the Exception base class.
 */
using System;

namespace CANAdapters.Kvaser
{
    /// <summary>
    /// With no access modifier this class is internal, so code outside this assembly can only catch
    /// it as a plain Exception.
    /// </summary>
    class KvaserException : Exception
    {
        /// <summary>
        /// The enum member name is used as the prefix. For example, canStatus.canERR_NOMEM gives
        /// "canERR_NOMEM - A memory allocation failed.", and a value with no named member shows as
        /// its number.
        /// </summary>
        public KvaserException(canStatus status)
            : base( string.Format("{0} - {1}", status, GetMessage(status)))
        { }

        /// <summary>
        /// It must be static because it runs inside the base constructor call, before the instance
        /// exists, where instance members cannot be used.
        /// </summary>
        private static string GetMessage(canStatus status)
        {
            // Each listed status maps to a fixed sentence. Two statuses that share an underlying
            // number would both resolve to that number's text.
            switch (status)
            {
                case canStatus.canERR_PARAM:
                    return "a parameter specified in the call was invalid, out of range";
                case canStatus.canERR_NOMSG:
                    return "A function tried to read a message, but there was no message to read.";
                case canStatus.canERR_NOTFOUND:
                    return "There is no hardware available that matches the given search criteria.";
                case canStatus.canERR_NOMEM:
                    return "A memory allocation failed.";
                // This differs from canERR_NOTFOUND: matching hardware exists, but no free channel
                // could be used on it.
                case canStatus.canERR_NOCHANNELS:
                    return "There is indeed hardware matching the criteria you specified, but there are no channels available, or the channel you specified is already occupied.";
                case canStatus.canERR_TIMEOUT:
                    return "A function waited for something to happen (for example, the arrival of a message), but that something didn't happen.";
                case canStatus.canERR_NOTINITIALIZED:
                    return "The driver is not initialized.";
                case canStatus.canERR_NOHANDLES:
                    return "No handles are available inside canlib32. The application has too many handles open";
                case canStatus.canERR_INVHANDLE:
                    return "The CANLIB handle you specified (if the API call includes a handle) is not valid.";
                case canStatus.canERR_INIFILE:
                    return "Error in the ini-file.";
                case canStatus.canERR_DRIVER:
                    return "CAN driver mode is not supported by the present hardware.";
                case canStatus.canERR_TXBUFOFL:
                    return "The transmit queue was full, so the message was dropped.";
                case canStatus.canERR_HARDWARE:
                    return "Something probably related to the hardware happened.";
                case canStatus.canERR_DYNALOAD:
                    return "A driver DLL can't be found or loaded.";
                case canStatus.canERR_DYNALIB:
                    return "A DLL seems to have wrong version.";
                case canStatus.canERR_DYNAINIT:
                    return "Something failed when a device driver was being initialized.";
                case canStatus.canERR_NOT_SUPPORTED:
                    return "Operation not supported by hardware or firmware.";
                case canStatus.canERR_DRIVERLOAD:
                    return "A device driver (kernel mode driver for NT, VxD for W95/98) failed to load; or the DLL could not open the device.";
                // Unlike the other cases, this text adds no detail of its own. It points the
                // reader to GetLastError() for the actual cause.
                case canStatus.canERR_DRIVERFAILED:
                    return "Use Win32 GetLastError() to learn what really happened.";
                case canStatus.canERR_NOCONFIGMGR:
                    return "Can't find req'd config s/w.";
                case canStatus.canERR_NOCARD:
                    return "The card was removed or not inserted.";
                case canStatus.canERR_REGISTRY:
                    return "A registry key is missing, invalid, malformed, has gone for lunch or what not.";
                case canStatus.canERR_LICENSE:
                    return "The license is not valid.";
                case canStatus.canERR_INTERNAL:
                    return "Indicates an error condition in the driver or DLL, which couldn't be properly handled.";
                case canStatus.canERR_NO_ACCESS:
                    return "This means that you tried to set the bit rate on a handle to which you haven't got init access or you tried to open a channel that already is open with init access.";
                case canStatus.canERR_NOT_IMPLEMENTED:
                    return "The requested feature or function is not implemented in the device you are trying to use it on.";
                case canStatus.canERR_DEVICE_FILE:
                    return "An error has occured when trying to access a file on the device.";
                case canStatus.canERR_HOST_FILE:
                    return "An error has occured when trying to access a file on the host.";
                case canStatus.canERR_DISK:
                    return "A disk error has occurred.";
                case canStatus.canERR_CRC:
                    return "The CRC calculation did not match the expected result.";
                case canStatus.canERR_CONFIG:
                    return "The configuration is corrupt.";
                case canStatus.canERR_MEMO_FAIL:
                    return "Other configuration error.";
                case canStatus.canERR_SCRIPT_FAIL:
                    return " A script has failed.";
                case canStatus.canERR_SCRIPT_WRONG_VERSION:
                    return "The t script version dosn't match the version(s) that the device firmware supports.";
                // Any status not listed above, including success codes, gets no explanation, so
                // the message ends right after " - ".
                default:
                    return "";
            }
        }
    }
}
