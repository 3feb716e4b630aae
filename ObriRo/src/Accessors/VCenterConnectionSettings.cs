/*
 * Carries a connection's host, user name and password, in plain and encrypted forms that nothing
 * here keeps in step.
 */
namespace ObriRo.Accessors;

public class VCenterConnectionSettings
{
    public string Hostname { get; set; }
    public string Username { get; set; }

    /// <summary>
    /// Stored decrypted
    /// </summary>
    public string DecryptedPassword { get; set; }
    
    public byte[] EncryptedPassword { get; set; }
}
