/*
 * Password-based SSH credentials; SshConnection passes the user name and password straight to both
 * of its clients.
 */
namespace ObriRo.Accessors
{
    public class SshPasswordCredentials : SshCredentialsBase
    {
        public string Password { get; }

        public SshPasswordCredentials(string username, string password)
            : base(username)
        {
            Password = password;
        }
    }
}
