// Stand-in for the SQL Server database, which can't be had here: SQLite connections with the database file
// attached as `cloud`, so that the code's [cloud].[Function] and DBNotifyMessage SQL runs as written.
using Core.DataAccess.Model;
using Dapper;
using Microsoft.Data.Sqlite;
using System.Data;

namespace Core.DataAccess
{
    public class SqliteDBFactory : IDBFactory
    {
        private string databaseFile;

        public SqliteDBFactory(string databaseFile)
        {
            this.databaseFile = databaseFile;
        }

        public IDbConnection Create()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            connection.Execute("ATTACH DATABASE @databaseFile AS cloud", new { databaseFile });
            return connection;
        }
    }
}
