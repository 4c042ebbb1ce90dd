// Stand-in for the Unity engine's UnityWebRequest (UnityEngine.Networking), sent through HttpClient: only the members the game calls.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient s_http = new HttpClient();
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private string _body;
        private string _contentType;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, "POST") { _body = postData, _contentType = contentType };

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(SendAsync());

        private async Task SendAsync()
        {
            using var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (_body != null)
                message.Content = new StringContent(_body, Encoding.UTF8, _contentType);
            // HttpClient keeps some headers, such as Content-Type, on the content and not on the
            // request, so those names are refused here and dropped without any error; Unity's
            // request sends whatever SetRequestHeader was given.
            foreach (var header in _headers)
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            try
            {
                using var response = await s_http.SendAsync(message).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                downloadHandler.text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (!response.IsSuccessStatusCode)
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
            }
            catch (HttpRequestException e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly Task _task;
        internal UnityWebRequestAsyncOperation(Task task) { _task = task; }
        // `await request.SendWebRequest()` resumes on the awaiting thread's context, as Unity's does on the main thread.
        public TaskAwaiter GetAwaiter() => _task.GetAwaiter();
    }

    public class DownloadHandler : IDisposable
    {
        public string text { get; internal set; }
        public void Dispose() { }
    }
}
