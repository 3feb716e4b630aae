/*
 * Exception types that carry only a message, one for database connection failures and one for
 * update failures.
 */
using System;

namespace ObriRo.Worker.Exceptions
{
    public class DatabaseConnectionException : Exception
    {
        public DatabaseConnectionException(string message) : base(message)
        { }
    }

    public class DatabaseUpdateException : Exception
    {
        public DatabaseUpdateException(string message) : base(message)
        { }
    }
}
