namespace ObriRo.UI.Models;

/// <summary>
/// What the user typed to reach the appliance over SSH: a password, or on AWS a key file.
/// </summary>
internal class SshCredentials
{
    public string Host { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    public string PemFileLocation { get; set; }

    /// <summary>
    /// Logged by the callers, so the password is never part of it.
    /// </summary>
    public override string ToString()
    {
        return $"Host: {Host}, Username: {Username}, PemFileLocation: {PemFileLocation}";
    }
}
