/*
 * Data classes that Newtonsoft.Json fills from Discord REST API responses, each JsonProperty
 * naming the snake_case field it maps. A message nests its author as a DiscordUser, a replied-to
 * message as another DiscordMessage, and its files as DiscordAttachment items, while embeds and
 * reactions stay raw JObject values. Ids are kept as strings throughout.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiscordBackup
{
    /// <summary>Discord APIのチャンネル情報</summary>
    class DiscordChannel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// The backup saves types 0 and 5 as text channels and uses type 4 as a category whose name
        /// labels other channels.
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>
        /// Null when the channel sits under no category; otherwise it is looked up among the type 4
        /// channels' ids.
        /// </summary>
        [JsonProperty("parent_id")]
        public string ParentId { get; set; }

        [JsonProperty("position")]
        public int Position { get; set; }

        [JsonProperty("topic")]
        public string Topic { get; set; }
    }

    /// <summary>Discord APIのメッセージ情報</summary>
    class DiscordMessage
    {
        /// <summary>
        /// The last id of each fetched page becomes the before cursor for the next request.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("author")]
        public DiscordUser Author { get; set; }

        [JsonProperty("referenced_message")]
        public DiscordMessage ReferencedMessage { get; set; }

        [JsonProperty("edited_timestamp")]
        public string EditedTimestamp { get; set; }

        /// <summary>
        /// Starts empty so flattening attachments still works when a message has no such field.
        /// </summary>
        [JsonProperty("attachments")]
        public List<DiscordAttachment> Attachments { get; set; } = new List<DiscordAttachment>();

        [JsonProperty("embeds")]
        public List<JObject> Embeds { get; set; } = new List<JObject>();

        [JsonProperty("reactions")]
        public List<JObject> Reactions { get; set; } = new List<JObject>();
    }

    class DiscordUser
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("discriminator")]
        public string Discriminator { get; set; }

        [JsonProperty("avatar")]
        public string Avatar { get; set; }

        [JsonProperty("global_name")]
        public string GlobalName { get; set; }
    }

    class DiscordAttachment
    {
        /// <summary>
        /// Combined with the filename's extension to name the saved copy, so two files with the
        /// same name do not overwrite each other.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("filename")]
        public string Filename { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("content_type")]
        public string ContentType { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("width")]
        public int? Width { get; set; }

        [JsonProperty("height")]
        public int? Height { get; set; }
    }

    class DiscordGuild
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }
    }
}
