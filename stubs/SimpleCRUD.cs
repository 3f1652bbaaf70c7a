// Stand-in for Dapper.SimpleCRUD, which no registry here serves: Insert, RecordCount and GetListPaged
// as ChannelService calls them, written on Dapper for the SQLite stand-in (SqliteDBFactory).
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Dapper
{
    public static class SimpleCRUD
    {
        /// <summary>
        /// 插入一行（表名为类名，id为自增键），返回新的id
        /// </summary>
        public static int? Insert<TEntity>(this IDbConnection connection, TEntity entity)
        {
            // Every property except one named exactly "id" is inserted. Dapper.SimpleCRUD also
            // leaves out properties marked [IgnoreInsert], [NotMapped] or [ReadOnly].
            string[] columns = typeof(TEntity).GetProperties().Select(p => p.Name).Where(n => n != "id").ToArray();
            return connection.ExecuteScalar<int?>($"insert into {typeof(TEntity).Name} ({string.Join(",", columns)}) values (@{string.Join(",@", columns)}); select last_insert_rowid()", entity);
        }

        public static int RecordCount<TEntity>(this IDbConnection connection, string conditions, object parameters)
        {
            return connection.ExecuteScalar<int>($"select count(*) from {typeof(TEntity).Name} {conditions}", parameters);
        }

        public static IEnumerable<TEntity> GetListPaged<TEntity>(this IDbConnection connection, int pageNumber, int rowsPerPage, string conditions, string orderby, object parameters)
        {
            orderby = string.IsNullOrWhiteSpace(orderby) ? "id" : orderby;
            return connection.Query<TEntity>($"select * from {typeof(TEntity).Name} {conditions} order by {orderby} limit {rowsPerPage} offset {(pageNumber - 1) * rowsPerPage}", parameters);
        }
    }
}
