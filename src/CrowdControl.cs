using System.Text.Json.Serialization;

namespace RE3DotNet_CC
{
    /// <summary>
    /// A Crowd Control request: one zero-terminated JSON object from the app.
    /// </summary>
    public class CCRequest
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("viewer")] public string Viewer { get; set; } = "";
        /// <summary>1 starts an effect; other types are not handled.</summary>
        [JsonPropertyName("type")] public int Type { get; set; }
        /// <summary>Milliseconds; 0 when the effect isn't timed.</summary>
        [JsonPropertyName("duration")] public int Duration { get; set; }
    }

    public class CCResponse
    {
        public const int RESULT_OK = 0;
        public const int RESULT_FAILURE = 1;
        public const int RESULT_UNAVAILABLE = 2;
        public const int RESULT_RETRY = 3;
        public const int RESULT_PAUSED = 6;
        public const int RESULT_RESUMED = 7;
        public const int RESULT_FINISHED = 8;

        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("status")] public int Status { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("timeRemaining")] public int TimeRemaining { get; set; }
        [JsonPropertyName("type")] public int Type { get; set; }
    }
}
