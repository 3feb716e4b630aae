namespace ObriRo.Accessors.SiteSettings
{
    /// <summary>
    /// Settings of the resources report.
    /// </summary>
    public record ResourcesReportSettings
    {
        public SamplingResolution Resolution { get; set; }

        /// <summary>
        /// Minutes after midnight; no range check is applied here.
        /// </summary>
        public int TimeOfDayInMinutes { get; set; }
    }
}
