using Newtonsoft.Json;

namespace priteZaCommon.TeamsMessages
{
    /// <summary>
    /// The message card a Teams incoming web hook accepts.
    /// </summary>
    public class MessageCard
    {
        [JsonProperty("@type")] public string Type { get; } = "MessageCard";
        [JsonProperty("@context")] public string Context { get; } = "http://schema.org/extensions";
        [JsonProperty("summary")] public string Summary { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
    }
}
