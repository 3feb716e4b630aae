namespace ObriRo.Accessors.SiteSettings
{
    /// <summary>
    /// Identifies a resource group.
    /// </summary>
    public record ResourceGroupIdentifier
    {
        /// <summary>
        /// Set only through callers; no format is enforced here.
        /// </summary>
        public string InternalId { get; set; }

        public string ResourceGroupName { get; set; }
    }
}
