/*
 * Exception for a failed API request whose message names the driver id, operation and status as
 * number plus name, e.g. "HTTP=[404 NotFound]."; a null operation is stored as empty.
 */
using System;
using System.Net;

namespace VELLERA
{
    public sealed class IxteToApiException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }
        public string Operation { get; private set; }

        public IxteToApiException(string driverId, string operation, HttpStatusCode statusCode)
            : base(
                "WELNOLIN API request failed for DriverId [" + driverId + "], " +
                "Operation=[" + operation + "], " +
                string.Format("HTTP=[{0} {1}].", (int)statusCode, statusCode)
            )
        {
            StatusCode = statusCode;
            Operation = operation ?? string.Empty;
        }
    }
}
