/*
 * Supplies the DbAccessor base with a connection string for a named-pipes server connection, with
 * its host, database, user and password fixed at construction.
 */
namespace ObriRo.Accessors
{
    public class LocalDbAccessor : DbAccessor
    {
        private string m_serverHostAddress;
        private string m_databaseName;
        private string m_userName;
        private string m_password;

        /// <summary>
        /// The np: prefix selects the named-pipes protocol; TrustServerCertificate=true accepts the
        /// server certificate without validating it.
        /// </summary>
        protected override string ConnectionString =>
            $"Data Source=np:{m_serverHostAddress};Database={m_databaseName};User Id={m_userName};Password={m_password};TrustServerCertificate=true;";
        
        public LocalDbAccessor(string serverHostAddress, string databaseName, string userName, string password)
        {
            m_serverHostAddress = serverHostAddress;
            m_databaseName = databaseName;
            m_userName = userName;
            m_password = password;
        }
    }
}
