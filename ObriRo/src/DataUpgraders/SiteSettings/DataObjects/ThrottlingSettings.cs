/*
 * Holds a site's bandwidth and I/O throttling settings: MBps caps with their enable flags, a
 * time-based start and end, and latency and duration values in milliseconds.
 */
namespace ObriRo.DataUpgraders.SiteSettings.DataObjects;

public record ThrottlingSettings
{
    public bool MaxBandwidthEnabled;
    public int  MaxBandwidthInMBps;
    public bool TimeBasedBandwidthEnabled;
    public bool TimeBasedMaxBandwidthEnabled;
    public int  TimeBasedMaxBandwidthInMBps;
    public int  TimeBasedBandwidthStartTime;
    public int  TimeBasedBandwidthEndTime;
    public bool BandwidthRegulationEnabled;
    public bool IoThrottlingEnabled;
    public int  BadIoLatencyVMInMs;
    public int  DurationInMs;
}
