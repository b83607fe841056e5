/*
 * Checks config loading and the startup errors. The first test shows that Config.Load gives null
 * for a missing or malformed file, and that the sample written by CreateSample loads back with its
 * placeholders and defaults. The theory starts the built DiscordBackup.dll as a separate process
 * in a folder holding only a bad config.json. It expects the error line, no server request and an
 * untouched config file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DiscordBackup.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void FirstStartWritesASampleThatLoadsBack()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string path = Path.Combine(dir, "config.json");
            // A missing file and a cut-off JSON both load as null.
            Assert.Null(Config.Load(path));
            File.WriteAllText(path, "{ \"BotToken\": ");
            Assert.Null(Config.Load(path));

            Config.CreateSample(path);
            var config = Config.Load(path);
            Assert.Equal("ここにBotトークンを貼り付け", config.BotToken);
            Assert.Equal("ここにサーバーID（右クリック→IDをコピー）", config.GuildId);
            Assert.Equal(new[] { "除外チャンネル名1", "除外チャンネル名2" }, config.ExcludeChannelNames);
            Assert.Equal("backup", config.OutputDirectory);
            Assert.True(config.DownloadImages);
            Assert.Equal(0, config.MaxMessagesPerChannel);
        }

        /// <summary>
        /// A token of only a space counts as missing, just as an empty GuildId does.
        /// </summary>
        [Theory]
        [InlineData("{ \"BotToken\": \" \", \"GuildId\": \"1\" }", "[エラー] config.json に BotToken が設定されていません。")]
        [InlineData("{ \"BotToken\": \"t\", \"GuildId\": \"\" }", "[エラー] config.json に GuildId が設定されていません。")]
        [InlineData("{ \"BotToken\": \"t\", \"GuildId\": \"1\",", "[エラー] config.json を読み込めませんでした。書式を確認してください。")]
        public void BrokenOrBlankConfigStopsBeforeAnyRequest(string json, string error)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "config.json"), json);
            // Input is redirected, so the wait for a key ends the program instead of blocking.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "DiscordBackup.dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Standard output is read to its end before waiting, so a full output pipe cannot keep
            // the child from exiting.
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Contains(error, output);
            Assert.DoesNotContain("サーバー情報を取得中", output);
            // The bad file must not be replaced by the sample.
            Assert.Equal(json, File.ReadAllText(Path.Combine(dir, "config.json")));
        }
    }
}
