/*
 * Defines an exception for service-layer failures that can also carry the name of the service that
 * raised it. The constructors follow the standard Exception overloads, and two of them also set
 * ServiceName. Otherwise ServiceName stays null unless it is assigned later.
 */
using System;

namespace CysaRio.Helpers.PortalLogic.Services
{ 
    public class ServiceException : Exception
    {
        public string? ServiceName { get; set; }

        public ServiceException()
        {
        }

        public ServiceException(string message)
            : base(message)
        {
        }

        public ServiceException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public ServiceException(string message, Exception inner, string serviceName)
            : base(message, inner)
        {
            this.ServiceName = serviceName;
        }

        public ServiceException(string message, string serviceName)
            : base(message)
        {
            this.ServiceName = serviceName;
        }
    }
}
