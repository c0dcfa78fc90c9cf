// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest (GET), its async operation and download handler, doing real
// HTTP with System.Net.Http in the background; the game polls isDone each frame.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] bytes = new byte[0];

        /// <summary>
        /// The bytes are always decoded as UTF-8 here, while Unity uses the charset named in the
        /// response's Content-Type header when there is one.
        /// </summary>
        public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest webRequest)
        {
            this.webRequest = webRequest;
        }

        public UnityWebRequest webRequest { get; private set; }
        public override bool isDone { get { return webRequest.isDone; } }
    }

    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly string url;
        private volatile bool done;

        private UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        // Seconds; 0 waits without limit.
        public int timeout { get; set; }
        public bool isDone { get { return done; } }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get { return responseCode >= 400; } }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (timeout > 0)
                cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            // Each call here starts another background request, whereas Unity throws
            // InvalidOperationException when a request is sent a second time.
            Task.Run(Run);
            return new UnityWebRequestAsyncOperation(this);
        }

        private async Task Run()
        {
            try
            {
                using (var response = await client.GetAsync(url, cancellation.Token))
                {
                    downloadHandler.bytes = await response.Content.ReadAsByteArrayAsync(cancellation.Token);
                    responseCode = (long)response.StatusCode;
                    if (isHttpError)
                        error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e is OperationCanceledException ? "Request timeout" : e.GetBaseException().Message;
            }
            done = true;
        }

        public void Dispose()
        {
            if (!done)
                cancellation.Cancel();
        }
    }
}
