// Stand-in for the maker's xEngine framework: the key, error, query type and SQL text option
// enumerations that 006_MySqlClient and the query server (stubs/QueryServer) share.
using System;

namespace xEngine.Framework
{
    public enum kvKey { None = 0, Guid = 1 }

    public enum kvErrorCode { Success = 0, NoAck = 1, Error = 2 }

    public enum kvQueryType
    {
        None = 0, Update, ReleaseLock, ExecuteScript, NonQuery, QueryDataTable,
        QueryScalarInt, QueryScalarString, Insert, PullBinaryObject, PushBinaryObject
    }

    /// <summary>How ToSqlParamString writes a value: Quotes makes it a quoted, escaped SQL string,
    /// Brackets puts it in parentheses.</summary>
    [Flags]
    public enum eStringAfiOptions { None = 0, Brackets = 1, Quotes = 2 }
}
