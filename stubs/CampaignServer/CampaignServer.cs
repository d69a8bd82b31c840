// Stand-in for the kit's campaign, media and tracking server (an ad service these machines cannot
// reach), on a loopback port: campaigns from campaigns.json by appId, files from media/, and the
// tracking posts. It prints each request it takes and keeps the lines in Requests.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

public sealed class CampaignServer : IDisposable
{
    private static readonly string folder = AppContext.BaseDirectory;
    private readonly HttpListener listener = new HttpListener();
    private readonly List<string> requests = new List<string>();

    public string Url { get; }

    /// <summary>What it took so far, a line a request: method, asked host and path, then the form.</summary>
    public string[] Requests { get { lock (requests) return requests.ToArray(); } }

    private CampaignServer(int port)
    {
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        listener.BeginGetContext(OnRequest, null);
    }

    /// <summary>Starts the server on a free loopback port.</summary>
    public static CampaignServer Start()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new CampaignServer(port);
    }

    private void OnRequest(IAsyncResult result)
    {
        HttpListenerContext context;
        try
        {
            context = listener.EndGetContext(result);
            listener.BeginGetContext(OnRequest, null);
        }
        catch (Exception) // stopped
        {
            return;
        }
        HttpListenerRequest request = context.Request;
        string body = new StreamReader(request.InputStream).ReadToEnd();
        NameValueCollection form = HttpUtility.ParseQueryString(body);
        string path = request.Url.AbsolutePath;
        string line = request.HttpMethod + " " + (request.Headers["X-Forwarded-Host"] ?? request.Url.Authority) + path
            + string.Concat(form.AllKeys.Select(key => " " + key + "=" + form[key]));
        lock (requests)
            requests.Add(line);
        Console.WriteLine("CampaignServer: " + line);

        int status = 200;
        byte[] answer = Array.Empty<byte>();
        if (request.HttpMethod == "POST" && path.EndsWith("/campaigns/placements"))
        {
            JsonNode campaigns = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "campaigns.json")));
            if (!int.TryParse(form["appId"], out int appId))
                status = 400;
            else if (campaigns[appId.ToString()] is JsonNode results)
                answer = Encoding.UTF8.GetBytes(new JsonObject { ["success"] = true, ["results"] = results.DeepClone() }.ToJsonString());
            else
                answer = Encoding.UTF8.GetBytes("{\"success\":false}");
        }
        else if (request.HttpMethod == "GET" && path.Contains("/media/"))
        {
            string file = Path.Combine(folder, "media", Path.GetFileName(path));
            if (File.Exists(file))
                answer = File.ReadAllBytes(file);
            else
                status = 404;
        }
        else if (!(request.HttpMethod == "POST" && path.Contains("/track/")))
        {
            status = 404;
        }
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(answer);
        context.Response.Close();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
