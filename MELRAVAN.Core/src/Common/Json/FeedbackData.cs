/*
 * Plain feedback payload with an Info block of company, user, status and free-text fields and an
 * Attribute block of message and version strings. No JsonProperty attributes are used, so the JSON
 * keys are the lowercase property names exactly as written.
 */
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Json
{
    public class FeedbackData
    {
        public Info info { get; set; }
        public Attribute attribute { get; set; }
        public class Info
        {
            public string companyId { get; set; }
            public string userId { get; set; }
            public int status { get; set; }
            public string remarks { get; set; }
            public string contact { get; set; }
            public string platform { get; set; }
            public string message { get; set; }
            public string impact { get; set; }
            public string client { get; set; }
        }
        public class Attribute
        {
            public string message { get; set; }
            public string systemVersion { get; set; }
            public string appVersion { get; set; }
        }
    }
}
