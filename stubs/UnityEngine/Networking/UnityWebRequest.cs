// Stand-in for the engine's web requests (UnityEngine.Networking: UnityWebRequest and its
// operation, UnityWebRequestTexture, UnityWebRequestAssetBundle). Requests are real and run in the
// background: http(s) through HttpClient, file:// URLs and plain paths from the local file; isDone
// turns true once the answer is in. When UNITY_WEB_BASE is set (e.g. http://127.0.0.1:8085), every
// https request goes there instead, the host kept as the first path segment. A file read reports
// responseCode 0; a missing file, a refused connection or a timeout is a network error with code 0;
// an HTTP status of 400 or more is an HTTP error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        volatile bool done;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        // Whole seconds; 0 waits as long as it takes.
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public bool isDone => done;
        public float downloadProgress => done ? 1f : 0f;
        public float uploadProgress => done ? 1f : 0f;

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        // Requests sent and not answered yet.
        internal static int inFlight;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its state cannot be changed");
            operation = new UnityWebRequestAsyncOperation { webRequest = this, finishedWhen = () => done };
            Interlocked.Increment(ref inFlight);
            Task.Run(Run);
            return operation;
        }

        // Aborts a request still running.
        public void Dispose() => abort.Cancel();

        async Task Run()
        {
            try
            {
                Uri.TryCreate(url, UriKind.Absolute, out Uri uri);
                string path = uri != null && uri.IsFile ? uri.LocalPath : url;
                if (uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) await Fetch(Route(url));
                else if (File.Exists(path)) downloadHandler?.Receive(File.ReadAllBytes(path));
                else Fail("Cannot connect to destination host (no file at " + path + ")");
            }
            catch (OperationCanceledException) { Fail(abort.IsCancellationRequested ? "Request aborted" : "Request timeout"); }
            catch (Exception e) { Fail("Cannot connect to destination host (" + e.Message + ")"); }
            finally { done = true; Interlocked.Decrement(ref inFlight); }
        }

        void Fail(string message) { isNetworkError = true; error = message; }

        // https://HOST/PATH as sent: Base/HOST/PATH when UNITY_WEB_BASE names a base (the services'
        // stand-in), for the start's own requests too.
        public static string Route(string url)
        {
            const string https = "https://";
            string webBase = Environment.GetEnvironmentVariable("UNITY_WEB_BASE");
            return string.IsNullOrEmpty(webBase) || !url.StartsWith(https, StringComparison.OrdinalIgnoreCase)
                ? url : webBase.TrimEnd('/') + "/" + url.Substring(https.Length);
        }

        async Task Fetch(string target)
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), target);
            if (uploadHandler?.data != null)
            {
                request.Content = new ByteArrayContent(uploadHandler.data);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }
            foreach (var h in headers)
            {
                if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                else if (request.Content != null) { request.Content.Headers.Remove(h.Key); request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
            }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(abort.Token);
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            using HttpResponseMessage response = await client.SendAsync(request, cts.Token);
            byte[] body = await response.Content.ReadAsByteArrayAsync(cts.Token);
            responseCode = (long)response.StatusCode;
            if (responseCode >= 400)
            {
                isHttpError = true;
                error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
            }
            downloadHandler?.Receive(body);
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }

    // The cache entry names the bundle; nothing is cached and the crc is not checked.
    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri, CachedAssetBundle cachedAssetBundle, uint crc) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAssetBundle(cachedAssetBundle.name) };
    }
}
