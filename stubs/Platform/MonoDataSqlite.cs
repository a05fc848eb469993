// Stand-in for Mono.Data.Sqlite, the SQLite provider of the phone platform: it hands on to
// Microsoft.Data.Sqlite, which takes the same "Data Source=..." connection strings.
namespace Mono.Data.Sqlite
{
    public class SqliteConnection : Microsoft.Data.Sqlite.SqliteConnection
    {
        public SqliteConnection(string connectionString) : base(connectionString)
        {
        }
    }
}
