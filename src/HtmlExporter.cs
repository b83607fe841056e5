/*
 * Renders one chat channel's messages into a single self-contained HTML page, and builds an index
 * page that links those pages under category headings. Export walks the messages in list order and
 * tracks the previous date and the previous author. From these it emits date dividers and folds
 * consecutive messages from one author into rows without a header. Each message's reply preview,
 * text, attachments, embeds and edited marker go into one StringBuilder, which is written to disk
 * at the end. Message and embed text pass through FormatContent, and every other inserted value
 * passes through HtmlEncode. Each channel page's back link points to index.html, so it resolves
 * only if ExportIndex writes under that name in the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace DiscordBackup
{
    static class HtmlExporter
    {
        /// <summary>
        /// Writes one channel page to outputPath and overwrites any existing file. Dividers and
        /// grouping compare each message only with the one rendered before it. relImgFolder may be
        /// null, and then image attachments point at their remote URLs.
        /// </summary>
        public static void Export(DiscordChannel channel, List<DiscordMessage> messages, string outputPath, string relImgFolder, string guildName, Dictionary<string, string> categoryMap)
        {
            // The label comes from categoryMap, keyed by the channel's parent id. A channel with
            // no parent, or with an unmapped parent, gets an empty name, and that suppresses the
            // category span below.
            string categoryName = channel.ParentId != null && categoryMap.ContainsKey(channel.ParentId) ? categoryMap[channel.ParentId] : "";

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"ja\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"UTF-8\">");
            sb.AppendLine("<title>#" + HtmlEncode(channel.Name) + " - " + HtmlEncode(guildName) + "</title>");
            sb.AppendLine("<style>");
            sb.AppendLine(GetCss());
            sb.AppendLine("</style>");
            sb.AppendLine("</head><body>");

            sb.AppendLine("<div class=\"header\">");
            sb.AppendLine("  <a href=\"index.html\" class=\"back\">← 一覧に戻る</a>");
            sb.AppendLine("  <span class=\"guild\">" + HtmlEncode(guildName) + "</span>");
            if (!string.IsNullOrEmpty(categoryName))
                sb.AppendLine("  <span class=\"category\">" + HtmlEncode(categoryName) + "</span>");
            sb.AppendLine("  <h1>#" + HtmlEncode(channel.Name) + "</h1>");
            if (!string.IsNullOrEmpty(channel.Topic))
                sb.AppendLine("  <p class=\"topic\">" + HtmlEncode(channel.Topic) + "</p>");
            sb.AppendLine(string.Format("  <p class=\"meta\">{0} 件のメッセージ　|　取得日時: {1:yyyy/MM/dd HH:mm}</p>", messages.Count, DateTime.Now));
            sb.AppendLine("</div>");

            sb.AppendLine("<div class=\"messages\">");

            // Both trackers start null, so the first rendered message always gets a divider and a
            // full header.
            string lastDate = null;
            string lastAuthorId = null;

            foreach (var msg in messages)
            {
                // Messages without an author are skipped before the trackers change, so they
                // neither break nor start an author group.
                if (msg.Author == null) continue;

                // 日付区切り
                DateTime dt = DateTime.Parse(msg.Timestamp).ToLocalTime();
                string dateStr = dt.ToString("yyyy年M月d日");
                // dateStr is the local calendar day. A new day emits a divider and clears
                // lastAuthorId, so the first message of each day shows its avatar and name again.
                if (dateStr != lastDate)
                {
                    sb.AppendLine("<div class=\"date-divider\"><span>" + HtmlEncode(dateStr) + "</span></div>");
                    lastDate = dateStr;
                    lastAuthorId = null;
                }

                // Example: authors A, A, B on one day render as A full, A grouped, B full. A later
                // A after B is full again.
                bool grouped = (lastAuthorId == msg.Author.Id);
                lastAuthorId = msg.Author.Id;

                string displayName = !string.IsNullOrEmpty(msg.Author.GlobalName) ? msg.Author.GlobalName : msg.Author.Username;
                // With no avatar hash, a default index comes from the user id. For ids longer than
                // 17 characters only the last four digits are parsed; otherwise the whole id is
                // parsed. The result is taken modulo 5. Example: "123456789012345678" gives
                // "5678", and 5678 % 5 = 3.
                string avatarUrl = msg.Author.Avatar != null
                    ? "https://cdn.discordapp.com/avatars/" + msg.Author.Id + "/" + msg.Author.Avatar + ".png?size=64"
                    : "https://cdn.discordapp.com/embed/avatars/" + (long.Parse(msg.Author.Id.Substring(msg.Author.Id.Length > 17 ? msg.Author.Id.Length - 4 : 0)) % 5) + ".png";

                // Grouped rows omit the avatar, name and time. The grouped padding in the CSS
                // lines their content up with the body of the full row above.
                if (grouped)
                {
                    sb.AppendLine("<div class=\"message grouped\">");
                    sb.AppendLine("  <div class=\"msg-indent\">");
                }
                else
                {
                    sb.AppendLine("<div class=\"message\">");
                    // If the avatar fails to load, onerror swaps in an inline SVG circle so the
                    // 40px slot stays filled.
                    sb.AppendLine("  <img class=\"avatar\" src=\"" + HtmlEncode(avatarUrl) + "\" alt=\"\" onerror=\"this.src='data:image/svg+xml,<svg xmlns=\\'http://www.w3.org/2000/svg\\' viewBox=\\'0 0 32 32\\'><circle cx=\\'16\\' cy=\\'16\\' r=\\'16\\' fill=\\'%235865F2\\'/></svg>'\">");
                    sb.AppendLine("  <div class=\"msg-body\">");
                    sb.AppendLine("    <span class=\"username\">" + HtmlEncode(displayName) + "</span>");
                    sb.AppendLine(string.Format("    <span class=\"timestamp\">{0:HH:mm}</span>", dt));
                }

                if (msg.ReferencedMessage != null)
                {
                    // The same GlobalName-then-Username rule applies here, with a fixed "unknown"
                    // label when the referenced author is missing.
                    string refName = msg.ReferencedMessage.Author != null
                        ? (!string.IsNullOrEmpty(msg.ReferencedMessage.Author.GlobalName) ? msg.ReferencedMessage.Author.GlobalName : msg.ReferencedMessage.Author.Username)
                        : "不明";
                    // The text is cut before encoding, so the 80-character limit counts raw
                    // characters, not entities.
                    string refContent = Truncate(msg.ReferencedMessage.Content ?? "", 80);
                    sb.AppendLine("    <div class=\"reply\">↩ <b>" + HtmlEncode(refName) + "</b>: " + HtmlEncode(refContent) + "</div>");
                }

                if (!string.IsNullOrEmpty(msg.Content))
                    sb.AppendLine("    <div class=\"content\">" + FormatContent(msg.Content) + "</div>");

                foreach (var att in msg.Attachments)
                {
                    bool isImage = att.ContentType != null && att.ContentType.StartsWith("image/");
                    // Only content types that start with "image/" are shown inline; a missing
                    // content type falls to the link branch. With a folder, the src is the
                    // attachment id plus the original extension, e.g. "img", id "42" and "cat.PNG"
                    // give "img/42.PNG".
                    if (isImage)
                    {
                        // imgフォルダに保存済みならそちらを使う
                        string imgSrc = relImgFolder != null ? relImgFolder + "/" + att.Id + Path.GetExtension(att.Filename) : att.Url;
                        sb.AppendLine("    <div class=\"attachment\"><img src=\"" + HtmlEncode(imgSrc) + "\" alt=\"" + HtmlEncode(att.Filename) + "\" class=\"img-attach\" loading=\"lazy\"></div>");
                    }
                    else
                    {
                        sb.AppendLine("    <div class=\"attachment file-attach\">📎 <a href=\"" + HtmlEncode(att.Url) + "\">" + HtmlEncode(att.Filename) + "</a> (" + FormatSize(att.Size) + ")</div>");
                    }
                }

                // RenderEmbed returns a complete block that already ends in a newline.
                foreach (var embed in msg.Embeds)
                    sb.AppendLine(RenderEmbed(embed));

                // Any non-empty edit timestamp marks the message as edited; the edit time itself
                // is not shown.
                if (!string.IsNullOrEmpty(msg.EditedTimestamp))
                    sb.AppendLine("    <span class=\"edited\">(編集済み)</span>");

                // Closes the msg-indent wrapper of a grouped message, msg-body otherwise. The outer
                // message div is closed after this.
                sb.AppendLine("  </div>");

                sb.AppendLine("</div>");
            }

            sb.AppendLine("</div>");
            sb.AppendLine("</body></html>");

            // Encoding.UTF8 writes a byte-order mark, which agrees with the meta charset in the
            // head.
            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// fileName is emitted as a relative link, so the channel pages must sit beside the index
        /// file.
        /// </summary>
        public static void ExportIndex(string guildName, string date, List<(string category, string channelName, string fileName)> entries, string outputPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"ja\"><head><meta charset=\"UTF-8\">");
            sb.AppendLine("<title>" + HtmlEncode(guildName) + " バックアップ " + date + "</title>");
            sb.AppendLine("<style>");
            sb.AppendLine(GetIndexCss());
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<div class=\"header\"><h1>🗂 " + HtmlEncode(guildName) + "</h1>");
            sb.AppendLine(string.Format("<p>バックアップ日時: {0}　|　チャンネル数: {1}</p></div>", date, entries.Count));
            sb.AppendLine("<div class=\"index\">");

            // GroupBy keeps categories in the order they first appear and keeps entries in their
            // original order. Equal category strings merge into one box even when they are not
            // adjacent.
            foreach (var group in entries.GroupBy(e => e.category))
            {
                sb.AppendLine("<div class=\"category-group\">");
                sb.AppendLine("  <h2>" + HtmlEncode(group.Key) + "</h2>");
                sb.AppendLine("  <ul>");
                foreach (var entry in group)
                    sb.AppendLine("    <li><a href=\"" + HtmlEncode(entry.fileName) + "\">#" + HtmlEncode(entry.channelName) + "</a></li>");
                sb.AppendLine("  </ul>");
                sb.AppendLine("</div>");
            }

            sb.AppendLine("</div></body></html>");
            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        }

        private static string RenderEmbed(JObject embed)
        {
            var sb = new StringBuilder();
            // The integer becomes a six-digit hex border colour, e.g. 255 gives "#0000FF". Without
            // a color key, a fixed grey is used.
            string color = embed["color"] != null ? string.Format("#{0:X6}", (int)embed["color"]) : "#4f545c";
            sb.AppendLine("<div class=\"embed\" style=\"border-left-color:" + color + "\">");
            if (embed["author"] != null)
                sb.AppendLine("  <div class=\"embed-author\">" + HtmlEncode((string)embed["author"]["name"] ?? "") + "</div>");
            if (embed["title"] != null)
                sb.AppendLine("  <div class=\"embed-title\">" + HtmlEncode((string)embed["title"] ?? "") + "</div>");
            // Unlike the other embed fields, the description goes through FormatContent, so it
            // gets markdown tags and line breaks.
            if (embed["description"] != null)
                sb.AppendLine("  <div class=\"embed-desc\">" + FormatContent((string)embed["description"] ?? "") + "</div>");
            if (embed["image"] != null)
                sb.AppendLine("  <img class=\"embed-image\" src=\"" + HtmlEncode((string)embed["image"]["url"] ?? "") + "\" loading=\"lazy\">");
            if (embed["thumbnail"] != null)
                sb.AppendLine("  <img class=\"embed-thumb\" src=\"" + HtmlEncode((string)embed["thumbnail"]["url"] ?? "") + "\" loading=\"lazy\">");
            if (embed["footer"] != null)
                sb.AppendLine("  <div class=\"embed-footer\">" + HtmlEncode((string)embed["footer"]["text"] ?? "") + "</div>");
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Escaping runs first, so tags in the user's text show as text. The markdown replacements
        /// then insert real tags into the escaped string.
        /// </summary>
        private static string FormatContent(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            text = HtmlEncode(text);
            text = text.Replace("\n", "<br>");
            // Bold must run before italic. On "**a**", the italic pattern alone would match "**a*"
            // and give "<i>*a</i>*", while running bold first gives "<b>a</b>".
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\*\*(.+?)\*\*", "<b>$1</b>");
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\*(.+?)\*", "<i>$1</i>");
            text = System.Text.RegularExpressions.Regex.Replace(text, @"`(.+?)`", "<code>$1</code>");
            // Because the text is already escaped, a URL ends at whitespace or at an encoded angle
            // bracket or quote. The "<" exclusion stops a URL at the end of a line from swallowing
            // the "<br>" added earlier. The match serves as both the href and the link text.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"(https?://(?:(?!&lt;|&gt;|&quot;)[^\s<""])+)", "<a href=\"$1\" target=\"_blank\" rel=\"noopener\">$1</a>");
            return text;
        }

        /// <summary>
        /// Null becomes an empty string, so optional fields can be passed straight in.
        /// </summary>
        private static string HtmlEncode(string s)
        {
            if (s == null) return "";
            return HttpUtility.HtmlEncode(s);
        }

        /// <summary>
        /// Example: with max 80, a 100-character string keeps its first 80 characters plus an
        /// ellipsis, and a string of exactly 80 characters comes back unchanged.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (s == null) return "";
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        /// <summary>
        /// Units step by 1024: 1023 gives "1023 B", 1536 gives "1.5 KB" and 1048576 gives "1.0 MB".
        /// The decimal separator follows the current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return string.Format("{0:F1} KB", bytes / 1024.0);
            return string.Format("{0:F1} MB", bytes / (1024.0 * 1024.0));
        }

        /// <summary>
        /// The stylesheet is inlined into every channel page, so a page needs no external files.
        /// Its class names must match those emitted by Export and RenderEmbed.
        /// </summary>
        private static string GetCss()
        {
            return "\n" +
"* { box-sizing: border-box; margin: 0; padding: 0; }\n" +
"body { background: #313338; color: #dbdee1; font-family: 'Segoe UI', 'Hiragino Sans', sans-serif; font-size: 15px; }\n" +
".header { background: #2b2d31; padding: 16px 24px; border-bottom: 1px solid #1e1f22; position: sticky; top: 0; z-index: 10; }\n" +
".header .back { color: #00aff4; text-decoration: none; font-size: 13px; }\n" +
".header .back:hover { text-decoration: underline; }\n" +
".guild { color: #949ba4; font-size: 12px; display: block; margin-top: 4px; }\n" +
".category { color: #949ba4; font-size: 12px; }\n" +
".category::before { content: ' / '; }\n" +
".header h1 { font-size: 20px; color: #f2f3f5; margin-top: 4px; }\n" +
".topic { color: #949ba4; font-size: 13px; margin-top: 4px; }\n" +
".meta { color: #949ba4; font-size: 12px; margin-top: 6px; }\n" +
".messages { padding: 16px 24px; max-width: 900px; }\n" +
".date-divider { text-align: center; margin: 20px 0 8px; }\n" +
".date-divider span { background: #313338; padding: 0 12px; color: #949ba4; font-size: 12px; border-bottom: 1px solid #3f4147; position: relative; }\n" +
".message { display: flex; padding: 4px 0 4px; margin: 2px 0; border-radius: 4px; }\n" +
".message:hover { background: #2e3035; }\n" +
".message.grouped { padding-left: 56px; }\n" +
".avatar { width: 40px; height: 40px; border-radius: 50%; margin-right: 16px; flex-shrink: 0; }\n" +
".msg-body { flex: 1; min-width: 0; }\n" +
".msg-indent { flex: 1; min-width: 0; }\n" +
".username { color: #f2f3f5; font-weight: 600; margin-right: 8px; }\n" +
".timestamp { color: #949ba4; font-size: 11px; }\n" +
".content { margin-top: 4px; line-height: 1.5; word-break: break-word; white-space: pre-wrap; }\n" +
".reply { background: #2b2d31; border-left: 3px solid #4f545c; padding: 4px 8px; margin: 4px 0; font-size: 13px; color: #949ba4; border-radius: 2px; }\n" +
".edited { color: #949ba4; font-size: 11px; margin-left: 4px; }\n" +
".attachment { margin-top: 8px; }\n" +
".img-attach { max-width: 400px; max-height: 300px; border-radius: 4px; display: block; }\n" +
".file-attach { font-size: 13px; }\n" +
".file-attach a { color: #00aff4; }\n" +
".embed { border-left: 4px solid #4f545c; background: #2b2d31; border-radius: 4px; padding: 10px 12px; margin-top: 8px; max-width: 500px; }\n" +
".embed-author { font-size: 12px; color: #dbdee1; font-weight: 600; margin-bottom: 4px; }\n" +
".embed-title { font-weight: 700; color: #f2f3f5; margin-bottom: 6px; }\n" +
".embed-desc { font-size: 14px; color: #dbdee1; line-height: 1.5; }\n" +
".embed-image { max-width: 400px; max-height: 300px; border-radius: 4px; margin-top: 8px; display: block; }\n" +
".embed-thumb { max-width: 80px; max-height: 80px; border-radius: 4px; float: right; margin-left: 8px; }\n" +
".embed-footer { font-size: 12px; color: #949ba4; margin-top: 8px; }\n" +
"code { background: #1e1f22; padding: 2px 5px; border-radius: 3px; font-family: Consolas, monospace; font-size: 13px; }\n" +
"a { color: #00aff4; }";
        }

        /// <summary>
        /// A separate, smaller stylesheet covers only the classes that ExportIndex emits.
        /// </summary>
        private static string GetIndexCss()
        {
            return "\n" +
"* { box-sizing: border-box; margin: 0; padding: 0; }\n" +
"body { background: #313338; color: #dbdee1; font-family: 'Segoe UI', 'Hiragino Sans', sans-serif; font-size: 15px; }\n" +
".header { background: #2b2d31; padding: 24px; border-bottom: 1px solid #1e1f22; }\n" +
".header h1 { font-size: 24px; color: #f2f3f5; }\n" +
".header p { color: #949ba4; margin-top: 6px; font-size: 13px; }\n" +
".index { padding: 24px; display: flex; flex-wrap: wrap; gap: 24px; }\n" +
".category-group { background: #2b2d31; border-radius: 8px; padding: 16px; min-width: 220px; }\n" +
".category-group h2 { color: #949ba4; font-size: 12px; text-transform: uppercase; letter-spacing: 1px; margin-bottom: 10px; }\n" +
".category-group ul { list-style: none; }\n" +
".category-group li { padding: 5px 0; }\n" +
".category-group a { color: #dbdee1; text-decoration: none; }\n" +
".category-group a:hover { color: #00aff4; }";
        }
    }
}
