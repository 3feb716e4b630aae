/*
 * Immutable record carrying the HTTP and HTTPS port numbers, set only at initialization.
 */
namespace ObriRo.Accessors;

public record CommunicationSettings
{
    public int HttpPort { get; init; }
    public int HttpsPort { get; init; }
}
