namespace ObriRo.DataUpgraders.SiteSettings.DataObjects;

/// <summary>
/// EncryptionAnalyzer carries the source site's ransomware detection flag.
/// </summary>
public record EncryptionDetectionSettings
{
    public bool EncryptionAnalyzer;
}
