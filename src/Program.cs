using System;
using System.Text;

namespace DiscordBackup
{
    class Program
    {
        static void Main(string[] args)
        {
            // UTF-8 console output so the Japanese messages and non-ASCII channel names print
            // correctly.
            Console.OutputEncoding = Encoding.UTF8;
            Console.Title = "Discord Backup";
            Console.WriteLine("=== Discord チャンネルバックアップツール ===");
            Console.WriteLine();

            // config.json を読む
            var config = Config.Load("config.json");
            // Load returns null both when the file is missing and when it cannot be read or
            // parsed; only a missing file is replaced with the sample, a broken one is kept.
            if (config == null && System.IO.File.Exists("config.json"))
            {
                Console.WriteLine("[エラー] config.json を読み込めませんでした。書式を確認してください。");
                Console.ReadKey();
                return;
            }

            if (config == null)
            {
                Config.CreateSample("config.json");
                Console.WriteLine("config.json を作成しました。設定を入力して再実行してください。");
                Console.ReadKey();
                return;
            }

            if (string.IsNullOrWhiteSpace(config.BotToken))
            {
                Console.WriteLine("[エラー] config.json に BotToken が設定されていません。");
                Console.ReadKey();
                return;
            }

            if (string.IsNullOrWhiteSpace(config.GuildId))
            {
                Console.WriteLine("[エラー] config.json に GuildId が設定されていません。");
                Console.ReadKey();
                return;
            }

            var backupper = new DiscordBackupper(config);
            // Main is synchronous, so it blocks here until every channel has been processed.
            backupper.RunAsync().GetAwaiter().GetResult();

            Console.WriteLine();
            Console.WriteLine("完了しました。Enterキーで終了します。");
            Console.ReadLine();
        }
    }
}
