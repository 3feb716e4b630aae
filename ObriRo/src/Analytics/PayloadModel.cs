/*
 * Defines the JSON envelope the sender posts: a client id plus an array of named events, each
 * holding its typed parameters.
 */
using System.Text.Json.Serialization;

namespace ObriRo.Analytics;

public class PayloadEventModel<T> where T: AnalitycsEvent
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("params")]
    public T? Params { get; set; }
}

public class PayloadModel<T> where T : AnalitycsEvent
{
    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }

    [JsonPropertyName("events")]
    public PayloadEventModel<T>[]? Events { get; set; }

    /// <summary>
    /// Getter-only and always false, yet still serialized.
    /// </summary>
    [JsonPropertyName("non_personalized_ads")]
    public bool NonPersonalizedAds { get => false; }
}
