/*
 * Helpers for JSON over HttpClient: building base URIs and JSON bodies, sending GET or POST
 * requests, and turning responses into typed results or exceptions. All request serialization goes
 * through one shared serializer that writes enums as strings. SendJsonAsync is the common path. It
 * returns once headers arrive and maps any non-success status to HttpStatusCodeException or
 * HttpServiceUnavailableException, with error strings read from the body. Otherwise it
 * deserializes the body into T. A cancellation the caller did not request is reported as a
 * TimeoutException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    static class HttpClientExtensions
    {
        /// <summary>
        /// StringEnumConverter makes enum values serialize by name rather than by number.
        /// </summary>
        static JsonSerializer Serializer { get; } = JsonSerializer.CreateDefault(new JsonSerializerSettings()
        {
            Converters = { new StringEnumConverter() },
        });

        public static Uri CreateBaseUri(string uri) => new Uri(uri.EndsWith("/", StringComparison.Ordinal) ? uri : (uri + "/"), UriKind.Absolute);

        /// <summary>
        /// Serializes to an in-memory string first, then wraps it as UTF-8 application/json. The
        /// writer copies the serializer's formatting setting.
        /// </summary>
        public static HttpContent CreateJsonContent(object content)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                using (JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter) { Formatting = Serializer.Formatting })
                {
                    Serializer.Serialize(jsonWriter, content);
                }

                return new StringContent(stringWriter.ToString(), Encoding.UTF8, "application/json");
            }
        }

        public static async Task<T> GetJsonAsync<T>(this HttpClient client, Uri uri, CancellationToken cancel)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                return await client.SendJsonAsync<T>(request, cancel).ConfigureAwait(false);
            }
        }

        public static async Task<T> PostJsonAsync<T>(this HttpClient client, Uri uri, object content, CancellationToken cancel)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = CreateJsonContent(content)
            })
            {
                return await client.SendJsonAsync<T>(request, cancel).ConfigureAwait(false);
            }
        }

        public static async Task<T> SendJsonAsync<T>(this HttpClient client, HttpRequestMessage request, CancellationToken cancel)
        {
            // ResponseHeadersRead lets the body be streamed by the reader below instead of
            // buffered. Disposing the response and its content releases the connection afterwards.
            using (HttpResponseMessage response = await SendAsync(client, request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
            using (HttpContent content = response.Content)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read before throwing so the exception message can include
                    // it. An unreadable body gives null errors.
                    IReadOnlyCollection<string> errors = await GetErrorsAsync(response, cancel).ConfigureAwait(false);
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.InternalServerError:
                            // A 500 with a relative Retry-After delay is raised like a 503 so
                            // callers can back off. A 500 with a date-only Retry-After (Delta
                            // null), or with none at all, gives a plain status exception.
                            if (response.Headers.RetryAfter?.Delta != null)
                            {
                                throw new HttpServiceUnavailableException(response.StatusCode, response.ReasonPhrase, errors, response.Headers.RetryAfter);
                            }

                            throw new HttpStatusCodeException(response.StatusCode, response.ReasonPhrase, errors);

                        case HttpStatusCode.ServiceUnavailable:
                            // The Retry-After value passed here is null when the 503 has no such
                            // header.
                            throw new HttpServiceUnavailableException(response.StatusCode, response.ReasonPhrase, errors, response.Headers.RetryAfter);

                        default:
                            throw new HttpStatusCodeException(response.StatusCode, response.ReasonPhrase, errors);
                    }
                }

                return await DeserializeJsonResponseAsync<T>(response, cancel).ConfigureAwait(false);
            }
        }

        static async Task<T> DeserializeJsonResponseAsync<T>(HttpResponseMessage response, CancellationToken cancel)
        {
            // A null ContentLength (length unknown) does not count as empty and goes on to be
            // parsed.
            if (response.Content == null || response.Content.Headers.ContentLength == 0)
            {
                // Without a body, or with an empty one, the caller gets null for reference types or
                // the default value for value types.
                return default(T);
            }

            using (Stream contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (StreamReader streamReader = new StreamReader(contentStream))
            using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
            {
                // Loads the whole JSON into a token tree, then converts it. ToObject uses
                // Newtonsoft's default serializer, not the shared one above.
                JToken result = await JToken.LoadAsync(jsonReader, cancel).ConfigureAwait(false);
                return result.ToObject<T>();
            }
        }

        static async Task<IReadOnlyCollection<string>> GetErrorsAsync(HttpResponseMessage response, CancellationToken cancel)
        {
            try
            {
                // Expects a body such as {"errors":["a","b"]}, bound through the ErrorResponse
                // constructor. Any failure, including a non-JSON body, is swallowed so the status
                // exception is still thrown.
                return (await DeserializeJsonResponseAsync<ErrorResponse>(response, cancel).ConfigureAwait(false))?.Errors;
            }
            catch
            {
                return null;
            }
        }

        static async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, HttpCompletionOption completion, CancellationToken cancel)
        {
            try
            {
                return await client.SendAsync(request, completion, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancel.IsCancellationRequested)
            {
                throw new TimeoutException("The HTTP request has timed out.", ex);
            }
        }

        sealed class ErrorResponse
        {
            public ErrorResponse(IReadOnlyCollection<string> errors)
            {
                Errors = errors;
            }

            public IReadOnlyCollection<string> Errors { get; }
        }
    }
}
