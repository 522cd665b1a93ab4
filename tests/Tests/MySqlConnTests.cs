/*
 * Exercises MySqlCon against a live MySQL server. Each test gets a fresh database holding an items
 * table (id, name, qty), made in the constructor and dropped in Dispose. The tests cover the
 * synchronous and async query and command methods, the exception messages they raise when a
 * statement fails, and RunMySqlScriptAsync. Its progress reports are captured by Report into
 * reports, so a test can check exactly what was reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MySql.Conn;
using xLab.Enums;
using Xunit;

// 001 MySqlCon on MariaDB (127.0.0.1:3306, backend/backend); each run has its own t001_ database.
public class MySqlConnTests : IDisposable
{
    const string Server = "Server=127.0.0.1;Port=3306;User ID=backend;Password=backend";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own database; eight hex
    /// digits of a new Guid keep runs from sharing one.
    /// </summary>
    readonly string db = "t001_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly string conn;
    readonly MySqlCon con = new MySqlCon();
    readonly List<(State, string)> reports = new List<(State, string)>();

    public MySqlConnTests()
    {
        // A constructor cannot await, so it blocks with Wait. This first statement uses the
        // server-only string because the database does not exist yet.
        con.NonQuery(Server, $"CREATE DATABASE {db}").Wait();
        conn = $"{Server};Database={db}";
        con.NonQuery(conn, "CREATE TABLE items (id INT PRIMARY KEY, name VARCHAR(20), qty INT)").Wait();
    }

    public void Dispose() => con.NonQuery(Server, $"DROP DATABASE {db}").Wait();

    string Script(string sql)
    {
        // The file is named after the test's own database, so tests do not overwrite each other's
        // scripts.
        var path = Path.Combine(Path.GetTempPath(), db + ".sql");
        File.WriteAllText(path, sql);
        return path;
    }

    /// <summary>
    /// Matches the shape of the progress callback but keeps only the state and message, so a test
    /// can assert the exact reports.
    /// </summary>
    void Report(State s, string msg, long total, long done) => reports.Add((s, msg));

    [Fact]
    public async Task QueriesReadAndChangeRows()
    {
        Assert.Equal(2, await con.InsertAsync(conn, "INSERT INTO items VALUES (1,'a',1),(2,'b',2)"));
        Assert.True(await con.NonQueryAsync(conn, "INSERT INTO items VALUES (3,'c',3)"));
        Assert.True(await con.NonQuery(conn, "DELETE FROM items WHERE id=2"));
        // After the delete, rows 1 and 3 remain with qty 1 and 3, so this makes them 10 and 30.
        Assert.True(await con.UpdateAsync(conn, "UPDATE items SET qty=qty*10"));

        var dt = MySqlCon.dtQuery(conn, "SELECT id, qty FROM items ORDER BY id");
        Assert.Equal(new[] { "1:10", "3:30" }, dt.Rows.Cast<System.Data.DataRow>().Select(r => $"{r["id"]}:{r["qty"]}"));
        var dt2 = await con.DtQueryAsync(conn, "SELECT name FROM items WHERE qty > 20");
        Assert.Equal("c", Assert.Single(dt2.Rows.Cast<System.Data.DataRow>())["name"]);
    }

    [Fact]
    public async Task BadStatementsRaiseTheMethodsMessages()
    {
        const string bad = "SELECT * FROM missing";
        Assert.StartsWith("Error Quering Database Error: Table", Assert.Throws<Exception>(() => MySqlCon.dtQuery(conn, bad)).Message);
        Assert.StartsWith("Error Quering Database Error: Table", (await Assert.ThrowsAsync<Exception>(() => con.DtQueryAsync(conn, bad))).Message);
        // The four command methods have different result types, but all fit Func<string, string,
        // Task>; each must throw with the failing statement in its message.
        foreach (var run in new Func<string, string, Task>[] { con.NonQueryAsync, con.NonQuery, con.InsertAsync, con.UpdateAsync })
            Assert.StartsWith($"Error executing command: {bad} MySQL error:Table", (await Assert.ThrowsAsync<Exception>(() => run(conn, bad))).Message);
    }

    [Fact]
    public async Task ScriptWithUserVariablesRunsAndReportsSuccess()
    {
        // @base is 40, so row 1 gets qty 42; @n then reads 42, so row 2 gets 84. The blank line
        // between statements must not break the script.
        var path = Script("SET @base := 40;\nINSERT INTO items VALUES (1, 'x', @base + 2);\n\nSET @n := (SELECT qty FROM items WHERE id = 1);\nINSERT INTO items VALUES (2, 'y', @n * 2);\n");
        Assert.True(await con.RunMySqlScriptAsync(conn, path, Report));
        // A successful run reports exactly once, with Success and the script path followed by "
        // Completed".
        Assert.Equal((State.Success, path + " Completed"), Assert.Single(reports));
        Assert.Equal(84, MySqlCon.dtQuery(conn, "SELECT qty FROM items WHERE id = 2").Rows[0][0]);
    }

    [Fact]
    public async Task ScriptServerErrorReportsErrorAndReturnsFalse()
    {
        // The first insert is valid, but the second names a table that does not exist. The run
        // must return false with a single Error report that names that table and ends with the
        // script path.
        var path = Script("INSERT INTO items VALUES (1, 'x', 1);\nINSERT INTO nowhere VALUES (1);\n");
        Assert.False(await con.RunMySqlScriptAsync(conn + ";", path, Report));
        var (state, msg) = Assert.Single(reports);
        Assert.Equal(State.Error, state);
        Assert.Contains("nowhere", msg);
        Assert.EndsWith(" In Script File: " + path, msg);
    }
}
