/*
 * Base for SSH credentials: holds the user name that each subtype shares.
 */
namespace ObriRo.Accessors
{
    public abstract class SshCredentialsBase
    {
        public string UserName { get; }

        public SshCredentialsBase(string username)
        {
            UserName = username;
        }
    }
}
