/*
 * Performs the license HTTP GETs and packs every outcome into a LicenseHttpResponse. Any server
 * reply gives a status code and body, and a transport failure gives an error text instead of an
 * exception.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Error is set only for transport failures; in that case StatusCode is 0 and Body is null.
    /// </summary>
    public sealed class LicenseHttpResponse
    {
        public LicenseHttpResponse(int statusCode, string body, string error = null)
        {
            StatusCode = statusCode;
            Body = body;
            Error = error;
        }

        public int StatusCode { get; }

        public string Body { get; }

        public string Error { get; }
    }

    /// <summary>
    /// License transport over HttpClient.
    /// </summary>
    public sealed class HttpLicenseTransport : ILicenseTransport, IDisposable
    {
        private readonly HttpClient _http;

        public HttpLicenseTransport(TimeSpan? timeout = null)
        {
            // The default timeout is 20 seconds. The headers are added without validation and
            // apply to every request this client sends.
            _http = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(20) };
            _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent",
                "EvvoNia-Crestron-License/crestron-1.0");
        }

        public async Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
        {
            try
            {
                // HttpClient.GetAsync does not throw on non-success status codes, so a 404 or 500
                // reply comes back with its code and body.
                using (HttpResponseMessage response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false))
                {
                    string body = response.Content != null
                        ? await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                        : string.Empty;
                    return new LicenseHttpResponse((int)response.StatusCode, body);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                return new LicenseHttpResponse(0, null, ex.GetType().Name + ": " + ex.Message);
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
