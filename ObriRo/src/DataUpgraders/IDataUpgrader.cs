/*
 * Builds a data upgrade script from the database, returned as a file name and a readable stream.
 */
using System.IO;
using ObriRo.Accessors;

namespace ObriRo.DataUpgraders
{
    public interface IDataUpgrader
    {
        (string safeFileName, Stream openReadFileStream) GenerateDataUpgradeScriptStream(IDbAccessor dbAccessor);
    }
}
