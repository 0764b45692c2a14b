using Logger;
using SqlSugar;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Data.SqlSugar
{
    /// <summary>
    /// Creates a new SqlSugarClient for every call, so each operation runs on its own client and
    /// calls share no transaction.
    /// </summary>
    public class Sugar
    {
        private readonly SqlSugarConfig _config;
        private ConnectionConfig _connectionConfig;

        public Sugar(SqlSugarConfig config)
        {
            _config = config;
            _connectionConfig = config.GetSugarConfig();
        }

        /// <summary>
        /// Replaces only the connection settings; logging still follows EnableLogging from the
        /// config given to the constructor.
        /// </summary>
        public void OverwriteConfig(ConnectionConfig config)
        {
            _connectionConfig = config;
        }

        /// <summary>
        /// 测试连接
        /// </summary>
        /// <returns></returns>
        public bool TestConnection()
        {
            return GetDb().Ado.IsValidConnection();
        }

        public SqlSugarClient GetDb()
        {
            // The Aop hooks are attached per client, so logging applies only to clients built by
            // this method.
            return new SqlSugarClient(_connectionConfig, db =>
            {
                if (_config.EnableLogging)
                {
                    db.Aop.OnLogExecuted = (sql, pars) =>
                    {
                        Log.Debug($"[SQL: {db.Ado.SqlStackTrace.FirstMethodName}] " + sql);
                    };
                    db.Aop.OnError = (exp) =>
                    {
                        Log.Error($"[SQL: {db.Ado.SqlStackTrace.FirstMethodName}] " + exp.Sql, exp);
                    };
                }
            });
        }

        /// <summary>
        /// 创建数据库
        /// </summary>
        public void CreateDatabase()
        {
            GetDb().DbMaintenance.CreateDatabase();
        }

        /// <summary>
        /// 创建表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public void CreateTable<T>() where T : class
        {
            GetDb().CodeFirst.InitTables<T>();
        }

        /// <summary>
        /// 获取表中所有数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public List<T> GetAll<T>() where T : class, new()
        {
            return GetDb().Queryable<T>().ToList();
        }

        /// <summary>
        /// 获取表中指定分页数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="pageNumber">页码</param>
        /// <param name="pageSize">每页记录数</param>
        /// <param name="total">数据总记录数</param>
        /// <param name="totalPage">总的页数</param>
        /// <returns></returns>
        public List<T> GetPaged<T>(int pageNumber, int pageSize, ref int total, ref int totalPage) where T : class, new()
        {
            // pageNumber starts at 1; total and totalPage are filled by the query, for example 45
            // rows with pageSize 10 gives totalPage 5.
            return GetDb().Queryable<T>().ToPageList(pageNumber, pageSize, ref total, ref totalPage);
        }

        /// <summary>
        /// 获取表中数据总数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public int GetCount<T>() where T : class, new()
        {
            return GetDb().Queryable<T>().Count();
        }

        /// <summary>
        /// 新增一条记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        public void Insert<T>(T entity) where T : class, new()
        {
            GetDb().Insertable<T>(entity).ExecuteCommand();
        }

        /// <summary>
        /// 新增多条记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void Insert<T>(List<T> entities) where T : class, new()
        {
            GetDb().Insertable<T>(entities).ExecuteCommand();
        }

        /// <summary>
        /// 异步新增多条记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public Task InsertAsync<T>(List<T> entities) where T : class, new()
        {
            return GetDb().Insertable<T>(entities).ExecuteCommandAsync();
        }

        /// <summary>
        /// 异步新增一条记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        public Task InsertAsync<T>(T entity) where T : class, new()
        {
            return GetDb().Insertable<T>(entity).ExecuteCommandAsync();
        }

        /// <summary>
        /// 新增或更新一条记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        public void InsertOrUpdate<T>(T entity) where T : class, new()
        {
            // Updateable matches the row by primary key; when none matches, the entity is inserted.
            if (GetDb().Updateable<T>(entity).ExecuteCommand() == 0)
            {
                Insert(entity);
            }
        }

        /// <summary>
        /// 新增或更新多条记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void InsertOrUpdate<T>(List<T> entities) where T : class, new()
        {
            foreach (var entity in entities)
            {
                InsertOrUpdate(entity);
            }
        }

        /// <summary>
        /// 更新一条记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        public void Update<T>(T entity) where T : class, new()
        {
            // Updateable matches the row by primary key, so the entity must carry its key values.
            GetDb().Updateable<T>(entity).ExecuteCommand();
        }

        /// <summary>
        /// 更新多条记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void Update<T>(List<T> entities) where T : class, new()
        {
            GetDb().Updateable<T>(entities).ExecuteCommand();
        }
    }
}
