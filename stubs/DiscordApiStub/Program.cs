// Stand-in for Discord's REST API, so DiscordBackup can run and be tested on this machine.
// It serves, from a JSON data file, only what the backup calls: the server, its channels, a
// channel's messages paged with limit/before, and the attachment files lying beside the data file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace DiscordApiStub
{
    /// <summary>
    /// Unlike Discord, whose 429 body also carries a global flag, this stub counts every API
    /// request in one shared one-second window and always asks for a wait of exactly one second.
    /// </summary>
    class ApiStub : IDisposable
    {
        private readonly JsonObject _data;
        private readonly string _folder;
        private readonly int _rateLimit;
        private readonly Queue<DateTime> _recent = new Queue<DateTime>();
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Data file: { "token", "guild": {id, name, icon}, "channels": [...], "messages": {
        /// channelId: [...] } }. An attachment url without a scheme names a file beside the data
        /// file and is served from this stand-in. A message with "error": status makes the page
        /// that would hold it answer with that status. rateLimit above zero answers 429 past that
        /// many API requests within one second.
        /// </summary>
        public ApiStub(string dataPath, string prefix, int rateLimit)
        {
            _data = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
            _folder = Path.GetDirectoryName(Path.GetFullPath(dataPath));
            _rateLimit = rateLimit;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; } // stopped
                try { Handle(ctx); }
                catch (Exception ex) { Write(ctx.Response, 500, ex.Message); }
                ctx.Response.Close();
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            string[] parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            if (parts.Length == 2 && parts[0] == "files")
            {
                string file = Path.Combine(_folder, Path.GetFileName(parts[1]));
                if (!File.Exists(file)) { Write(res, 404, "{\"message\": \"Unknown File\"}"); return; }
                byte[] bytes = File.ReadAllBytes(file);
                res.OutputStream.Write(bytes, 0, bytes.Length);
                return;
            }
            if (parts.Length < 4 || parts[0] != "api" || parts[1] != "v10") { Write(res, 404, "{\"message\": \"404: Not Found\"}"); return; }

            if (ctx.Request.Headers["Authorization"] != "Bot " + (string)_data["token"])
            {
                Write(res, 401, "{\"message\": \"401: Unauthorized\"}");
                return;
            }
            if (_rateLimit > 0)
            {
                var now = DateTime.UtcNow;
                while (_recent.Count > 0 && now - _recent.Peek() >= TimeSpan.FromSeconds(1)) _recent.Dequeue();
                if (_recent.Count >= _rateLimit)
                {
                    res.AddHeader("Retry-After", "1");
                    Write(res, 429, "{\"message\": \"You are being rate limited.\", \"retry_after\": 1}");
                    return;
                }
                _recent.Enqueue(now);
            }

            var guild = _data["guild"];
            var channels = _data["channels"].AsArray();
            bool isGuild = parts[2] == "guilds" && parts[3] == (string)guild["id"];
            // Any route not matched below gets code 10003 in this stub, even for an unknown guild;
            // Discord uses 10003 for an unknown channel and 10004 for an unknown guild.
            if (isGuild && parts.Length == 4)
                Write(res, 200, guild.ToJsonString());
            else if (isGuild && parts.Length == 5 && parts[4] == "channels")
                Write(res, 200, channels.ToJsonString());
            else if (parts[2] == "channels" && parts.Length == 5 && parts[4] == "messages" && channels.Any(c => (string)c["id"] == parts[3]))
            {
                var query = ctx.Request.QueryString;
                int limit = Math.Min(int.Parse(query["limit"] ?? "50"), 100);
                ulong before = query["before"] != null ? ulong.Parse(query["before"]) : ulong.MaxValue;
                var all = _data["messages"]?[parts[3]]?.AsArray() ?? new JsonArray();
                var page = new JsonArray(all
                    .Where(m => ulong.Parse((string)m["id"]) < before)
                    .OrderByDescending(m => ulong.Parse((string)m["id"]))
                    .Take(limit)
                    .Select(m => m.DeepClone())
                    .ToArray());
                var failing = page.FirstOrDefault(m => m["error"] != null);
                if (failing != null) { Write(res, (int)failing["error"], "{\"message\": \"Server Error\"}"); return; }
                string self = ctx.Request.Url.GetLeftPart(UriPartial.Authority) + "/files/";
                foreach (var att in page.SelectMany(m => m["attachments"]?.AsArray() ?? new JsonArray()))
                    if (!((string)att["url"]).Contains("://")) att["url"] = self + (string)att["url"];
                Write(res, 200, page.ToJsonString());
            }
            else
                Write(res, 404, "{\"message\": \"Unknown Guild or Channel\", \"code\": 10003}");
        }

        private static void Write(HttpListenerResponse res, int status, string json)
        {
            res.StatusCode = status;
            res.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => _listener.Close();
    }

    class Program
    {
        // DiscordApiStub <data.json> [--listen http://127.0.0.1:5080/] [--rate-limit N]
        static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:5080/";
            int rateLimit = 0;
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--listen") prefix = args[i + 1];
                else if (args[i] == "--rate-limit") rateLimit = int.Parse(args[i + 1]);
            }
            using (new ApiStub(args[0], prefix, rateLimit))
            {
                Console.WriteLine("Discord API stand-in: " + prefix + "api/v10/ (Ctrl+C to stop)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
