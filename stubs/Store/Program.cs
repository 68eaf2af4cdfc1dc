// Stands in for the store's web API: serves one game's builds on 127.0.0.1 from a folder laid out as
// CHANNEL/VERSION/, answering the requests the launcher makes from what the folder holds at the time.
// Usage: dotnet run --project stubs/Store -- PORT API_KEY BUILDS
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using var store = new Store(int.Parse(args[0]), args[1], args[2]);
store.Start();
Console.WriteLine($"Store serving {args[2]} at http://127.0.0.1:{args[0]}/api/1");
Thread.Sleep(Timeout.Infinite);

public class Store : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly string apiKey;
    readonly string builds;
    // An upload's id is its channel's place in this list, from 1.
    readonly List<string> channels = new List<string>();

    public Store(int port, string apiKey, string builds)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        this.apiKey = apiKey;
        this.builds = builds;
    }

    public void Start()
    {
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => Answer(context));
            }
        });
    }

    public void Dispose()
    {
        listener.Close();
    }

    void Answer(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
        response.StatusCode = 404;
        try
        {
            if (context.Request.Url.AbsolutePath == "/api/1/x/wharf/latest")
            {
                string build = LatestBuild(context.Request.QueryString["channel_name"]);
                if (build != null)
                {
                    SendJson(response, new { latest = Path.GetFileName(build) });
                }
            }
            else if (path.Length == 6 && path[0] == "api" && path[1] == "1" && path[2] != apiKey)
            {
                response.StatusCode = 403;
            }
            else if (path.Length == 6 && path[3] == "game" && path[5] == "uploads")
            {
                SendJson(response, new
                {
                    uploads = Directory.GetDirectories(builds).Select(Path.GetFileName)
                        .Select(c => new { channel_name = c, build = new { upload_id = UploadId(c) } })
                });
            }
            else if (path.Length == 6 && path[3] == "upload" && path[5] == "download" && Channel(path[4]) != null)
            {
                SendJson(response, new { url = $"http://{context.Request.Url.Authority}/builds/{path[4]}.zip" });
            }
            else if (path.Length == 2 && path[0] == "builds" && LatestBuild(Channel(Path.GetFileNameWithoutExtension(path[1]))) is string build)
            {
                using var zip = new MemoryStream();
                ZipFile.CreateFromDirectory(build, zip);
                Send(response, "application/zip", zip.ToArray());
            }
        }
        finally
        {
            response.Close();
        }
    }

    // The folder of the channel's highest version, or null when it has none.
    string LatestBuild(string channel)
    {
        string folder = Path.Combine(builds, channel ?? "");
        if (channel == null || !Directory.Exists(folder))
        {
            return null;
        }
        return Directory.GetDirectories(folder).Where(d => long.TryParse(Path.GetFileName(d), out _))
            .MaxBy(d => long.Parse(Path.GetFileName(d)));
    }

    int UploadId(string channel)
    {
        lock (channels)
        {
            if (!channels.Contains(channel))
            {
                channels.Add(channel);
            }
            return channels.IndexOf(channel) + 1;
        }
    }

    string Channel(string uploadId)
    {
        lock (channels)
        {
            return int.TryParse(uploadId, out int id) && id >= 1 && id <= channels.Count ? channels[id - 1] : null;
        }
    }

    static void SendJson(HttpListenerResponse response, object value)
    {
        Send(response, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
    }

    static void Send(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.StatusCode = 200;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
}
