// Stand-in for the host platform (BOS): the context, its value types and small helpers.
using System;
using System.Globalization;

namespace Kingdee.BOS
{
    public enum DatabaseType { MS_SQL_Server, Oracle, Oracle9, Oracle10, SQLite }

    public enum KDDbType { AnsiString, String, Int32, Int64, DateTime, Decimal, udt_inttable, udt_varchartable }

    public class OrganizationInfo
    {
        public long ID { get; set; }
    }

    /// <summary>The caller's session: DBId is the path of the SQLite database file.</summary>
    public class Context
    {
        public string DBId { get; set; }
        public long UserId { get; set; }
        public CultureInfo UserLocale { get; set; } = new CultureInfo(2052);
        public DatabaseType DatabaseType { get; set; } = DatabaseType.SQLite;
        public OrganizationInfo CurrentOrganizationInfo { get; set; } = new OrganizationInfo();
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name;
            Value = value;
            IsTable = dbType == KDDbType.udt_inttable || dbType == KDDbType.udt_varchartable;
        }

        public SqlParam(string name, System.Data.DbType dbType, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }

        /// <summary>A table-valued parameter: its array goes to fn_StrSplit as a row set.</summary>
        internal bool IsTable { get; private set; }
    }

    public class KDException : Exception
    {
        public KDException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; private set; }
    }

    public class LocaleValue
    {
        public LocaleValue(string value, int lcid)
        {
            Value = value;
            LCID = lcid;
        }

        public string Value { get; private set; }

        public int LCID { get; private set; }

        public override string ToString()
        {
            return Value;
        }
    }

    public static class SequentialGuid
    {
        public static Guid NewGuid()
        {
            return Guid.NewGuid();
        }
    }

    /// <summary>The platform's ORM session; the stand-in keeps no session state.</summary>
    public class SessionScope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
