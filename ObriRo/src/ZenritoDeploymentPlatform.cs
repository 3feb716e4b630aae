namespace ObriRo
{
    public enum ZenritoDeploymentPlatform
    {
        /// <summary>
        /// How the ZENRITO services are hosted on the appliance.
        /// </summary>
        Docker,
        Kubernetes
    }
}
