// Stand-in for the SqlSugar package (not served here; see README): settings and mapping types src uses.
using System;
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SqlSugar
{
    /// <summary>
    /// Has only two values; the package's DbType names many more databases, such as Sqlite, Oracle
    /// and PostgreSQL.
    /// </summary>
    public enum DbType
    {
        SqlServer,
        MySql
    }

    public enum InitKeyType
    {
        Attribute
    }

    public class ConnectionConfig
    {
        public string ConnectionString { get; set; }
        public DbType DbType { get; set; }
        public bool IsAutoCloseConnection { get; set; }
        public InitKeyType InitKeyType { get; set; }
        public ConfigureExternalServices ConfigureExternalServices { get; set; }
        public ConnMoreSettings MoreSettings { get; set; }
    }

    public class ConnMoreSettings
    {
        public bool IsWithNoLockQuery { get; set; }
        public bool SqlServerCodeFirstNvarchar { get; set; }
    }

    public class ConfigureExternalServices
    {
        public Action<PropertyInfo, EntityColumnInfo> EntityService { get; set; }
        public Action<Type, EntityInfo> EntityNameService { get; set; }
    }

    public class EntityInfo
    {
        public string DbTableName { get; set; }
    }

    public class EntityColumnInfo
    {
        internal PropertyInfo Property { get; set; }
        public string DbColumnName { get; set; }
        public bool IsPrimarykey { get; set; }
        public bool IsNullable { get; set; }
    }

    /// <summary>
    /// Carries only IsPrimaryKey; the package's SugarColumn also has settings such as ColumnName,
    /// IsNullable and IsIgnore.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }
    }

    public class SqlSugarException : Exception
    {
        public SqlSugarException(string sql, Exception inner) : base(inner.Message, inner)
        {
            Sql = sql;
        }

        public string Sql { get; }
    }

    public class AopProvider
    {
        public Action<string, DbParameter[]> OnLogExecuted { get; set; }
        public Action<SqlSugarException> OnError { get; set; }
    }

    public class SqlStackTrace
    {
        public string FirstMethodName { get; internal set; }
    }

    public static class UtilMethods
    {
        public static string ToUnderLine(string str, bool isToUpper = false)
        {
            string name = Regex.Replace(str, "(?<=[a-z0-9])([A-Z])", "_$1");
            return isToUpper ? name.ToUpperInvariant() : name.ToLowerInvariant();
        }
    }
}
