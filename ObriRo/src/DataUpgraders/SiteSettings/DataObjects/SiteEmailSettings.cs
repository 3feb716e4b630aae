/*
 * Holds a site's email alert settings: SMTP server and port, sender, recipient list and an on/off
 * switch.
 */
using System.Collections.Generic;
using ObriRo.Accessors.SiteSettings;

namespace ObriRo.DataUpgraders.SiteSettings.DataObjects;

public record SiteEmailSettings
{
    public string                      SMTPServerAddress;
    public uint                        SMTPServerPort;
    public string                      SenderAccount;
    /// <summary>
    /// Record equality compares this list by reference, not by its contents.
    /// </summary>
    public List<EmailToAddress>        ToAccounts;
    public bool                        EnableSendingAlerts;
}
