using System.Xml.Linq;

namespace ObriRo.Utilities
{
    /// <summary>
    /// Reads and rewrites storage_properties.xml, which names the ZVM's database:
    /// &lt;StorageProperties&gt; with the elements Provider (LocalDB or SqlServer), ServerHostAddress,
    /// DatabaseName, UserName and EncryptedPassword (Base64 of the protected password).
    /// </summary>
    public static class StoragePropertiesHelper
    {
        private const string c_providerElementName = "Provider";
        private const string c_serverHostAddressElementName = "ServerHostAddress";
        private const string c_databaseNameElementName = "DatabaseName";
        private const string c_userNameElementName = "UserName";
        private const string c_encryptedPasswordElementName = "EncryptedPassword";
        private const string c_localDbProvider = "LocalDB";
        private const string c_sqlServerProvider = "SqlServer";

        public static bool IsLocalDB(string storagePropertiesXml)
        {
            // The comparison is exact and case-sensitive, so any other Provider text, including
            // SqlServer, gives false.
            return GetValue(storagePropertiesXml, c_providerElementName) == c_localDbProvider;
        }

        public static string GetServerHostAddress(string storagePropertiesXml)
        {
            return GetValue(storagePropertiesXml, c_serverHostAddressElementName);
        }

        public static string GetDatabaseName(string storagePropertiesXml)
        {
            return GetValue(storagePropertiesXml, c_databaseNameElementName);
        }

        public static string GetUserName(string storagePropertiesXml)
        {
            return GetValue(storagePropertiesXml, c_userNameElementName);
        }

        public static string GetEncryptedPassword(string storagePropertiesXml)
        {
            return GetValue(storagePropertiesXml, c_encryptedPasswordElementName);
        }

        public static string UpdateProviderToSqlServer(string storagePropertiesXml)
        {
            return SetValue(storagePropertiesXml, c_providerElementName, c_sqlServerProvider);
        }

        public static string UpdateServerHostAddress(string storagePropertiesXml, string serverHostAddress)
        {
            return SetValue(storagePropertiesXml, c_serverHostAddressElementName, serverHostAddress);
        }

        public static string UpdateUserName(string storagePropertiesXml, string userName)
        {
            return SetValue(storagePropertiesXml, c_userNameElementName, userName);
        }

        public static string UpdateDatabaseName(string storagePropertiesXml, string databaseName)
        {
            return SetValue(storagePropertiesXml, c_databaseNameElementName, databaseName);
        }

        public static string UpdateEncryptedPassword(string storagePropertiesXml, string encryptedPassword)
        {
            return SetValue(storagePropertiesXml, c_encryptedPasswordElementName, encryptedPassword);
        }

        /// <summary>
        /// Every getter throws InvalidDataException when the root lacks the element, and
        /// XDocument.Parse throws on malformed XML; an empty element gives an empty string, not an
        /// error.
        /// </summary>
        private static string GetValue(string storagePropertiesXml, string elementName)
        {
            XElement element = XDocument.Parse(storagePropertiesXml).Root.Element(elementName);
            if (element == null)
            {
                throw new System.IO.InvalidDataException($"storage_properties.xml has no {elementName}");
            }
            return element.Value;
        }

        /// <summary>
        /// Each update parses and re-serialises the whole document, so several changes must be
        /// chained by passing each result into the next call.
        /// </summary>
        private static string SetValue(string storagePropertiesXml, string elementName, string value)
        {
            XDocument document = XDocument.Parse(storagePropertiesXml);
            // SetElementValue adds the element when it is missing and removes it when value is
            // null, so an update never throws for a missing element, unlike GetValue.
            document.Root.SetElementValue(elementName, value);
            // XDocument.ToString leaves out the XML declaration, so it is put back on its own line
            // when the input had one.
            return document.Declaration == null ? document.ToString() : document.Declaration + "\n" + document;
        }
    }
}
