using System;

namespace Robosync.classes
{
    /// <summary>
    /// Raised when a phone operation fails.
    /// </summary>
    public class MTPDeviceException : Exception
    {
        /// Raise exception in case MTP operations has failed.
        public MTPDeviceException(string message) : base(message)
        {
        }
    }
}
