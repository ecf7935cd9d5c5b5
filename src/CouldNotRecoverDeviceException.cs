/*
 * Exception raised by DeviceRecoveryManager when a recovery tool is absent or exits with a nonzero
 * code.
 */
using System;

namespace OBLAVAN.DeviceRecovery.Managers
{
    public class CouldNotRecoverDeviceException : System.ApplicationException
    {
        public CouldNotRecoverDeviceException(string message)
            : base(message)
        {
        }
    }
}
