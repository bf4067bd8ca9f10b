using System;

namespace WellaRio.Oracle.Query
{
    /// <summary>
    /// A query that cannot be answered from the recovered data.
    /// </summary>
    public sealed class SqlQueryException : Exception
    {
        /// <summary>
        /// The message is shown to the caller as the reason the query failed.
        /// </summary>
        public SqlQueryException(string message) : base(message)
        {
        }
    }
}
