// Stand-in for the Unity engine's networking, which this machine lacks: real HTTP through HttpClient,
// with only the members that the kit calls. UNITY_STUB_SERVER (e.g. http://127.0.0.1:PORT) sends every
// request for another host to that address, same path and query, with the asked host in
// X-Forwarded-Host, and prints the URL that the code asked for.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture
        {
            get
            {
                Texture2D t = new Texture2D(0, 0);
                return t.LoadImage(data) ? t : null;
            }
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;

        public override bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest
    {
        private static readonly HttpClient client = new HttpClient();

        private readonly string url;
        private readonly string method;
        private HttpContent content;

        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        /// <summary>
        /// Stored but never read here, unlike Unity, where it turns HTTP/1.1 chunked transfer
        /// encoding on or off for the upload.
        /// </summary>
        public bool chunkedTransfer { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public static UnityWebRequest Post(string uri, WWWForm formData) =>
            new UnityWebRequest(uri, "POST") { content = new FormUrlEncodedContent(formData.fields) };

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields) =>
            new UnityWebRequest(uri, "POST") { content = new FormUrlEncodedContent(formFields) };

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Send() };

        /// <summary>
        /// Only the request body is disposed here and disposeDownloadHandlerOnDispose is ignored,
        /// unlike Unity, where Dispose also disposes the download handler when that flag is true.
        /// </summary>
        public void Dispose() => content?.Dispose();

        private async Task Send()
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url) { Content = content };
            string server = Environment.GetEnvironmentVariable("UNITY_STUB_SERVER");
            Uri asked = new Uri(url);
            if (!string.IsNullOrEmpty(server) && !asked.IsLoopback)
            {
                request.RequestUri = new Uri(new Uri(server), asked.PathAndQuery);
                request.Headers.Add("X-Forwarded-Host", asked.Host);
                Console.WriteLine("UnityWebRequest: " + method + " " + url + " (sent to " + server + ")");
            }
            try
            {
                HttpResponseMessage response = await client.SendAsync(request);
                responseCode = (long)response.StatusCode;
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                if (responseCode >= 400)
                {
                    isHttpError = true;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch (HttpRequestException e)
            {
                isNetworkError = true;
                error = e.Message;
            }
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }
}
