/*
 * Defines the analytics event payloads that are serialized to JSON with snake_case field names
 * given by JsonPropertyName attributes. A shared base type carries the fields every event has, and
 * each derived type adds fields for one kind of migration outcome or milestone. AnalyticsSender
 * fills the base fields itself just before sending, so callers set only the derived fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObriRo.Analytics;

/// <summary>
/// Base for every event; the sender overwrites all of these properties before serializing, so
/// values set by callers are replaced.
/// </summary>
public class AnalitycsEvent 
{

    [JsonPropertyName("event_id")]
    public int EventId { get; set; }

    [JsonPropertyName("event_time")]
    public DateTimeOffset EventTime { get; set; }

    [JsonPropertyName("execution_id")]
    public Guid ExecutionId { get; set; }

    [JsonPropertyName("site_id")]
    public Guid? SiteId { get; set; }

    [JsonPropertyName("license_hash")]
    public string? LicenseHash { get; set; }

    [JsonPropertyName("is_database_local")]
    public bool? IsDatabaseLocal { get; set; }

    [JsonPropertyName("migration_tool_version")]
    public string? MigrationToolVersion { get; set; }

    [JsonPropertyName("platform_type")]
    public string? PlatformType { get; set; }
}

//
// Engagement Events 
//
public class MigrationStartedEvent : AnalitycsEvent
{
    /// <summary>
    /// Serialized under the same zvm_version key as ZvmVersionValidationSucceededEvent's
    /// ZvmVersion.
    /// </summary>
    [JsonPropertyName("zvm_version")]
    public string? WindowsZvmServiceVersion { get; set; }

    [JsonPropertyName("linux_zvm_version")]
    public string? LinuxZvmServiceVersion { get; set; }
}

public class ZvmVersionValidationSucceededEvent : AnalitycsEvent
{
    [JsonPropertyName("zvm_version")]
    public string? ZvmVersion { get; set; }
}


//
// Failure Events
//
public class MigrationValidationFailedEvent : AnalitycsEvent
{
    [JsonPropertyName("validation_type")]
    public string? ValidationType { get; set; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }
}

public class MigrationFailedEvent : AnalitycsEvent
{
    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }
}

public class MigrationSucceededEvent : AnalitycsEvent
{
    /// <summary>
    /// Held as a double, so fractional milliseconds pass through unrounded.
    /// </summary>
    [JsonPropertyName("migration_duration_msec")]
    public double MigrationDurationInMsec { get; set; }
}

public class MigrationPartiallySucceededEvent : AnalitycsEvent
{
    [JsonPropertyName("migration_duration_msec")]
    public double MigrationDurationInMsec { get; set; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }
}
