/*
 * Holds an enable flag plus latency, count and period thresholds for IO congestion control, as a
 * value-compared record. No ranges are checked here.
 */
namespace ObriRo.Accessors.SiteSettings
{
    /// <summary>
    /// IO congestion control parameters.
    /// </summary>
    public record VraIoCongestionControlParams
    {
        public bool IsEnabled { get; set; }

        public int BadIoLatencyMs { get; set; }

        public int NumBadIosInPeriod { get; set; }

        public int PeriodDurationMs { get; set; }

        public int NumBadPeriodsForCongested { get; set; }
    }
}
