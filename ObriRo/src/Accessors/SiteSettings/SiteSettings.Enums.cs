/*
 * SamplingResolution sets Hourly to 0 and Daily to 1. SchedulePeriodType counts from Daily at 0 to
 * Yearly at 3.
 */
namespace ObriRo.Accessors.SiteSettings
{
    public enum SamplingResolution
    {
        Hourly = 0,
        Daily = 1,
    }

    public enum SchedulePeriodType
    {
        Daily = 0,
        Weekly,
        Monthly,
        Yearly
    }
}
