/*
 * Supplies the DbAccessor base with a connection string naming server, database, user and
 * password, all fixed at construction.
 */
namespace ObriRo.Accessors
{
    public class ExternalDbAccessor : DbAccessor
    {
        private string m_serverHostAddress;
        private string m_databaseName;
        private string m_userName;
        private string m_password;

        /// <summary>
        /// Built anew on each read; the field values are inserted as they are, with no quoting or
        /// escaping.
        /// </summary>
        protected override string ConnectionString =>
            $"Server={m_serverHostAddress};Database={m_databaseName};User Id={m_userName};Password={m_password};";

        public ExternalDbAccessor(string serverHostAddress, string databaseName, string userName, string password)
        {
            m_serverHostAddress = serverHostAddress;
            m_databaseName = databaseName;
            m_userName = userName;
            m_password = password;
        }
    }
}
