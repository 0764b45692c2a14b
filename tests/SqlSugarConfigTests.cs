/*
 * Unit tests of SqlSugarConfig that need no database server. They cover its JSON form, where
 * DbType is written by name and read back from a lowercase name or from its number; its IsValid
 * rule; and the connection strings GetSugarConfig builds. Those strings are parsed back with each
 * driver's own builder so that fields are compared rather than raw text.
 */
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Newtonsoft.Json;
using SqlSugar;
using System;
using Xunit;

namespace Data.SqlSugar.Tests
{
    public class SqlSugarConfigTests
    {
        /// <summary>
        /// The value is spliced in raw, so the caller supplies the JSON quotes: "\"mysql\"" is a
        /// string token, while "1" is a number.
        /// </summary>
        private static SqlSugarConfig Load(string dbType)
        {
            return JsonConvert.DeserializeObject<SqlSugarConfig>("{\"DbType\": " + dbType + "}");
        }

        [Fact]
        public void SavesAndLoadsAsJsonWithDbTypeByName()
        {
            string json = JsonConvert.SerializeObject(new SqlSugarConfig { DbType = DbType.MySql, Database = "shop" });

            Assert.Contains("\"DbType\":\"MySql\"", json);
            var loaded = JsonConvert.DeserializeObject<SqlSugarConfig>(json);
            Assert.Equal((DbType.MySql, "shop"), (loaded.DbType, loaded.Database));
            Assert.Equal(DbType.MySql, Load("\"mysql\"").DbType);
            // (int)DbType.MySql is 1 in the enum used here, so this reads {"DbType": 1}.
            Assert.Equal(DbType.MySql, Load(((int)DbType.MySql).ToString()).DbType);
        }

        /// <summary>
        /// Each input must throw JsonSerializationException: 42 is a number that no DbType member
        /// has, null cannot fill the enum, and the string "42" names no member.
        /// </summary>
        [Theory]
        [InlineData("42")]
        [InlineData("null")]
        [InlineData("\"42\"")]
        public void DbTypeConverterRefusesWhatNamesNoDbType(string dbType)
        {
            Assert.Throws<JsonSerializationException>(() => Load(dbType));
        }

        [Fact]
        public void IsValidAcceptsOnlySqlServerWithCredentialsOrIntegratedSecurity()
        {
            // Invalid settings are expected to throw rather than return false;
            // Assert.Throws<Exception> passes only for exactly System.Exception, not for a
            // subclass.
            Assert.True(new SqlSugarConfig().IsValid());
            Assert.True(new SqlSugarConfig { IntegratedSecurity = true, Username = "", Password = "" }.IsValid());
            Assert.Throws<Exception>(() => new SqlSugarConfig { DbType = DbType.MySql }.IsValid());
            // An empty password without IntegratedSecurity must throw, while the same empty
            // strings above pass once IntegratedSecurity is true.
            Assert.Throws<Exception>(() => new SqlSugarConfig { Password = "" }.IsValid());
        }

        [Fact]
        public void GetSugarConfigBuildsTheConnectionStringOfTheDbType()
        {
            var server = new SqlConnectionStringBuilder(
                new SqlSugarConfig { Host = "db", InstanceName = "SQLEXPRESS", Username = "u", Password = "p" }.GetSugarConfig().ConnectionString);
            var integrated = new SqlConnectionStringBuilder(
                new SqlSugarConfig { Host = "db", IntegratedSecurity = true }.GetSugarConfig().ConnectionString);
            // The password holds ';' and '=', so reading back "p;w=d" through
            // MySqlConnectionStringBuilder shows the value was escaped and not split into extra
            // keys.
            var mysql = new SqlSugarConfig { DbType = DbType.MySql, Host = "127.0.0.1", Database = "shop", Password = "p;w=d" }.GetSugarConfig();
            var builder = new MySqlConnectionStringBuilder(mysql.ConnectionString);

            // InstanceName is expected to be joined to Host with a backslash, giving DataSource
            // "db\SQLEXPRESS".
            Assert.Equal(("db\\SQLEXPRESS", "u", "p", false), (server.DataSource, server.UserID, server.Password, server.IntegratedSecurity));
            Assert.Equal(("db", "", true), (integrated.DataSource, integrated.UserID, integrated.IntegratedSecurity));
            Assert.Equal((DbType.MySql, "127.0.0.1", "shop", "p;w=d"), (mysql.DbType, builder.Server, builder.Database, builder.Password));
        }
    }
}
