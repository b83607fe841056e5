/*
 * Backs up the text channels of one Discord server as HTML files under a dated folder. RunAsync
 * fetches the server and its channel list, keeps channels of type 0 or 5 not named in the
 * exclusion list in position order, and for each one pages the history through FetchAllMessages,
 * optionally saves attachments, and passes the messages to HtmlExporter. Entries collected during
 * the loop feed a single index page written last. Every API read goes through GetAsync, which
 * shares one HttpClient holding the bot token and waits out rate limits. A channel that throws is
 * reported and skipped, so the remaining ones still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiscordBackup
{
    class DiscordBackupper
    {
        private readonly Config _config;
        private readonly HttpClient _http;
        /// <summary>
        /// Set once at construction, so a run that passes midnight still writes into the folder of
        /// its start day.
        /// </summary>
        private readonly string _dateFolder;
        private int _requestCount;

        // テキストチャンネルのタイプ（0=テキスト, 5=お知らせ）
        private static readonly HashSet<int> TextChannelTypes = new HashSet<int> { 0, 5 };

        public DiscordBackupper(Config config)
        {
            _config = config;
            _http = new HttpClient();
            // Every request from this client carries the bot token in Discord's "Bot <token>"
            // form.
            _http.DefaultRequestHeaders.Add("Authorization", "Bot " + config.BotToken);
            _http.DefaultRequestHeaders.Add("User-Agent", "DiscordBot (backup-tool, 1.0)");
            _dateFolder = DateTime.Now.ToString("yyyy-MM-dd");
        }

        public async Task RunAsync()
        {
            // ① サーバー情報を取得
            Console.WriteLine("サーバー情報を取得中...");
            var guild = await GetAsync<DiscordGuild>("guilds/" + _config.GuildId);
            if (guild == null) { Console.WriteLine("[エラー] サーバー情報の取得に失敗しました。BotTokenとGuildIdを確認してください。"); return; }
            Console.WriteLine("サーバー: " + guild.Name);

            // ② チャンネル一覧を取得
            var allChannels = await GetAsync<List<DiscordChannel>>("guilds/" + _config.GuildId + "/channels");
            if (allChannels == null || allChannels.Count == 0) { Console.WriteLine("[エラー] チャンネル一覧の取得に失敗しました。"); return; }

            // The set drops names that differ only in case, so ["General", "general"] counts as
            // one exclusion in the summary line.
            var excludeSet = new HashSet<string>(_config.ExcludeChannelNames, StringComparer.OrdinalIgnoreCase);
            var targets = allChannels
                .Where(c => TextChannelTypes.Contains(c.Type))
                .Where(c => !excludeSet.Contains(c.Name))
                .OrderBy(c => c.Position)
                .ToList();

            Console.WriteLine(string.Format("バックアップ対象: {0} チャンネル（除外: {1} チャンネル）", targets.Count, excludeSet.Count));
            Console.WriteLine();

            // ③ 出力フォルダ作成
            string outputRoot = Path.Combine(_config.OutputDirectory, _dateFolder, SanitizeName(guild.Name));
            Directory.CreateDirectory(outputRoot);

            // Category channels (type 4) keyed by id; passed to the exporter and used below to
            // label each channel's index entry.
            var categoryMap = allChannels.Where(c => c.Type == 4).ToDictionary(c => c.Id, c => c.Name);
            var indexEntries = new List<(string Category, string ChannelName, string FileName)>();

            // ④ チャンネルごとにバックアップ
            for (int i = 0; i < targets.Count; i++)
            {
                var ch = targets[i];
                Console.Write(string.Format("[{0}/{1}] #{2} ... ", i + 1, targets.Count, ch.Name));
                try
                {
                    var messages = await FetchAllMessages(ch.Id);
                    Console.Write(string.Format("{0} 件 ", messages.Count));

                    string imgFolder = null;
                    if (_config.DownloadImages)
                    {
                        imgFolder = Path.Combine(outputRoot, "images", SanitizeName(ch.Name));
                        await DownloadAttachments(messages, imgFolder);
                    }

                    string htmlPath = Path.Combine(outputRoot, SanitizeName(ch.Name) + ".html");
                    // Relative to outputRoot, the folder the HTML file is written to, and matching
                    // where DownloadAttachments saved the files.
                    string relImgFolder = _config.DownloadImages ? "images/" + SanitizeName(ch.Name) : null;
                    HtmlExporter.Export(ch, messages, htmlPath, relImgFolder, guild.Name, categoryMap);

                    // Channels without a parent, or whose parent is not among the category
                    // channels, are grouped under the fixed no-category label.
                    string category = ch.ParentId != null && categoryMap.ContainsKey(ch.ParentId) ? categoryMap[ch.ParentId] : "（カテゴリなし）";
                    indexEntries.Add((category, ch.Name, SanitizeName(ch.Name) + ".html"));

                    Console.WriteLine("✓");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[失敗] " + ex.Message);
                }
            }

            // Written after the loop, so it lists only the channels whose export finished without
            // throwing.
            HtmlExporter.ExportIndex(guild.Name, _dateFolder, indexEntries, Path.Combine(outputRoot, "index.html"));

            Console.WriteLine();
            Console.WriteLine("保存先: " + Path.GetFullPath(outputRoot));
        }

        private async Task<List<DiscordMessage>> FetchAllMessages(string channelId)
        {
            var all = new List<DiscordMessage>();
            string before = null;

            while (true)
            {
                string url = "channels/" + channelId + "/messages?limit=100";
                // Pages arrive newest first, so passing the oldest id seen so far walks backwards
                // through history 100 messages at a time.
                if (before != null) url += "&before=" + before;

                var batch = await GetAsync<List<DiscordMessage>>(url);
                // An empty page marks the end of history. A failed request fails the channel, so an
                // incomplete history is not saved as a finished one.
                if (batch == null) throw new Exception("メッセージの取得に失敗しました。");
                if (batch.Count == 0) break;

                all.AddRange(batch);
                before = batch.Last().Id;

                if (_config.MaxMessagesPerChannel > 0 && all.Count >= _config.MaxMessagesPerChannel)
                    break;

                // レート制限対策
                if (all.Count % 500 == 0)
                    Thread.Sleep(1000);
                else
                    Thread.Sleep(200);
            }

            all.Reverse(); // 古い順に並び替え
            return all;
        }

        private async Task DownloadAttachments(List<DiscordMessage> messages, string imgFolder)
        {
            // Attachments from every message, minus those without a URL; with none, no folder is
            // created.
            var attachments = messages.SelectMany(m => m.Attachments).Where(a => a.Url != null).ToList();
            if (attachments.Count == 0) return;

            Directory.CreateDirectory(imgFolder);
            using (var client = new System.Net.WebClient())
            {
                foreach (var att in attachments)
                {
                    try
                    {
                        // GetExtension gives an empty string for a name without an extension,
                        // leaving the bare id as the file name.
                        string ext = Path.GetExtension(att.Filename) ?? "";
                        string safeName = att.Id + ext;
                        string dest = Path.Combine(imgFolder, safeName);
                        // An existing file is left alone, so a second run on the same day skips
                        // what it already saved.
                        if (!File.Exists(dest))
                            client.DownloadFile(att.Url, dest);
                    }
                    catch { /* ダウンロード失敗はスキップ */ }
                }
            }
        }

        private async Task<T> GetAsync<T>(string endpoint)
        {
            _requestCount++;
            string url = _config.ApiBaseUrl + endpoint;

            // Only a 429 response loops; five of them in a row end the loop and return the type's
            // default.
            for (int retry = 0; retry < 5; retry++)
            {
                var response = await _http.GetAsync(url);

                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests) // Rate limit
                {
                    int wait = 1000;
                    if (response.Headers.TryGetValues("Retry-After", out var vals))
                    {
                        double sec;
                        // Retry-After is read as seconds plus a 500 ms margin, so "1.5" waits 2000
                        // ms; a missing or unparsable header waits 1000 ms.
                        if (double.TryParse(vals.First(), out sec)) wait = (int)(sec * 1000) + 500;
                    }
                    Console.Write(string.Format("[待機 {0}ms] ", wait));
                    Thread.Sleep(wait);
                    continue;
                }

                // Any other failure status returns the default, null for the list and object types
                // used here, which callers treat as failure.
                if (!response.IsSuccessStatusCode) return default(T);

                string json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(json);
            }

            return default(T);
        }

        /// <summary>
        /// Replaces the platform's invalid file name characters and spaces with underscores, so
        /// "a/b c" becomes "a_b_c".
        /// </summary>
        private static string SanitizeName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Replace(' ', '_');
        }
    }
}
