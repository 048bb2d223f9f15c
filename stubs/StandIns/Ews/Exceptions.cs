// Stand-in for the EWS managed API: the exceptions a call or a property read can throw.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>The server answered with an error code.</summary>
    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(ServiceError errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public ServiceError ErrorCode { get; }
    }

    /// <summary>The server answered ErrorServerBusy; BackOffMilliseconds is its hint (0 when none).</summary>
    public class ServerBusyException : ServiceResponseException
    {
        public ServerBusyException(string message, int backOffMilliseconds) : base(ServiceError.ErrorServerBusy, message)
        {
            BackOffMilliseconds = backOffMilliseconds;
        }
        public int BackOffMilliseconds { get; }
    }

    /// <summary>A property of a loaded item was read that the server did not return.</summary>
    public class ServiceObjectPropertyException : Exception
    {
        public ServiceObjectPropertyException(string propertyName)
            : base($"You must load or assign this property before you can read its value. ({propertyName})") { PropertyName = propertyName; }
        public string PropertyName { get; }
    }
}
