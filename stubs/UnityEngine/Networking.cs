// Stand-in for the Unity engine's web requests: real HTTP through the framework's HttpClient.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text
        {
            get
            {
                return data == null ? null : Encoding.UTF8.GetString(data);
            }
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly Task download;

        internal UnityWebRequestAsyncOperation(Task download)
        {
            this.download = download;
        }

        public override bool isDone
        {
            get
            {
                return download.IsCompleted;
            }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        private static readonly HttpClient client = new HttpClient();
        private readonly string url;
        private UnityWebRequestAsyncOperation operation;

        public DownloadHandler downloadHandler { get; set; } = new DownloadHandlerBuffer();
        public Result result { get; private set; }
        public string error { get; private set; }
        public float downloadProgress { get; private set; }

        public bool isDone
        {
            get
            {
                return operation != null && operation.isDone;
            }
        }

        private UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation(Task.Run(Download));
            return operation;
        }

        private async Task Download()
        {
            try
            {
                using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                    result = Result.ProtocolError;
                    return;
                }
                long length = response.Content.Headers.ContentLength ?? 0;
                using Stream stream = await response.Content.ReadAsStreamAsync();
                MemoryStream received = new MemoryStream();
                byte[] buffer = new byte[81920];
                int count;
                while ((count = await stream.ReadAsync(buffer)) > 0)
                {
                    received.Write(buffer, 0, count);
                    downloadProgress = length > 0 ? (float)received.Length / length : 0f;
                }
                downloadHandler.data = received.ToArray();
                downloadProgress = 1f;
                result = Result.Success;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, where it releases the request's
        /// resources; here a download already started keeps running on its task.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
