// Stand-in for the maker's xEngine framework: object.ToSqlParamString, which writes a value as the
// SQL text the query server (stubs/QueryServer) puts in place of its @name in the query.
using System;
using System.Globalization;

namespace xEngine.Framework
{
    public static class SqlParamExtensions
    {
        /// <summary>null (or DBNull) gives NULL; other values their invariant text, made a quoted,
        /// escaped SQL string by Quotes and put in parentheses by Brackets.</summary>
        public static string ToSqlParamString(this object value_, eStringAfiOptions opts_)
        {
            if (value_ == null || value_ is DBNull) return "NULL";

            string s;
            if (value_ is DateTime) s = ((DateTime)value_).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
            else if (value_ is bool) s = (bool)value_ ? "1" : "0";
            else if (value_ is IFormattable) s = ((IFormattable)value_).ToString(null, CultureInfo.InvariantCulture);
            else s = value_.ToString();

            if ((opts_ & eStringAfiOptions.Quotes) != 0) s = "'" + s.Replace("\\", "\\\\").Replace("'", "''") + "'";
            if ((opts_ & eStringAfiOptions.Brackets) != 0) s = "(" + s + ")";
            return s;
        }
    }
}
