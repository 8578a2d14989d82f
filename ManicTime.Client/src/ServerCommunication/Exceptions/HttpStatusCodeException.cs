using System;
using System.Net;

namespace ManicTime.Client.ServerCommunication.Exceptions
{
    public class HttpStatusCodeException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// The message carries code and name, e.g. 404 gives "Server responded with status code 404
        /// (NotFound)."
        /// </summary>
        public HttpStatusCodeException(HttpStatusCode statusCode)
            : base($"Server responded with status code {(int)statusCode} ({statusCode}).")
        {
            StatusCode = statusCode;
        }
    }
}
