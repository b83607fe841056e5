/*
 * Checks how HtmlExporter renders a channel page and the index. Export deserializes a fixed
 * four-message list into DiscordMessage objects, writes it to a fresh temp file for a channel in
 * category Cat, and returns the HTML. The page test uses it to check grouping, date dividers,
 * reply previews, embeds, attachments, the edited mark, and the escaping and linking of message
 * text. The index test checks that channels are grouped under categories in the order each
 * category first appears.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace DiscordBackup.Tests
{
    public class HtmlExporterTests
    {
        /// <summary>
        /// Message 2 is alice again a minute later, and message 3 has no author. Message 4 comes a
        /// day later and replies to message 2. REPLACE becomes 100 r's, so the reply preview has to
        /// be cut.
        /// </summary>
        private static readonly string Messages = """
        [
          { "id": "1", "timestamp": "2026-12-01T12:00:00+00:00", "author": { "id": "7", "username": "alice" },
            "content": "<script>x</script> **bold** *it* `code`\nsee https://google.com/lgt?a=1&b=2\n<https://example.org/t>" },
          { "id": "2", "timestamp": "2026-12-01T12:01:00+00:00", "author": { "id": "7", "username": "alice" },
            "content": "follow-up", "edited_timestamp": "2026-12-01T12:02:00+00:00",
            "attachments": [ { "id": "900", "filename": "p.png", "url": "https://cdn.test/p.png", "content_type": "image/png" },
                             { "id": "901", "filename": "doc.txt", "url": "https://cdn.test/doc.txt", "content_type": "text/plain", "size": 1536 } ] },
          { "id": "3", "timestamp": "2026-12-01T12:03:00+00:00", "content": "ghost" },
          { "id": "4", "timestamp": "2026-12-02T12:00:00+00:00", "author": { "id": "8", "username": "bob", "global_name": "Bob" },
            "content": "reply", "referenced_message": { "id": "2", "author": { "id": "7", "username": "alice" }, "content": "REPLACE" },
            "embeds": [ { "title": "T", "description": "D", "color": 16711680, "author": { "name": "EA" }, "footer": { "text": "F" } } ] }
        ]
        """.Replace("REPLACE", new string('r', 100));

        /// <summary>
        /// A null relImgFolder keeps attachment urls remote, and ParentId 4 finds Cat in the
        /// category map.
        /// </summary>
        private static string Export(string relImgFolder)
        {
            var messages = JsonConvert.DeserializeObject<List<DiscordMessage>>(Messages);
            var channel = new DiscordChannel { Id = "5", Name = "general", ParentId = "4", Topic = "topic" };
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "general.html");
            HtmlExporter.Export(channel, messages, path, relImgFolder, "Guild", new Dictionary<string, string> { { "4", "Cat" } });
            return File.ReadAllText(path);
        }

        [Fact]
        public void ChannelPageRendersMessages()
        {
            string html = Export("images/general");

            Assert.Contains("<span class=\"category\">Cat</span>", html);
            Assert.Contains("<p class=\"topic\">topic</p>", html);
            // Two dividers: one before the 1 December messages and one before message 4 on 2
            // December.
            Assert.Equal(2, Regex.Matches(html, "class=\"date-divider\"").Count);
            Assert.Contains("2026年12月2日", html);
            // Only message 2 is grouped, being the same author as message 1 a minute later;
            // message 4 has a new author.
            Assert.Single(Regex.Matches(html, "class=\"message grouped\""));
            // The reply preview keeps 80 of the 100 r's and adds an ellipsis.
            Assert.Contains("<b>alice</b>: " + new string('r', 80) + "…</div>", html);
            Assert.Contains("<img src=\"images/general/900.png\"", html);
            // 1536 bytes shows as 1.5 KB (1536 / 1024), and a non-image attachment links to its
            // original url.
            Assert.Contains("<a href=\"https://cdn.test/doc.txt\">doc.txt</a> (1.5 KB)", html);
            // Embed color 16711680 is 0xFF0000.
            Assert.Contains("border-left-color:#FF0000", html);
            Assert.Contains("<div class=\"embed-author\">EA</div>", html);
            Assert.Single(Regex.Matches(html, "\\(編集済み\\)"));
            // A message without an author is left out.
            Assert.DoesNotContain("ghost", html);
            // Text is HTML-escaped before markdown is applied, so the script tag shows as text
            // while **, * and backticks become tags, and the newline becomes br.
            Assert.Contains("&lt;script&gt;x&lt;/script&gt; <b>bold</b> <i>it</i> <code>code</code><br>", html);
            Assert.Contains("see <a href=\"https://google.com/lgt?a=1&amp;b=2\" target=\"_blank\" rel=\"noopener\">https://google.com/lgt?a=1&amp;b=2</a><br>", html);
            // The angle brackets around a url are escaped and kept outside the link.
            Assert.Contains("&lt;<a href=\"https://example.org/t\" target=\"_blank\" rel=\"noopener\">https://example.org/t</a>&gt;", html);

            Assert.Contains("<img src=\"https://cdn.test/p.png\"", Export(null));
        }

        [Fact]
        public void IndexGroupsChannelsByCategoryInFirstSeenOrder()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "index.html");
            HtmlExporter.ExportIndex("Guild", "2026-12-13", new List<(string, string, string)>
            {
                ("B", "b1", "b1.html"), ("A", "a1", "a1.html"), ("B", "b2", "b2.html"),
            }, path);
            string html = File.ReadAllText(path);

            Assert.Contains("チャンネル数: 3", html);
            // B comes first because it is seen first, although A sorts before it. b2 joins B even
            // though a1 lies between b1 and b2 in the input.
            int[] order = { html.IndexOf("<h2>B</h2>"), html.IndexOf("<a href=\"b1.html\">#b1</a>"), html.IndexOf("<a href=\"b2.html\">#b2</a>"),
                            html.IndexOf("<h2>A</h2>"), html.IndexOf("<a href=\"a1.html\">#a1</a>") };
            // Only the first position is checked for -1, because any later one that is missing
            // would be -1 and break the ascending order.
            Assert.True(order[0] >= 0);
            Assert.Equal(order, order.OrderBy(i => i));
        }
    }
}
