using MySqlConnector;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

#nullable enable

namespace Data.SqlSugar.Tests
{
    public class UserRow
    {
        [SugarColumn(IsPrimaryKey = true)]
        public int Id { get; set; }
        public string UserName { get; set; } = "";
        /// <summary>
        /// The only property the create test expects to map to a nullable column; UserName, with
        /// its non-null default, is expected NOT NULL.
        /// </summary>
        public string? Note { get; set; }
    }

    /// <summary>
    /// 连 scripts/mariadb.sh 启动的 MariaDB，每个测试用自己的数据库
    /// </summary>
    public class SugarTests
    {
        private static SqlSugarConfig Config(string name)
        {
            return new SqlSugarConfig { DbType = DbType.MySql, Host = "127.0.0.1", Username = "sugar", Password = "sugar-pass", Database = "sugar_test_" + name, EnableLogging = false };
        }

        private static object? Admin(string sql, string database)
        {
            using (var connection = new MySqlConnection("server=127.0.0.1;user=sugar;password=sugar-pass"))
            {
                connection.Open();
                var command = new MySqlCommand(sql, connection);
                command.Parameters.AddWithValue("@db", database);
                return command.ExecuteScalar();
            }
        }

        private static Sugar Fresh(SqlSugarConfig config)
        {
            // Identifiers cannot be bound as parameters, so the name goes into the SQL text inside
            // backticks.
            Admin($"DROP DATABASE IF EXISTS `{config.Database}`", config.Database);
            var sugar = new Sugar(config);
            sugar.CreateDatabase();
            sugar.CreateTable<UserRow>();
            return sugar;
        }

        private static List<UserRow> Rows(int first, int count)
        {
            // For example, Rows(1, 3) gives Ids 1, 2 and 3 named user1, user2 and user3.
            return Enumerable.Range(first, count).Select(i => new UserRow { Id = i, UserName = "user" + i }).ToList();
        }

        [Fact]
        public void CreatesDatabaseAndTableWithUnderlineNamesAndNullableColumns()
        {
            var config = Config("create");
            var sugar = Fresh(config);

            // A second CreateTable on the existing table is expected not to throw.
            sugar.CreateTable<UserRow>();

            Assert.True(sugar.TestConnection());
            // Expects lower snake-case names in declaration order, UserRow to user_row and
            // UserName to user_name, with only note nullable.
            Assert.Equal("user_row.id NO,user_row.user_name NO,user_row.note YES", Admin(
                "SELECT GROUP_CONCAT(TABLE_NAME, '.', COLUMN_NAME, ' ', IS_NULLABLE ORDER BY ORDINAL_POSITION) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @db",
                config.Database));
        }

        [Fact]
        public void GetDbLogsEachStatementAndFailureWithItsCallingMethod()
        {
            var config = Config("log");
            // Turns on logging. Console.SetOut captures the Log lines, and the finally block
            // restores the console even when an assertion throws.
            config.EnableLogging = true;
            var sugar = Fresh(config);
            var output = new StringWriter();
            var console = Console.Out;

            Console.SetOut(output);
            try
            {
                sugar.Insert(new UserRow { Id = 1 });
                // The same key 1 again breaks the primary key, so this must throw and log an ERROR
                // line.
                Assert.ThrowsAny<Exception>(() => sugar.Insert(new UserRow { Id = 1 }));
            }
            finally
            {
                Console.SetOut(console);
            }

            // Expects the calling method found for each statement to be named Insert, on both the
            // success line and the failure line.
            Assert.Contains("[DEBUG] [SQL: Insert] INSERT INTO", output.ToString());
            Assert.Contains("[ERROR] [SQL: Insert] INSERT INTO", output.ToString());
        }

