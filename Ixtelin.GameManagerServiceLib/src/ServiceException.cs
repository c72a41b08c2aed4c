/*
 * Defines a base exception for the service and two subclasses for failures while initialising WMI
 * and scanning. Each type offers the standard empty, message, and message-plus-inner-exception
 * constructors, so catching ServiceException also catches both subclasses.
 */
namespace Ixtelin.GameManagerServiceLib
{
    using System;

    public class ServiceException : Exception
    {
        public ServiceException()
        {
        }

        public ServiceException(string message)
            : base(message)
        {
        }

        public ServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class InitWmiException : ServiceException
    {
        public InitWmiException() { }
        public InitWmiException(string message) : base(message) { }
        public InitWmiException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class InitScanningException : ServiceException
    {
        public InitScanningException() { }
        public InitScanningException(string message) : base(message) { }
        public InitScanningException(string message, Exception innerException) : base(message, innerException) { }
    }
}
