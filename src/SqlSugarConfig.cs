/*
 * Holds the SqlSugar connection settings with defaults and turns them into a SqlSugar
 * ConnectionConfig. IsValid throws on a bad combination and otherwise returns true. GetSugarConfig
 * picks a connection-string builder by DbType. It also installs entity hooks that rename columns
 * and tables to underscore form and mark nullable reference properties as nullable columns. The
 * hooks read EnableUnderline when SqlSugar invokes them, not when the config is built.
 */
using Config;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Data.Common;
using System.Reflection;

namespace Data.SqlSugar
{
    public class SqlSugarConfig : BaseConfig
    {
        public override string Key { get; set; } = "sugar-config"; // 配置项的键
        public string Host { get; set; } = ".";
        public string Username { get; set; } = "sa";
        public string Password { get; set; } = "123456";
        public string Database { get; set; } = "winmdb";
        public string InstanceName { get; set; } = "";
        public int ConnectTimeout { get; set; } = 10;
        public bool TrustServerCertificate { get; set; } = true;
        public bool Pooling { get; set; } = true;
        public int MaxPoolSize { get; set; } = 100;
        public int MinPoolSize { get; set; } = 5;
        public bool IntegratedSecurity { get; set; } = false;

        /// <summary>
        /// The converter writes the enum as its name and reads either a case-insensitive name or a
        /// defined integer, throwing on anything else.
        /// </summary>
        [JsonConverter(typeof(DbTypeConverter))]
        public DbType DbType { get; set; } = DbType.SqlServer;
        public bool IsAutoCloseConnection { get; set; } = true;
        public bool EnableLogging { get; set; } = true;
        public InitKeyType InitKeyType { get; set; } = InitKeyType.Attribute;
        public bool EnableUnderline { get; set; } = true;
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Never returns false: every failed check throws, so callers must catch exceptions rather
        /// than test the result.
        /// </summary>
        public override bool IsValid()
        {
            if (DbType != DbType.SqlServer)
                throw new Exception("当前配置类仅适用于 SQL Server 数据库类型");
            // With integrated security the username and password are not checked, because
            // GetConnectionString does not use them in that case.
            if (!IntegratedSecurity)
            {
                if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
                {
                    throw new Exception("非集成安全性下，用户名密码不能为空");
                }
            }
            return true;
        }

        public ConnectionConfig GetSugarConfig()
        {
            // Every DbType other than SqlServer takes the generic builder with MySQL-style keys.
            return new ConnectionConfig
            {
                ConnectionString = DbType == DbType.SqlServer ? GetConnectionString() : GetMySqlConnectionString(),
                DbType = this.DbType,
                IsAutoCloseConnection = this.IsAutoCloseConnection,
                InitKeyType = this.InitKeyType,
                ConfigureExternalServices = new ConfigureExternalServices
                {
                    EntityService = (x, p) =>
                    {
                        // 字段以下划线分割
                        if (EnableUnderline)
                        {
                            p.DbColumnName = UtilMethods.ToUnderLine(p.DbColumnName, false);
                        }

                        // Primary keys are skipped so they stay non-null. The flag is only ever
                        // set to true, so nullability set elsewhere, such as by attributes, is
                        // never cleared. For example, a `string?` property in a nullable-enabled
                        // context reports WriteState Nullable.
                        if (!p.IsPrimarykey && new NullabilityInfoContext().Create(x).WriteState is NullabilityState.Nullable)
                        {
                            p.IsNullable = true;
                        }
                    },
                    EntityNameService = (type, entity) =>
                    {
                        // 默认表名以下划线分割
                        if (EnableUnderline)
                        {
                            entity.DbTableName = UtilMethods.ToUnderLine(entity.DbTableName, false);
                        }
                    }
                },
                MoreSettings = new ConnMoreSettings()
                {
                    IsWithNoLockQuery = true, // 全部SqlServer查询默认有WITH(NOLOCK)
                    SqlServerCodeFirstNvarchar = true// SqlServer创建自动长度nvarchar，否则nvarchar(50)
                },
            };
        }

        private string GetConnectionString()
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrEmpty(InstanceName) ? Host : Host + "\\" + InstanceName,
                InitialCatalog = Database,
                Pooling = Pooling,
                MinPoolSize = MinPoolSize,
                MaxPoolSize = MaxPoolSize,
                ConnectTimeout = ConnectTimeout,
                TrustServerCertificate = TrustServerCertificate,
                MultipleActiveResultSets = true // 启用 MARS
            };

            if (IntegratedSecurity)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {

                // Username and Password are copied without checks here; IsValid is where empty
                // values are rejected.
                builder.UserID = Username;
                builder.Password = Password;
            }

            return builder.ConnectionString;
        }

        private string GetMySqlConnectionString()
        {
            // The keys are written literally into a generic builder. InstanceName, pooling,
            // timeout and certificate settings are not part of this string.
            var builder = new DbConnectionStringBuilder
            {
                ["server"] = Host,
                ["database"] = Database,
                ["user"] = Username,
                ["password"] = Password,
                ["charset"] = "utf8mb4"
            };
            return builder.ConnectionString;
        }
    }
}