        [Fact]
        public void ReadsAllCountsAndPagesInKeyOrder()
        {
            var sugar = Fresh(Config("read"));
            sugar.Insert(Rows(1, 45));
            int total = 0;
            int totalPage = 0;

            // Page 5 with size 10 skips (5 - 1) * 10 = 40 rows and returns keys 41 to 45;
            // totalPage = (45 + 10 - 1) / 10 = 5.
            var page = sugar.GetPaged<UserRow>(5, 10, ref total, ref totalPage);

            Assert.Equal(45, sugar.GetAll<UserRow>().Count);
            Assert.Equal(45, sugar.GetCount<UserRow>());
            Assert.Equal((45, 5), (total, totalPage));
            Assert.Equal(new[] { 41, 42, 43, 44, 45 }, page.Select(r => r.Id));
        }

        [Fact]
        public async Task InsertsOneAndManyRowsAndAsyncToo()
        {
            var sugar = Fresh(Config("insert"));

            sugar.Insert(new UserRow { Id = 1, UserName = "one" });
            sugar.Insert(Rows(2, 2));
            await sugar.InsertAsync(new UserRow { Id = 4 });
            await sugar.InsertAsync(Rows(5, 2));

            // 1 + 2 + 1 + 2 rows from the four sync and async inserts.
            Assert.Equal(6, sugar.GetCount<UserRow>());
            Assert.Equal("one", sugar.GetAll<UserRow>()[0].UserName);
        }

        [Fact]
        public async Task AFailedInsertAsyncThrowsToTheAwaitingCaller()
        {
            var config = Config("insert");
            // With a wrong password no connection opens, so the same database name as the insert
            // test is never touched; the failure must reach the await.
            config.Password = "wrong";

            await Assert.ThrowsAnyAsync<Exception>(() => new Sugar(config).InsertAsync(new UserRow()));
        }

        [Fact]
        public void UpdatesOneAndManyRowsByKey()
        {
            var sugar = Fresh(Config("update"));
            sugar.Insert(Rows(1, 3));

            sugar.Update(new UserRow { Id = 1, UserName = "a" });
            sugar.Update(new List<UserRow> { new UserRow { Id = 2, UserName = "b", Note = "n" } });

            // Update writes every non-key column: row 1 keeps a null Note, which concatenates as
            // "", row 2 becomes "b" plus "n", and row 3 is untouched.
            Assert.Equal("a,bn,user3", string.Join(",", sugar.GetAll<UserRow>().Select(r => r.UserName + r.Note)));
        }

        [Fact]
        public void InsertOrUpdateIntoANonEmptyTableInsertsNewKeysAndUpdatesKnownOnes()
        {
            var sugar = Fresh(Config("upsert"));
            sugar.Insert(Rows(1, 2));

            sugar.InsertOrUpdate(new UserRow { Id = 1, UserName = "a" });
            sugar.InsertOrUpdate(new UserRow { Id = 3, UserName = "c" });
            sugar.InsertOrUpdate(new List<UserRow> { new UserRow { Id = 2, UserName = "b" }, new UserRow { Id = 4, UserName = "d" } });

            // Keys 1 and 2 already exist and are expected to be updated, while 3 and 4 are
            // expected to be inserted.
            Assert.Equal("a,b,c,d", string.Join(",", sugar.GetAll<UserRow>().Select(r => r.UserName)));
        }

        [Fact]
        public void OverwriteConfigPointsAWrongPasswordAtWorkingSettings()
        {
            var config = Config("overwrite");
            // Creates the database with two rows through the good config; wrong then points at the
            // same database with a bad password.
            Fresh(config).Insert(Rows(1, 2));
            var wrong = Config("overwrite");
            wrong.Password = "wrong";
            var sugar = new Sugar(wrong);

            Assert.False(sugar.TestConnection());
            // After the working settings replace the wrong ones, the same Sugar instance is
            // expected to reach the table and count both rows.
            sugar.OverwriteConfig(config.GetSugarConfig());
            Assert.Equal(2, sugar.GetCount<UserRow>());
        }
    }
}
