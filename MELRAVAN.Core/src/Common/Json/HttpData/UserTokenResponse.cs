/*
 * Maps a user token reply that can carry both the token id with its expireAt value and error
 * details: a list of coded errors, status, reason and exception. Nothing here checks which of
 * these were filled, so callers must.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MELRAVAN.Common.Json.HttpData;

public class UserTokenResponse
{
    [JsonProperty("userTokenId")]
    public string UserTokenId
    {
        get; set;
    }

    [JsonProperty("expireAt")]
    public Int64 ExpiresTimeStamp
    {
        get; set;
    }

    [JsonProperty("errors")]
    public List<Error> Errors { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("reason")]
    public string Reason { get; set; }

    [JsonProperty("exception")]
    public string Exception { get; set; }

    public class Error
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("timestamp")]
        public string TimeStamp { get; set; }
    }
}
