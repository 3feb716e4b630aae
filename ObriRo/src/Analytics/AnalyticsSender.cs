/*
 * Sends analytics events to the Google Analytics Measurement Protocol collect endpoint. Public
 * helpers each build one typed event and pass it to a private generic Send, which stamps the
 * shared fields from static state, wraps the event in a payload, serializes it to JSON and posts
 * it. That state is process-wide: the execution id is fixed once, the event counter grows per sent
 * event, and site, database, license hash and tool version must be set through the setters before
 * the events that should carry them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Flurl;
using Flurl.Http;
using NLog;

namespace ObriRo.Analytics;

public static class AnalyticsSender
{
    /// <summary>
    /// Sends an event with only a name; Params stays null here and Send&lt;T&gt; replaces it with a
    /// new base event, so only the shared fields are sent.
    /// </summary>
    public static void Send(string eventType)
    {
        Send(new PayloadEventModel<AnalitycsEvent>
        {
            Name = eventType
        });
    }


    public static void SendMigrationFailedEvent(string errorMessage)
    {
        var eventParams = new MigrationFailedEvent
        {
            ErrorMessage = errorMessage
        };

        Send(new PayloadEventModel<MigrationFailedEvent>
        {
            Name = AnalyticsEventTypes.MIGRATION_FAILED,
            Params = eventParams,
        });
    }
    
    public static void SendMigrationSucceededEvent(double durationInMsec)
    {
        var eventParams = new MigrationSucceededEvent
        {
            MigrationDurationInMsec = durationInMsec
        };

        Send(new PayloadEventModel<MigrationSucceededEvent>
        {
            Name = AnalyticsEventTypes.MIGRATION_SUCCEEDED,
            Params = eventParams,
        });
    }


    public static void SendMigrationPartiallySucceededEvent(double durationInMsec, string errorMessage)
    {
        var eventParams = new MigrationPartiallySucceededEvent
        {
            MigrationDurationInMsec = durationInMsec,
            ErrorMessage = errorMessage
        };

        Send(new PayloadEventModel<MigrationPartiallySucceededEvent>
        {
            Name = AnalyticsEventTypes.MIGRATION_PARTIALLY_SUCCEEDED,
            Params = eventParams,
        });
    }

    public static void SendMigrationValidationFailedEvent(string validationType, string errorMessage)
    {
        var eventParams = new MigrationValidationFailedEvent
        {
            ValidationType = validationType,
            ErrorMessage = errorMessage
        };

        Send(new PayloadEventModel<MigrationValidationFailedEvent>
        {
            Name = AnalyticsEventTypes.MIGRATION_VALIDATION_FAILED,
            Params = eventParams,
        });
    }

    public static void SendZvmVersionValidationSucceededEvent(string zvmVersion)
    {
        var eventParams = new ZvmVersionValidationSucceededEvent
        {
            ZvmVersion = zvmVersion
        };

        Send(new PayloadEventModel<ZvmVersionValidationSucceededEvent>
        {
            Name = AnalyticsEventTypes.ZVM_VERSION_VALIDATION_SUCCEEDED,
            Params = eventParams,
        });
    }

    public static void SendMigrationStartedEvent(string windowsZvmServiceVersion, string linuxZvmServiceVersion)
    {
        var eventParams = new MigrationStartedEvent
        {
            WindowsZvmServiceVersion = windowsZvmServiceVersion,
            LinuxZvmServiceVersion = linuxZvmServiceVersion
        };

        Send(new PayloadEventModel<MigrationStartedEvent>
        {
            Name = AnalyticsEventTypes.MIGRATION_STARTED,
            Params = eventParams,
        });
    }

    /// <summary>
    /// Stored values are copied into every later event; events sent before this call carry nulls
    /// for site and database location.
    /// </summary>
    public static void SetBaseParameters(Guid? siteId, bool? isDbLocal)
    {
        s_siteId = siteId;
        s_isDatabaseLocal = isDbLocal;
    }
    
    /// <summary>
    /// Stores the Base64 of the SHA-256 digest of the key's ASCII bytes rather than the key itself.
    /// If hashing throws, the error is only logged and any earlier hash stays in place.
    /// </summary>
    public static void SetLicenseHash(string licenseKey)
    {
        try
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.ASCII.GetBytes(licenseKey);
                byte[] hash = sha256.ComputeHash(bytes);
                s_licenseHash = Convert.ToBase64String(hash);
            }
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Failed to set license hash for analytics events");
        }
    }

    public static void SetMigrationToolVersion(string version)
    {
        s_migrationToolVersion = version;
    }

    /// <summary>
    /// Generated once per process and sent both as execution_id and as the payload client id, so
    /// all events of one run share it.
    /// </summary>
    private static Guid s_executionId = Guid.NewGuid();
    /// <summary>
    /// Pre-incremented in Send&lt;T&gt;, so the first sent event gets id 1, the second 2.
    /// </summary>
    private static int s_eventId = 0;
    private static Guid? s_siteId = null;
    private static string? s_licenseHash = null;
    private static bool? s_isDatabaseLocal = null;
    private static string? s_migrationToolVersion = null;
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    private static void Send<T>(PayloadEventModel<T> payloadEvent) where T : AnalitycsEvent, new()
    {
        // Returning before the counter increments means skipped events use up no event ids.
        if (Tweaks.SkipSendingAnalytics)
        {
            return;
        }

        payloadEvent.Params ??= new T();
        
        payloadEvent.Params.EventId = ++s_eventId;
        // Local time with the machine's current UTC offset.
        payloadEvent.Params.EventTime = new DateTimeOffset(DateTime.Now);
        payloadEvent.Params.ExecutionId = s_executionId;
        payloadEvent.Params.SiteId = s_siteId;
        payloadEvent.Params.LicenseHash = s_licenseHash;
        payloadEvent.Params.IsDatabaseLocal = s_isDatabaseLocal;
        payloadEvent.Params.MigrationToolVersion = s_migrationToolVersion;
        // Read at send time from MigrationSettings, not from the setter-held state.
        payloadEvent.Params.PlatformType = MigrationSettings.HypervisorPlatformType.ToString();

        // Each payload carries exactly one event.
        var payload = new PayloadModel<T>
        {
            ClientId = s_executionId.ToString(),
            Events = [payloadEvent],
        };

        var data = JsonSerializer.Serialize(payload, new JsonSerializerOptions {
            WriteIndented = true
        });

        SendToGoogleAnalytics(data);
    }
    
    private static void SendToGoogleAnalytics(string data)
    {
        try
        {
            // Targets the collect endpoint with api_secret and measurement_id as query parameters.
            var url = "https://www.google-analytics.com/mp/collect"
                .SetQueryParam("api_secret", "<GA_API_SECRET>")
                .SetQueryParam("measurement_id", "<GA_MEASUREMENT_ID>");
            // Counted in UTF-8 bytes to match the charset declared in Content-Type, since a
            // character count would differ for non-ASCII data.
            var contentLength = Encoding.UTF8.GetByteCount(data);

            // Blocks on the async post via Result; any exception, including one wrapped from the
            // async call, is caught below and only logged, so a failed send never propagates to
            // the caller.
            var res = url
                .WithHeader("authority", "www.google-analytics.com")
                .WithHeader("accept", "*/*")
                .WithHeader("Content-Type", "application/json; charset=utf-8")
                .WithHeader("Content-Length", contentLength)
                .PostStringAsync(data).Result;

            s_logger.Info($"The analytics event was sent to GA. Data:{data}. Response status code: {res.StatusCode}");
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Failed to send analytics event to GA");
        }
   }
}
