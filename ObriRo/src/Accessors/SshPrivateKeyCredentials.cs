/*
 * Key-based SSH credentials; SshConnection reads the private key from this PEM file path at
 * connect time.
 */
namespace ObriRo.Accessors
{
    public class SshPrivateKeyCredentials : SshCredentialsBase
    {
        public string PemFileLocation { get; }

        public SshPrivateKeyCredentials(string username, string pemFileLocation) : base(username)
        {
            PemFileLocation = pemFileLocation;
        }
    }

}
