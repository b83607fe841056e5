using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DiscordApiStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DiscordBackup.Tests
{
    /// <summary>
    /// Run swaps Console.Out for the whole process, so tests in this collection must not run
    /// alongside each other or their captured output would mix.
    /// </summary>
    [CollectionDefinition("Console", DisableParallelization = true)]
    public class ConsoleCollection { }

    /// <summary>Backups against the API stand-in, started on a free loopback port with data made here.</summary>
    [Collection("Console")]
    public class BackupTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temp folder; several
        /// Run calls within one test share it and overwrite data.json.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Type follows Discord's channel numbering: 0 text, 2 voice, 4 category, 5 announcement. A
        /// null parent leaves the channel outside any category.
        /// </summary>
        private static JObject Channel(string id, string name, int type, string parent, int position) =>
            new JObject { ["id"] = id, ["name"] = name, ["type"] = type, ["parent_id"] = parent, ["position"] = position };

        /// <summary>
        /// Authors cycle by id modulo 3, so consecutive messages never share an author; every
        /// message has the same timestamp.
        /// </summary>
        private static JObject Message(int id, string content, JArray attachments = null) => new JObject
        {
            ["id"] = id.ToString(), ["timestamp"] = "2026-12-01T12:00:00+00:00", ["content"] = content,
            ["author"] = new JObject { ["id"] = (id % 3).ToString(), ["username"] = "user" + id % 3 },
            ["attachments"] = attachments ?? new JArray(),
        };

        /// <summary>A server with a category, a 150-message text channel with two attachments, an
        /// announcement channel outside the category, an excluded channel and a voice channel.</summary>
        private static JObject Server()
        {
            var big = new JArray(Enumerable.Range(1000, 150).Select(i => Message(i, "msg-" + i)));
            big.Add(Message(2000, "files", new JArray(
                new JObject { ["id"] = "900", ["filename"] = "p.png", ["url"] = "p.png", ["content_type"] = "image/png" },
                new JObject { ["id"] = "901", ["filename"] = "doc.txt", ["url"] = "doc.txt", ["content_type"] = "text/plain" })));
            return new JObject
            {
                ["token"] = "secret-token",
                ["guild"] = new JObject { ["id"] = "1", ["name"] = "Test Guild" },
                ["channels"] = new JArray(
                    Channel("10", "Cat", 4, null, 0), Channel("20", "big", 0, "10", 2), Channel("21", "news", 5, null, 1),
                    Channel("22", "Secret", 0, "10", 3), Channel("23", "vc", 2, "10", 4)),
                ["messages"] = new JObject { ["20"] = big, ["21"] = new JArray(Message(3000, "hello")), ["22"] = new JArray(Message(3001, "hidden")) },
            };
        }

        private (string Output, string Root) Run(JObject data, Action<Config> configure = null, int rateLimit = 0)
        {
            string dataPath = Path.Combine(_dir, "data.json");
            File.WriteAllText(dataPath, data.ToString());
            File.WriteAllBytes(Path.Combine(_dir, "p.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            File.WriteAllText(Path.Combine(_dir, "doc.txt"), "doc");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var config = new Config
            {
                BotToken = "secret-token", GuildId = "1", ExcludeChannelNames = { "secret" },
                OutputDirectory = Path.Combine(_dir, "backup"), ApiBaseUrl = "http://127.0.0.1:" + port + "/api/v10/",
            };
            // Applied after the defaults, so a test can override any of them, such as the token.
            configure?.Invoke(config);
            var output = new StringWriter();
            var console = Console.Out;
            // Restored in finally, so a backup that throws does not leave later tests writing into
            // this StringWriter.
            Console.SetOut(output);
            try
            {
                using (new ApiStub(dataPath, "http://127.0.0.1:" + port + "/", rateLimit))
                    new DiscordBackupper(config).RunAsync().GetAwaiter().GetResult();
            }
            finally { Console.SetOut(console); }
            // The expected folder is the output directory, then today's date, then the guild name
            // with its space turned into an underscore: Test Guild becomes Test_Guild.
            return (output.ToString(), Path.Combine(config.OutputDirectory, DateTime.Now.ToString("yyyy-MM-dd"), "Test_Guild"));
        }

        [Fact]
        public void BacksUpTextAndAnnouncementChannelsWithAttachments()
        {
            var (output, root) = Run(Server());

            // Only two channels count, because the category, the voice channel and the excluded
            // one are skipped. The 151 includes the attachment message.
            Assert.Contains("[1/2] #news ... 1 件 ✓", output);
            Assert.Contains("[2/2] #big ... 151 件 ✓", output);
            Assert.Contains("保存先: " + Path.GetFullPath(root), output);

            string index = File.ReadAllText(Path.Combine(root, "index.html"));
            Assert.True(index.IndexOf("<h2>（カテゴリなし）</h2>") < index.IndexOf("news.html"));
            Assert.True(index.IndexOf("news.html") < index.IndexOf("<h2>Cat</h2>"));
            Assert.True(index.IndexOf("<h2>Cat</h2>") < index.IndexOf("big.html"));
            Assert.DoesNotContain("Secret", index);
            Assert.DoesNotContain("vc", index);

            string page = File.ReadAllText(Path.Combine(root, "big.html"));
            var positions = Enumerable.Range(1000, 150).Select(i => page.IndexOf(">msg-" + i + "<")).ToList();
            Assert.DoesNotContain(-1, positions);
            Assert.Equal(positions.OrderBy(p => p), positions);
            // A downloaded file is named by attachment id plus the extension of its filename and
            // linked relative to the page. The non-image doc.txt is saved the same way.
            Assert.Contains("<img src=\"images/big/900.png\"", page);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(Path.Combine(root, "images", "big", "900.png")));
            Assert.Equal("doc", File.ReadAllText(Path.Combine(root, "images", "big", "901.txt")));
        }

        [Fact]
        public void MessageLimitStopsAfterItsPageAndImagesCanStayRemote()
        {
            var (output, root) = Run(Server(), c => { c.MaxMessagesPerChannel = 50; c.DownloadImages = false; });

            // Expects 100, not 50: the limit is checked only after a whole page is kept, and the
            // first page already holds 100 messages.
            Assert.Contains("#big ... 100 件 ✓", output);
            Assert.False(Directory.Exists(Path.Combine(root, "images")));
            // The newest message, with the attachments, is on the first page.
            Assert.Matches("<img src=\"http://127.0.0.1:\\d+/files/p.png\"", File.ReadAllText(Path.Combine(root, "big.html")));
        }

        [Fact]
        public void RateLimitIsWaitedOut()
        {
            // With rateLimit 2, a third API request within one second gets a 429 with a one-second
            // retry. The backup is expected to report this as a 1500 ms wait and still finish.
            var (output, root) = Run(Server(), rateLimit: 2);

            Assert.Contains("[待機 1500ms]", output);
            Assert.Contains("151 件 ✓", output);
            Assert.True(File.Exists(Path.Combine(root, "index.html")));
        }

        [Fact]
        public void FailuresAreReported()
        {
            var (output, root) = Run(Server(), c => c.BotToken = "wrong");
            Assert.Contains("[エラー] サーバー情報の取得に失敗しました。BotTokenとGuildIdを確認してください。", output);
            Assert.False(Directory.Exists(root));

            var data = Server();
            // An empty channel list is expected to count as a failure.
            data["channels"] = new JArray();
            Assert.Contains("[エラー] チャンネル一覧の取得に失敗しました。", Run(data).Output);

            data = Server();
            // The news message is fetched (1 件) but cannot be rendered, so news fails while big
            // still completes and news stays out of the index.
            data["messages"]["21"][0]["timestamp"] = "not a date";
            (output, root) = Run(data);
            Assert.Contains("#news ... 1 件 [失敗] ", output);
            Assert.Contains("#big ... 151 件 ✓", output);
            Assert.DoesNotContain("news", File.ReadAllText(Path.Combine(root, "index.html")));

            data = Server();
            // At 100 messages a page, the first page (2000 and 1149 down to 1051) succeeds and the
            // second answers 500. The whole channel then fails with no count and is left out of
            // the index.
            data["messages"]["20"][0]["error"] = 500; // the oldest message, on the second page
            (output, root) = Run(data);
            Assert.Contains("#big ... [失敗] メッセージの取得に失敗しました。", output);
            Assert.DoesNotContain("big.html", File.ReadAllText(Path.Combine(root, "index.html")));
        }
    }
}
