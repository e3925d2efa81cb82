/*
 * Status exception that also carries the response's Retry-After value. SendJsonAsync throws it for
 * every 503, where RetryAfter may be null, and for a 500 with a relative delay.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    [Serializable]
    sealed class HttpServiceUnavailableException : HttpStatusCodeException
    {
        public HttpServiceUnavailableException(HttpStatusCode statusCode, string reason, IReadOnlyCollection<string> errors, RetryConditionHeaderValue retryAfter) : base(statusCode, reason, errors)
        {
            RetryAfter = retryAfter;
        }

        public RetryConditionHeaderValue RetryAfter { get; }
    }
}
