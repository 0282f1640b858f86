/*
 * Runs DbUtil and the database-writing managers against a SqlServer.Database, opened from a
 * temporary file with the schema.sql found next to the test binaries and served over TDS.
 * SqlFixture builds the database, starts the TDS server on a port picked at start, and hands out a
 * connection string. Its Dispose stops the server, then the database, then deletes the file. The
 * tests first drive DbUtil's scripts and queries directly. They then let a Director and a
 * PushPingManager write counts and pings through the same connection string, reading rows back by
 * TaskId so each test only sees its own rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Push.Director;
using Xunit;

namespace Push.Tests
{
    /// <summary>
    /// The stand-in SQL Server on a free loopback port, over a new database with the shipped schema.
    /// </summary>
    public sealed class SqlFixture : IDisposable
    {
        /// <summary>
        /// A new GUID name per fixture instance gives each fixture its own database file in the
        /// temp folder.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly SqlServer.Database database;
        private readonly SqlServer.TdsServer server;

        public SqlFixture()
        {
            database = new SqlServer.Database(file, Path.Combine(AppContext.BaseDirectory, "schema.sql"));
            server = new SqlServer.TdsServer(database);
            // Start(0) returns the port actually bound, and that port goes into the Data Source.
            // Encrypt=False and a 5-second connect timeout apply to every connection the tests
            // open with this string.
            ConnectionString = string.Format("Data Source=127.0.0.1,{0};User ID=push;Password=push;Encrypt=False;Connect Timeout=5", server.Start(0));
        }

        public string ConnectionString { get; private set; }

        public void Dispose()
        {
            // The server is stopped before the database it serves is disposed, and the file is
            // deleted only after both have let go of it.
            server.Dispose();
            database.Dispose();
            File.Delete(file);
        }
    }

    public class DatabaseTests : IClassFixture<SqlFixture>, IClassFixture<ServerFixture>
    {
        private readonly SqlFixture sql;
        private readonly ServerFixture push;
        private readonly DbUtil db;

        public DatabaseTests(SqlFixture sql, ServerFixture push)
        {
            this.sql = sql;
            this.push = push;
            db = new DbUtil(sql.ConnectionString);
            // Installs the in-memory log appender so the tests can search the lines DbUtil and the
            // managers log.
            Log.Start();
        }

        private int Count(string table, string taskId)
        {
            // Counts the rows of table that carry taskId by mapping each row to a one-element list
            // and counting the lists. The table name is pasted into the SQL text, while taskId is
            // bound as @taskId.
            return db.GetFromDb("SELECT TaskId FROM " + table + " WHERE TaskId = @taskId", r => new List<string> { r.GetString(0) }, new[] { new SqlParameter("@taskId", taskId) }).Count;
        }

        [Fact]
        public void ScriptsRunAndValuesAndRowsReadBack()
        {
            // Three rows: two for 'db-a' with ClientId 'C9', and one for 'db-b' with a NULL
            // ClientId, which the assertions below read back.
            Assert.True(db.ExecuteScript("INSERT INTO dbo.Pings(TaskId, ClientId, RoundTripMs, MessagesInQueue) VALUES('db-a', 'C9', 12.5, 3), ('db-a', 'C9', 20, 0), ('db-b', NULL, 7, 1)"));
            Assert.Equal(3, db.GetFromDb<int>("SELECT COUNT(*) FROM dbo.Pings WHERE TaskId LIKE 'db-%'"));
            Assert.Equal("C9", db.GetFromDb<string>("SELECT ClientId FROM dbo.Pings WHERE TaskId = 'db-a'"));
            // A NULL column reads back as null for string, while a query with no rows reads back
            // as 0 for int.
            Assert.Null(db.GetFromDb<string>("SELECT ClientId FROM dbo.Pings WHERE TaskId = 'db-b'"));
            Assert.Equal(0, db.GetFromDb<int>("SELECT MessagesInQueue FROM dbo.Pings WHERE TaskId = 'none'"));
            // With @most = 5 both 'db-a' rows pass (MessagesInQueue 3 and 0), and ORDER BY
            // RoundTripMs returns them as 12.5 then 20.
            var rows = db.GetFromDb("SELECT RoundTripMs, MessagesInQueue FROM dbo.Pings WHERE TaskId = @taskId AND MessagesInQueue <= @most ORDER BY RoundTripMs",
                r => new List<object> { r.GetDouble(0), r.GetInt32(1) }, new[] { new SqlParameter("@taskId", "db-a"), new SqlParameter("@most", 5) });
            Assert.Equal(new[] { 12.5, 20.0 }, rows.Select(r => (double)r[0]));
            Assert.Equal(new[] { 3, 0 }, rows.Select(r => (int)r[1]));
            // Passing null as the mapper to the List<object> overload still gives one entry per
            // row, here 2.
            Assert.Equal(2, db.GetFromDb<List<object>>("SELECT TaskId FROM dbo.Pings WHERE TaskId = 'db-a'", null).Count);
        }

        [Fact]
        public void FailingStatementsAreLoggedWithTheirSql()
        {
            // ExecuteScript reports a failing statement by returning false, and logs the
            // statement's SQL as a line of its own.
            Assert.False(db.ExecuteScript("INSERT INTO dbo.NoSuchTable VALUES (1)"));
            Assert.Contains(Log.Lines("INSERT INTO dbo.NoSuchTable VALUES (1)"), l => l == "INSERT INTO dbo.NoSuchTable VALUES (1)");
            // Unlike ExecuteScript, both GetFromDb forms let the SqlException escape.
            Assert.Throws<SqlException>(() => db.GetFromDb<int>("SELECT NoSuchColumn FROM dbo.Pings"));
            Assert.Throws<SqlException>(() => db.GetFromDb("SELECT * FROM dbo.Nothing", r => new List<object>()));
            Assert.Throws<ArgumentNullException>(() => new DbUtil("").ExecuteScript("SELECT 1"));
        }

        [Fact]
        public void ManagersWriteTheirCountsAndPingsToTheDatabase()
        {
            // The Director's managers and the ping manager get the fixture's connection string, so
            // their writes land in the tables queried below under director.SignOn.
            using (var director = new Director(push.Port, sql.ConnectionString))
            using (var pings = new PushPingManager(director.Controller, director.SignOn, 100, sql.ConnectionString))
            {
                Assert.True(director.Controller.Connect(3000));
                director.Controller.CreateAnonymousSession(ServerFixture.Version, "Decimal", "GBP");
                Assert.True(Wait.Until(() => director.Session.SessionEstablished));
                director.Controller.SetRefreshPeriod(200);
                director.Controller.CreateMarketInfoSubscription(new long[] { 5002 });
                director.Controller.CreateMarketPriceSubscription(new long[] { 5002 }, 1, 1);
                pings.Start();
                // Exactly 10 market information messages for market 5002 must be counted before
                // the minute is closed, which is why the MarketInfo row below carries 10.
                Assert.True(Wait.Until(() => director.MarketInfo.NumberOfMessages == 10));
                Assert.True(Wait.Until(() => Count("dbo.Pings", director.SignOn) >= 2));

                // Prices close their minute as they arrive; market information on the next call.
                var minute = DateTime.UtcNow.Minute;
                // Waits up to 61 seconds for the UTC minute to change, enough for any point in the
                // current minute to reach the next one.
                Assert.True(Wait.Until(() => DateTime.UtcNow.Minute != minute, 61000));
                // Closing the minute writes the MarketInfo row and resets MessagesOfLastMinute to
                // 0, as the next two assertions check.
                director.MarketInfo.LogCountersOnMinuteRollover(false);
                Assert.Equal(0, director.MarketInfo.MessagesOfLastMinute);
                Assert.Equal(10, db.GetFromDb("SELECT MessageCount FROM dbo.PriceChangeMetrics WHERE TaskId = @taskId AND MetricType = 'MarketInfo'",
                    r => new List<int> { r.GetInt32(0) }, new[] { new SqlParameter("@taskId", director.SignOn) }).Single().Single());
                // PriceChange rows are polled for rather than read once, since prices close their
                // minute only as further prices arrive.
                Assert.True(Wait.Until(() => db.GetFromDb("SELECT ItemCount FROM dbo.PriceChangeMetrics WHERE TaskId = @taskId AND MetricType = 'PriceChange'",
                    r => new List<int> { r.GetInt32(0) }, new[] { new SqlParameter("@taskId", director.SignOn) }).Any(r => r.Single() > 0)));
                // With a database configured, no ping round-trip lines appear under this SignOn in
                // the log.
                Assert.Empty(Log.Lines(director.SignOn + ": Ping roundtrip="));
            }
        }
    }
}
