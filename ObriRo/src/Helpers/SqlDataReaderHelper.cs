using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace ObriRo.Helpers
{
    /// <summary>
    /// Typed reads of one column of the current row of a SqlDataReader.
    /// </summary>
    public static class SqlDataReaderHelper
    {
        /// <summary>
        /// Throws SqlNullValueException, naming the column, when the value is NULL.
        /// </summary>
        public static T ReadNotNull<T>(SqlDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                throw new SqlNullValueException($"Column '{reader.GetName(ordinal)}' (index {ordinal}) is NULL");
            }

            return reader.GetFieldValue<T>(ordinal);
        }

        /// <summary>
        /// Returns default(T), null for a string, when the value is NULL.
        /// </summary>
        public static T ReadNullable<T>(SqlDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? default : reader.GetFieldValue<T>(ordinal);
        }

        /// <summary>
        /// SQL Server has no unsigned type, so the value is stored in a wider signed column and
        /// converted here; a negative or too large value throws OverflowException.
        /// </summary>
        public static uint ReadUintNotNull(SqlDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                throw new SqlNullValueException($"Column '{reader.GetName(ordinal)}' (index {ordinal}) is NULL");
            }

            return Convert.ToUInt32(reader.GetValue(ordinal));
        }

        /// <summary>
        /// Enums are stored as their numeric value.
        /// </summary>
        public static T ReadEnum<T>(SqlDataReader reader, int ordinal) where T : struct, Enum
        {
            if (reader.IsDBNull(ordinal))
            {
                throw new SqlNullValueException($"Column '{reader.GetName(ordinal)}' (index {ordinal}) is NULL");
            }

            return (T)Enum.ToObject(typeof(T), reader.GetValue(ordinal));
        }
    }
}
