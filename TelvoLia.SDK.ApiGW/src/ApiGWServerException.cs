/*
 * Exception carrying the deserialized server error response alongside its message, thrown when an
 * HTTP response reports failure.
 */
using System;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.ApiGW
{
    public class ApiGWServerException : Exception
    {
        public ApiGWServerException(ServerResponseDTO serverResponse, string message) : base(message)
        {
            ServerResponse = serverResponse;
        }

        public ServerResponseDTO ServerResponse { get; }
    }
}
