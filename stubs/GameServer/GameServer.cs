// A plain stand-in of the game's server, which is not part of this project and is not rebuilt.
// It lets WebServices run on this machine: it answers the ping page, every Api page (login,
// logout, an unpaid shop, and otherwise the parameters it got), and keeps a blob store, all in
// memory. Every request it gets is kept in Requests, for the calls that report nothing.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class GameServer
{
    /// <summary>
    /// "METHOD /path" then each parameter as a "name=value" line, one entry a request.
    /// </summary>
    public static readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

    static readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();

    static readonly ConcurrentDictionary<string, Blob> blobs = new ConcurrentDictionary<string, Blob>();

    class Blob
    {
        public byte[] Data;
        public DateTimeOffset Time;
        public string Md5;
    }

    /// <summary>
    /// Starts listening at url ("https://127.0.0.1:0" takes a free port; the app's Urls tell it).
    /// </summary>
    public static WebApplication Start(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);

        app.MapGet("/pingme.html", () => "pong");
        app.Map("/Api/{page}.aspx", Page);
        app.Map("/{container}/{blob}", BlobStore);

        app.Start();
        return app;
    }

    static async Task<string> Parameters(HttpRequest request)
    {
        var all = request.Query.ToList();
        if (request.HasFormContentType)
            all.AddRange(await request.ReadFormAsync());

        string lines = string.Concat(all.Select(p => "\n" + p.Key + "=" + p.Value));
        Requests.Enqueue(request.Method + " " + request.Path + lines);
        return lines;
    }

    static async Task<string> Page(HttpRequest request)
    {
        string lines = await Parameters(request);
        string get(string name) => request.HasFormContentType && request.Form.ContainsKey(name) ? request.Form[name] : request.Query[name];

        switch (get("intent"))
        {
            case "login2":
                string username = get("username");
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(get("password")))
                    return "Error: username and password are required";
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = true;
                return string.Format("Success Dname:{0} Token:{1} ValidTill:{2} ", username, token,
                                     DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
            case "logout":
                tokens.TryRemove(get("token") ?? "", out _);
                return "Success";
            case "purchase":
                return string.Format("Error: no doomstones to buy {0} for {1}", get("item"), get("cost"));
            default:
                return "Success" + lines;
        }
    }

    static async Task BlobStore(HttpContext context, string container, string blob)
    {
        var request = context.Request;
        var response = context.Response;
        await Parameters(request);
        if (!tokens.ContainsKey(request.Query["token"].ToString()))
        {
            response.StatusCode = 401;
            return;
        }

        string key = container + "/" + blob;
        if (request.Method == "PUT")
        {
            var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            byte[] data = body.ToArray();
            blobs[key] = new Blob { Data = data, Time = DateTimeOffset.UtcNow, Md5 = Convert.ToBase64String(MD5.HashData(data)) };
            response.StatusCode = 201;
        }
        else if (!blobs.TryGetValue(key, out Blob found))
            response.StatusCode = 404;
        else if (request.Method == "DELETE")
            blobs.TryRemove(key, out _);
        else
        {
            response.Headers.LastModified = found.Time.ToString("R");
            response.Headers.ContentMD5 = found.Md5;
            response.ContentLength = found.Data.Length;
            if (request.Method == "GET")
                await response.Body.WriteAsync(found.Data);
        }
    }
}
