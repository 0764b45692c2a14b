// Stand-in for the SqlSugar package (not served here; see README): the client, only what src calls.
// Values go as parameters; SqlServer runs on Microsoft.Data.SqlClient, others on MySqlConnector.
using Microsoft.Data.SqlClient;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SqlSugar
{
    /// <summary>
    /// Offers only a few of the package's client members. Queryable, Insertable and Updateable here
    /// take no further options, such as Where or IgnoreColumns, and build their SQL text at once.
    /// </summary>
    public class SqlSugarClient
    {
        public SqlSugarClient(ConnectionConfig config, Action<SqlSugarClient> configAction)
        {
            Ado = new AdoProvider(config, Aop);
            DbMaintenance = new DbMaintenanceProvider(Ado);
            CodeFirst = new CodeFirstProvider(Ado);
            configAction(this);
        }

        public AopProvider Aop { get; } = new AopProvider();
        public AdoProvider Ado { get; }
        public DbMaintenanceProvider DbMaintenance { get; }
        public CodeFirstProvider CodeFirst { get; }

        public SugarQueryable<T> Queryable<T>() where T : class, new()
        {
            return new SugarQueryable<T>(Ado);
        }

        public SugarCommand Insertable<T>(T entity) where T : class, new()
        {
            return Insertable(new List<T> { entity });
        }

        public SugarCommand Insertable<T>(List<T> entities) where T : class, new()
        {
            var map = new EntityMap(typeof(T), Ado.Config);
            var values = new List<object>();
            string columns = string.Join(", ", map.Columns.Select(c => Ado.Quote(c.DbColumnName)));
            var rows = entities.Select(e => "(" + string.Join(", ", map.Columns.Select(c => Ado.Parameter(values, c.Property.GetValue(e)))) + ")");
            return new SugarCommand(Ado, $"INSERT INTO {Ado.Quote(map.Table)} ({columns}) VALUES {string.Join(", ", rows)}", values);
        }

        public SugarCommand Updateable<T>(T entity) where T : class, new()
        {
            return Updateable(new List<T> { entity });
        }

        /// <summary>
        /// 按主键更新；执行时返回匹配到的行数
        /// </summary>
        public SugarCommand Updateable<T>(List<T> entities) where T : class, new()
        {
            var map = new EntityMap(typeof(T), Ado.Config);
            var values = new List<object>();
            var statements = entities.Select(e => $"UPDATE {Ado.Quote(map.Table)} SET "
                + string.Join(", ", map.Columns.Where(c => !c.IsPrimarykey).Select(c => Ado.Assign(values, c, e)))
                + " WHERE " + string.Join(" AND ", map.Keys.Select(c => Ado.Assign(values, c, e))));
            return new SugarCommand(Ado, string.Join("; ", statements), values);
        }
    }

    public class AdoProvider
    {
        private readonly AopProvider _aop;

        internal AdoProvider(ConnectionConfig config, AopProvider aop)
        {
            Config = config;
            _aop = aop;
        }

        internal ConnectionConfig Config { get; }
        internal bool IsSqlServer => Config.DbType == DbType.SqlServer;
        internal string DatabaseName => (string)Builder()[DatabaseKey];
        private string DatabaseKey => IsSqlServer ? "Initial Catalog" : "Database";
        public SqlStackTrace SqlStackTrace { get; } = new SqlStackTrace();

        public bool IsValidConnection()
        {
            try
            {
                Connect(false).Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps the synchronous Run in Task.Run on a thread-pool thread; the package's async calls
        /// use the providers' asynchronous ADO.NET methods instead.
        /// </summary>
        internal Task<T> RunAsync<T>(string sql, List<object> values, Func<DbCommand, T> work)
        {
            string caller = FirstMethodOutside();
            return Task.Run(() => Run(sql, values, work, false, caller));
        }

        internal string Parameter(List<object> values, object value)
        {
            values.Add(value);
            return "@p" + (values.Count - 1);
        }

        internal string Assign(List<object> values, EntityColumnInfo column, object entity)
        {
            return Quote(column.DbColumnName) + " = " + Parameter(values, column.Property.GetValue(entity));
        }

        internal string Quote(string name)
        {
            return IsSqlServer ? "[" + name + "]" : "`" + name + "`";
        }

        /// <summary>
        /// Maps only int, long and string, with every string column 255 characters long, and throws
        /// NotSupportedException for any other type; the package's code first maps many more CLR
        /// types.
        /// </summary>
        internal string ColumnType(Type type)
        {
            switch (Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type))
            {
                case TypeCode.Int32: return "INT";
                case TypeCode.Int64: return "BIGINT";
                case TypeCode.String: return IsSqlServer && Config.MoreSettings?.SqlServerCodeFirstNvarchar == true ? "NVARCHAR(255)" : "VARCHAR(255)";
                default: throw new NotSupportedException(type.Name);
            }
        }

        private DbConnectionStringBuilder Builder()
        {
            return IsSqlServer ? new SqlConnectionStringBuilder(Config.ConnectionString) : new MySqlConnectionStringBuilder(Config.ConnectionString);
        }

        private DbConnection Connect(bool withoutDatabase)
        {
            var builder = Builder();
            if (withoutDatabase)
            {
                builder.Remove(DatabaseKey);
            }
            DbConnection connection = IsSqlServer ? new SqlConnection(builder.ConnectionString) : new MySqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Opens a new connection for each statement and disposes it afterwards, whatever
        /// IsAutoCloseConnection says; in the package, false leaves the connection open until the
        /// caller closes it.
        /// </summary>
        internal T Run<T>(string sql, List<object> values, Func<DbCommand, T> work, bool withoutDatabase = false, string caller = null)
        {
            SqlStackTrace.FirstMethodName = caller ?? FirstMethodOutside();
            try
            {
                using (var connection = Connect(withoutDatabase))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Count; i++)
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@p" + i;
                        parameter.Value = values[i] ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    T result = work(command);
                    _aop.OnLogExecuted?.Invoke(sql, command.Parameters.Cast<DbParameter>().ToArray());
                    return result;
                }
            }
            catch (Exception exception)
            {
                var error = new SqlSugarException(sql, exception);
                _aop.OnError?.Invoke(error);
                throw error;
            }
        }

        private static string FirstMethodOutside()
        {
            return new StackTrace().GetFrames()
                .Select(frame => frame.GetMethod())
                .First(method => method != null && method.DeclaringType?.Assembly != typeof(AdoProvider).Assembly)
                .Name;
        }
    }

    public class DbMaintenanceProvider
    {
        private readonly AdoProvider _ado;

        internal DbMaintenanceProvider(AdoProvider ado)
        {
            _ado = ado;
        }

        public void CreateDatabase()
        {
            string name = _ado.DatabaseName;
            string sql = _ado.IsSqlServer ? "IF DB_ID(@p0) IS NULL CREATE DATABASE " : "CREATE DATABASE IF NOT EXISTS ";
            _ado.Run(sql + _ado.Quote(name), new List<object> { name }, command => command.ExecuteNonQuery(), true);
        }
    }

    public class CodeFirstProvider
    {
        private readonly AdoProvider _ado;

        internal CodeFirstProvider(AdoProvider ado)
        {
            _ado = ado;
        }

        /// <summary>
        /// Leaves a table that already exists as it is; the package's InitTables also adds the
        /// columns that the class has and the table lacks.
        /// </summary>
        public void InitTables<T>()
        {
            var map = new EntityMap(typeof(T), _ado.Config);
            var columns = map.Columns.Select(c => $"{_ado.Quote(c.DbColumnName)} {_ado.ColumnType(c.Property.PropertyType)} {(c.IsNullable ? "NULL" : "NOT NULL")}").ToList();
            if (map.Keys.Any())
            {
                columns.Add($"PRIMARY KEY ({string.Join(", ", map.Keys.Select(c => _ado.Quote(c.DbColumnName)))})");
            }
            string sql = _ado.IsSqlServer ? "IF OBJECT_ID(@p0) IS NULL CREATE TABLE " : "CREATE TABLE IF NOT EXISTS ";
            _ado.Run($"{sql}{_ado.Quote(map.Table)} ({string.Join(", ", columns)})", new List<object> { map.Table }, command => command.ExecuteNonQuery());
        }
    }

    public class SugarQueryable<T> where T : class, new()
    {
        private readonly AdoProvider _ado;
        private readonly EntityMap _map;

        internal SugarQueryable(AdoProvider ado)
        {
            _ado = ado;
            _map = new EntityMap(typeof(T), ado.Config);
        }

        public List<T> ToList()
        {
            return Read("", new List<object>());
        }

        public int Count()
        {
            return _ado.Run("SELECT COUNT(*)" + From(), new List<object>(), command => Convert.ToInt32(command.ExecuteScalar()));
        }

        public List<T> ToPageList(int pageNumber, int pageSize, ref int totalNumber, ref int totalPage)
        {
            totalNumber = Count();
            totalPage = (totalNumber + pageSize - 1) / pageSize;
            string order = " ORDER BY " + string.Join(", ", _map.Keys.Select(c => _ado.Quote(c.DbColumnName)));
            string page = _ado.IsSqlServer ? " OFFSET @p0 ROWS FETCH NEXT @p1 ROWS ONLY" : " LIMIT @p0, @p1";
            return Read(order + page, new List<object> { (pageNumber - 1) * pageSize, pageSize });
        }

        private string From()
        {
            bool noLock = _ado.IsSqlServer && _ado.Config.MoreSettings?.IsWithNoLockQuery == true;
            return " FROM " + _ado.Quote(_map.Table) + (noLock ? " WITH(NOLOCK)" : "");
        }

        private List<T> Read(string tail, List<object> values)
        {
            string columns = string.Join(", ", _map.Columns.Select(c => _ado.Quote(c.DbColumnName)));
            return _ado.Run("SELECT " + columns + From() + tail, values, command =>
            {
                var list = new List<T>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var item = new T();
                        for (int i = 0; i < _map.Columns.Count; i++)
                        {
                            var property = _map.Columns[i].Property;
                            if (!reader.IsDBNull(i))
                            {
                                property.SetValue(item, Convert.ChangeType(reader.GetValue(i), Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                            }
                        }
                        list.Add(item);
                    }
                }
                return list;
            });
        }
    }

    public class SugarCommand
    {
        private readonly AdoProvider _ado;
        private readonly string _sql;
        private readonly List<object> _values;

        internal SugarCommand(AdoProvider ado, string sql, List<object> values)
        {
            _ado = ado;
            _sql = sql;
            _values = values;
        }

        public int ExecuteCommand()
        {
            return _ado.Run(_sql, _values, command => command.ExecuteNonQuery());
        }

        public Task<int> ExecuteCommandAsync()
        {
            return _ado.RunAsync(_sql, _values, command => command.ExecuteNonQuery());
        }
    }

    /// <summary>
    /// 表名取类名、列名取属性名、主键取特性，再经 ConfigureExternalServices 的两个回调
    /// </summary>
    internal class EntityMap
    {
        public EntityMap(Type type, ConnectionConfig config)
        {
            var services = config.ConfigureExternalServices;
            var entity = new EntityInfo { DbTableName = type.Name };
            services?.EntityNameService?.Invoke(type, entity);
            Table = entity.DbTableName;
            foreach (var property in type.GetProperties())
            {
                var column = new EntityColumnInfo
                {
                    Property = property,
                    DbColumnName = property.Name,
                    IsPrimarykey = property.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey == true
                };
                services?.EntityService?.Invoke(property, column);
                Columns.Add(column);
            }
        }

        public string Table { get; }
        public List<EntityColumnInfo> Columns { get; } = new List<EntityColumnInfo>();
        public IEnumerable<EntityColumnInfo> Keys => Columns.Where(c => c.IsPrimarykey);
    }
}
