/*
 * Builds one parameterized SQL statement that inserts or updates a tweak row keyed by name,
 * filling a command supplied by the caller. The caller creates, opens and executes the command.
 * The statement reads the tweak's value, type name and version text only from the parameters set
 * here, and the database server stamps the modification time.
 */
using System;
using System.Data.SqlClient;

namespace ObriRo.Worker.Accessors
{
    internal class TweakQueryBuilder
    {
        const string c_tweakNameParam = "@TweakName";
        const string c_tweakValueParam = "@TweakValue";
        const string c_tweakValueTypeParam = "@TweakValueType";
        const string c_tweakCommentParam = "@Comment";
        const string c_tweakLastUpdateVersionParam = "@LastUpdatedOnVersion";
        /// <summary>
        /// If no row has this name, a new row is inserted; otherwise that row's value, type,
        /// comment and version are overwritten. Both branches set the timestamp with the server's
        /// UTC clock.
        /// </summary>
        const string c_upsertTweakQueryPattern = @"IF NOT EXISTS (SELECT TOP 1 1 FROM [TweaksStorageObject] WHERE [Name] = @TweakName)
BEGIN
INSERT INTO [TweaksStorageObject] ([Name], [Value], [ValueType], [Comment], [LastUpdatedOnVersion], [LastModifiedDateTime])
Values (@TweakName, @TweakValue, @TweakValueType, @Comment, @LastUpdatedOnVersion, GETUTCDATE())
END
ELSE
BEGIN
UPDATE [TweaksStorageObject]
SET [Value] = @TweakValue,
[LastModifiedDateTime] = GETUTCDATE(),
[ValueType] = @TweakValueType,
[Comment] = @Comment,
[LastUpdatedOnVersion] = @LastUpdatedOnVersion
WHERE [Name] = @TweakName
END";

        /// <summary>
        /// Replaces the command text and adds the five parameters, so the command must not already
        /// hold these parameter names. The comment column always gets the same fixed text.
        /// </summary>
        public static void CreateTweakUpdateStatement(SqlCommand command, string tweakName, string tweakValue, Type tweakType, Version zvmVersion)
        {
            command.CommandText = c_upsertTweakQueryPattern;
            command.Parameters.AddWithValue(c_tweakNameParam, tweakName);
            command.Parameters.AddWithValue(c_tweakValueParam, tweakValue);
            command.Parameters.AddWithValue(c_tweakValueTypeParam, tweakType.FullName);
            command.Parameters.AddWithValue(c_tweakCommentParam, "Updated by MigrationTool");
            command.Parameters.AddWithValue(c_tweakLastUpdateVersionParam, GetVersionString(zvmVersion));
        }

        /// <summary>
        /// A null version gives an empty string. A build of zero is left out, so 9.5.3 gives "9.5
        /// U3" and 9.5.0 gives "9.5 " with a trailing space.
        /// </summary>
        private static string GetVersionString(Version zvmVersion)
        {
            if(zvmVersion == null)
            {
                return String.Empty;
            }

            int build = zvmVersion.Build;
            string buildSuffix = build == 0 ? String.Empty : $"U{build}";
            return $"{zvmVersion.Major}.{zvmVersion.Minor} {buildSuffix}";
        }
    }
}
