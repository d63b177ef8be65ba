/*
 * HTTP client for the drivers: one base address, one content type and one set of headers, with
 * the result of the last call kept in Answered, Succeeded, Status, Outcome and NoAnswerReason.
 * A call never throws for a bad address, a refused connection or a timeout: it gives no answer.
 */
namespace SOLNOTEC.Support
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// How the last call ended
    /// </summary>
    public enum HttpOutcome
    {
        Success,
        NoAnswer,
        Refused,
        Failed
    }

    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly bool throwOnFailure;
        private readonly HttpClient client;
        private Uri baseAddress;
        private string contentType = "application/json";

        /// <summary>
        /// Seconds each later request may take before it counts as unanswered
        /// </summary>
        public int TimeOut { get; set; } = 10;
        public bool Answered { get; private set; }
        public bool Succeeded { get; private set; }
        public int Status { get; private set; }
        public HttpOutcome Outcome { get; private set; } = HttpOutcome.NoAnswer;
        public string NoAnswerReason { get; private set; } = string.Empty;

        /// <param name="throwOnFailure">Whether a call that gets no answer throws instead of only reporting it</param>
        /// <param name="acceptAnyCertificate">Whether a server certificate that no known authority signs is accepted</param>
        public SOLNOTECHttp(bool throwOnFailure, bool acceptAnyCertificate)
        {
            this.throwOnFailure = throwOnFailure;
            var handler = new HttpClientHandler();
            if (acceptAnyCertificate) { handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator; }
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Sets the base address, the timeout in seconds and the content type of later requests;
        /// an address that can't be parsed leaves none, so later calls get no answer.
        /// </summary>
        public void Link(string url, int seconds, string contentType)
        {
            onConsole?.Invoke($"Http link {url}");
            Uri.TryCreate(url, UriKind.Absolute, out baseAddress);
            TimeOut = seconds;
            this.contentType = contentType;
        }

        public void AddBearerAuthentication(string token)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Sends a GET, tried again while no answer comes, up to n attempts in all
        /// </summary>
        public string getString(string path, int n)
        {
            string result = null;
            for (int i = 0; i < Math.Max(1, n); i++)
            {
                result = send(HttpMethod.Get, path, null, null, null);
                if (Answered) { break; }
            }
            return result;
        }

        public string postString(string path, string body, IDictionary<string, string> headers, string contentType)
        {
            return send(HttpMethod.Post, path, body, headers, contentType ?? this.contentType);
        }

        private string send(HttpMethod method, string path, string body, IDictionary<string, string> headers, string type)
        {
            onConsole?.Invoke($"Http {method} {path}");
            Status = 0;
            NoAnswerReason = string.Empty;
            try
            {
                Uri target;
                if (baseAddress == null || !Uri.TryCreate(baseAddress, path ?? string.Empty, out target)) { return noAnswer("bad address", null); }
                using (var request = new HttpRequestMessage(method, target))
                using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, TimeOut))))
                {
                    if (body != null) { request.Content = new StringContent(body, Encoding.UTF8, type); }
                    if (headers != null) { foreach (var h in headers) { request.Headers.TryAddWithoutValidation(h.Key, h.Value); } }
                    using (var response = client.Send(request, cancel.Token))
                    {
                        Answered = true;
                        Status = (int)response.StatusCode;
                        Succeeded = response.IsSuccessStatusCode;
                        Outcome = Succeeded ? HttpOutcome.Success : (Status == 401 || Status == 403) ? HttpOutcome.Refused : HttpOutcome.Failed;
                        using (var reader = new System.IO.StreamReader(response.Content.ReadAsStream(cancel.Token)))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (OperationCanceledException) { return noAnswer("timeout", null); }
            catch (HttpRequestException e) { return noAnswer(e.HttpRequestError.ToString(), null); }
            catch (Exception e) { return noAnswer(e.Message, e); }
        }

        private string noAnswer(string reason, Exception e)
        {
            Answered = Succeeded = false;
            Outcome = HttpOutcome.NoAnswer;
            NoAnswerReason = reason;
            onConsole?.Invoke($"Http no answer: {reason}");
            if (e != null) { onException?.Invoke(reason, e); }
            if (throwOnFailure) { throw new HttpRequestException(reason, e); }
            return null;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
