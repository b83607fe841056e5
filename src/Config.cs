/*
 * Holds the tool's settings, one property per JSON key, with initializers supplying defaults for
 * any key the file leaves out. Load turns the file into an instance, and CreateSample writes an
 * indented template with every key, including ApiBaseUrl at its default.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DiscordBackup
{
    class Config
    {
        [JsonProperty("BotToken")]
        public string BotToken { get; set; }

        [JsonProperty("GuildId")]
        public string GuildId { get; set; }

        [JsonProperty("ExcludeChannelNames")]
        public List<string> ExcludeChannelNames { get; set; } = new List<string>();

        [JsonProperty("OutputDirectory")]
        public string OutputDirectory { get; set; } = "backup";

        [JsonProperty("MaxMessagesPerChannel")]
        public int MaxMessagesPerChannel { get; set; } = 0; // 0=無制限

        [JsonProperty("DownloadImages")]
        public bool DownloadImages { get; set; } = true;

        [JsonProperty("ApiBaseUrl")]
        public string ApiBaseUrl { get; set; } = "https://discord.com/api/v10/";

        /// <summary>
        /// Returns null for a missing file and for any read or JSON error alike; callers check
        /// whether the file exists to tell the two apart.
        /// </summary>
        public static Config Load(string path)
        {
            if (!System.IO.File.Exists(path)) return null;
            try
            {
                string json = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                return JsonConvert.DeserializeObject<Config>(json);
            }
            catch { return null; }
        }

        public static void CreateSample(string path)
        {
            var sample = new Config
            {
                BotToken = "ここにBotトークンを貼り付け",
                GuildId = "ここにサーバーID（右クリック→IDをコピー）",
                ExcludeChannelNames = new List<string> { "除外チャンネル名1", "除外チャンネル名2" },
                OutputDirectory = "backup",
                MaxMessagesPerChannel = 0,
                DownloadImages = true
            };
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(sample, Formatting.Indented),
                System.Text.Encoding.UTF8);
        }
    }
}
