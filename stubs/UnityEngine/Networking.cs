// Stand-in for the Unity engine API (not Unity): UnityWebRequest doing real HTTP through HttpClient in the background,
// finished on the main thread when the frame loop (or the caller) sees the operation done.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    // A coroutine that yields one waits, frame after frame, until isDone.
    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> poll;
        public bool isDone => poll == null || poll();
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        internal byte[] bytes;
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        internal byte[] bytes;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { bytes = data; }
    }

    public class UnityWebRequest : IDisposable
    {
        readonly string url, method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        Task<(long code, byte[] body)> task;
        bool finished;

        public int timeout, redirectLimit = 32;
        public DownloadHandler downloadHandler;
        public UploadHandler uploadHandler;
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) { headers.Add(new KeyValuePair<string, string>(name, value)); }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] upload = uploadHandler?.bytes;
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            task = Task.Run(() => Send(upload));
            return new UnityWebRequestAsyncOperation { poll = Poll };
        }

        // Runs on a worker thread; a failed exchange (no connection, timeout) gives code 0 and no body.
        async Task<(long code, byte[] body)> Send(byte[] upload)
        {
            try
            {
                var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0, MaxAutomaticRedirections = Math.Max(1, redirectLimit) };
                using (var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan })
                using (var message = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (upload != null) message.Content = new ByteArrayContent(upload);
                    foreach (var h in headers)
                        if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (HttpResponseMessage response = await client.SendAsync(message, cancel.Token))
                        return ((long)response.StatusCode, await response.Content.ReadAsByteArrayAsync(cancel.Token));
                }
            }
            catch (Exception) { return (0, null); }
        }

        /// <summary>
        /// responseCode and the download bytes are filled only when isDone is read after the task
        /// ends, so a request nobody polls keeps code 0 and no body; Unity fills them when the
        /// request completes.
        /// </summary>
        bool Poll()
        {
            if (finished) return true;
            if (task == null || !task.IsCompleted) return false;
            finished = true;
            responseCode = task.Result.code;
            if (downloadHandler != null) downloadHandler.bytes = task.Result.body;
            return true;
        }

        public void Dispose() { if (!finished) cancel.Cancel(); }
    }
}
