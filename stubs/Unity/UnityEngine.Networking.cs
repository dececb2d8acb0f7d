// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through one shared HttpClient, completing on the player loop
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        // Requests sent and not yet completed on the loop; Player.RunUntil keeps to real time while any is.
        internal static int inFlight;

        readonly string url;
        readonly WWWForm form;
        readonly CancellationTokenSource abort = new CancellationTokenSource();

        UnityWebRequest(string url, WWWForm form)
        {
            this.url = url;
            this.form = form;
            downloadHandler = new DownloadHandler();
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, null);
        }
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            return new UnityWebRequest(uri, formData ?? new WWWForm());
        }

        // Seconds; 0 means no timeout.
        public int timeout { get; set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            int seconds = timeout;
            // A request sent a second time goes out again here, where Unity throws an
            // InvalidOperationException.
            Interlocked.Increment(ref inFlight);
            Task.Run(async () =>
            {
                string failure = null;
                byte[] body = new byte[0];
                try
                {
                    body = await Send(seconds);
                }
                catch (HttpStatusException e)
                {
                    failure = e.Message;
                    body = e.body;
                }
                catch (OperationCanceledException)
                {
                    failure = abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
                }
                catch (Exception e)
                {
                    failure = "Cannot connect to destination host: " + (e.InnerException ?? e).Message;
                }
                Player.Post(() =>
                {
                    error = failure;
                    if (downloadHandler != null) downloadHandler.data = body;
                    operation.isDone = true;
                    Interlocked.Decrement(ref inFlight);
                });
            });
            return operation;
        }

        async Task<byte[]> Send(int seconds)
        {
            var uri = new Uri(url);
            if (uri.IsFile)
            {
                return await File.ReadAllBytesAsync(uri.LocalPath, abort.Token);
            }
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(abort.Token))
            {
                if (seconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(seconds));
                var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, uri);
                if (form != null)
                {
                    var body = new StringBuilder();
                    foreach (var field in form.fields)
                    {
                        if (body.Length > 0) body.Append('&');
                        body.Append(Uri.EscapeDataString(field.Key)).Append('=').Append(Uri.EscapeDataString(field.Value));
                    }
                    request.Content = new StringContent(body.ToString(), Encoding.ASCII, "application/x-www-form-urlencoded");
                    request.Content.Headers.ContentType.CharSet = null;
                }
                using (request)
                using (HttpResponseMessage response = await client.SendAsync(request, cts.Token))
                {
                    byte[] data = await response.Content.ReadAsByteArrayAsync(cts.Token);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpStatusException(string.Format("HTTP/{0} {1} {2}", response.Version, (int)response.StatusCode, response.ReasonPhrase), data);
                    }
                    return data;
                }
            }
        }

        // Aborts a request still running; its operation then completes with an error.
        public void Dispose()
        {
            abort.Cancel();
        }

        sealed class HttpStatusException : Exception
        {
            public readonly byte[] body;
            public HttpStatusException(string message, byte[] body) : base(message)
            {
                this.body = body;
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler : IDisposable
    {
        public string text { get { return data == null ? null : Encoding.UTF8.GetString(data); } }
        public byte[] data { get; internal set; }
        /// <summary>
        /// Nothing is released here, while Unity's handler frees its native buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
