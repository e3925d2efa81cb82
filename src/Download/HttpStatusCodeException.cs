/*
 * Exception for non-success HTTP responses that keeps the status code, reason phrase and server
 * error strings, and builds its message from them. Because it derives from HttpRequestException,
 * handlers for ordinary request failures catch it too.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    [Serializable]
    class HttpStatusCodeException : HttpRequestException
    {
        public HttpStatusCodeException(HttpStatusCode statusCode, string reason, IReadOnlyCollection<string> errors) : base(GetMessage(statusCode, reason, errors))
        {
            StatusCode = statusCode;
            Reason = reason;
            Errors = errors;
        }

        public IReadOnlyCollection<string> Errors { get; }

        public string Reason { get; }

        public HttpStatusCode StatusCode { get; }

        static string GetMessage(HttpStatusCode statusCode, string reason, IReadOnlyCollection<string> errors)
        {
            // For example, 404 "Not Found" with errors ["a","b"] gives "HTTP 404 Not Found: a, b".
            // With null errors the message ends after the colon and space.
            StringBuilder sb = new StringBuilder($"HTTP {(int)statusCode} {reason}: ");
            if (errors != null)
            {
                sb.Append(String.Join(", ", errors));
            }

            return sb.ToString();
        }
    }
}
