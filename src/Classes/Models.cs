/*
 * Plain data types for chat responses, speech-to-text results, and errand and gather task records;
 * JSON-ignored properties stay out of serialization.
 */
namespace AICompanionMod
{
    public class AIResponse
    {
        public string characterName { get; set; }
        public string text { get; set; }
        public string action { get; set; }
        public string audioUrl { get; set; }

        /// <summary>
        /// Nullable, so a response without this value leaves it null rather than zero.
        /// </summary>
        public double? outingHours { get; set; }

        public string momentsNotice { get; set; }

        public bool diagnostic { get; set; }

        /// <summary>
        /// Newtonsoft.Json neither reads nor writes TableChain or TablePrivate because of
        /// JsonIgnore, so they only hold values set in code.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int TableChain { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool TablePrivate { get; set; }
    }

    public class SttTextResult
    {
        public bool hasText { get; set; }
        public string text { get; set; }
    }

    public class SttInterimResult
    {
        public string text { get; set; }
    }

    public class ErrandTask
    {
        public string shopKey;
        public string[] itemNames;
        public int[] quantities;
        public bool completed;
        public string failReason;
        public int totalCost;
    }

    public class GatherTask
    {
        public string resourceKey;
        public int requestedQty;
        public int actualQty;
        public string displayName;
    }
}
