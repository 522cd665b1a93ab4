/*
 * Exercises MySqlClientProxy through QueryClient against a query-server process that the fixture
 * launches under mono on a free loopback port. QueryServerFixture writes the client's XML
 * settings, starts the server, waits until the port accepts connections and recreates a
 * per-checkout database. It can stop and restart the server during a test, and it drops the
 * database when disposed. MySqlClientTests shares one fixture and covers parameterised statements,
 * scripts, blob round trips, checkout locks, server error text, and the connection events raised
 * while the server is down, back, or dropping connections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MySqlClient;
using Xunit;

// Runs its own query server (stubs/QueryServer) on a free port, so the reconnect test can stop it. Its
// database and settings file are named after the checkout's folder, so two checkouts don't share them.
public class QueryServerFixture : IDisposable
{
    /// <summary>
    /// The test assembly's folder, where QueryServer.exe is looked for.
    /// </summary>
    static readonly string m_dir = Path.GetDirectoryName(new Uri(typeof(QueryServerFixture).Assembly.CodeBase).LocalPath);
    /// <summary>
    /// Five levels above the assembly folder; every non-alphanumeric character becomes an
    /// underscore so the result is a plain identifier usable unquoted in SQL.
    /// </summary>
    public static readonly string Db = "t006_" + Regex.Replace(Path.GetFileName(Path.GetFullPath(Path.Combine(m_dir, "../../../../.."))), "[^A-Za-z0-9]", "_");
    /// <summary>
    /// Picked once per fixture and reused on every restart, so the XML settings written below stay
    /// valid.
    /// </summary>
    public readonly int Port = FreePort();
    readonly string m_xml = Path.Combine(Path.GetTempPath(), Db + "_xQueryClient.xml");
    Process m_server;

    public QueryServerFixture()
    {
        // QueryClient must be initialised from this file before any proxy is used; it points the
        // client at this fixture's port.
        File.WriteAllText(m_xml, "<XQUERYCLIENT><qs><qsip>127.0.0.1</qsip><qsport>" + Port + "</qsport></qs></XQUERYCLIENT>");
        QueryClient.InitializeClient(m_xml);
        StartServer();
        // If database setup throws, the server is killed before the exception leaves the
        // constructor, since xUnit won't dispose a fixture that failed to construct.
        try { new MySqlClientProxy("mysql").ExecuteScript("DROP DATABASE IF EXISTS " + Db + "; CREATE DATABASE " + Db + ";"); }
        catch { StopServer(); throw; }
    }

    static int FreePort()
    {
        // Binding port 0 lets the system pick a free port; the listener is stopped at once, so the
        // port is free when chosen but not reserved.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void StartServer()
    {
        // A no-op while a process is held, so Dispose and the retry test's finally block can call
        // it unconditionally.
        if (m_server != null) return;
        m_server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(m_dir, "QueryServer.exe") + "\" \"" + m_xml + "\"") { UseShellExecute = false });
        var sw = Stopwatch.StartNew();
        // Tries a TCP connect every 200 ms for up to 30 seconds; the first success returns,
        // otherwise startup is reported as failed.
        while (sw.Elapsed.TotalSeconds < 30)
        {
            try { using (new TcpClient("127.0.0.1", Port)) return; }
            catch (SocketException) { Thread.Sleep(200); }
        }
        throw new Exception("Query server did not start");
    }

    public void StopServer()
    {
        // Needs a running server: m_server must have been set by StartServer.
        m_server.Kill();
        m_server.WaitForExit(10000);
        m_server = null;
    }

    public void Dispose()
    {
        // Restarted first because a test may have left the server stopped, and the drop goes
        // through it.
        StartServer();
        new MySqlClientProxy("mysql").ExecuteScript("DROP DATABASE IF EXISTS " + Db);
        StopServer();
        File.Delete(m_xml);
    }
}

public class MySqlClientTests : IClassFixture<QueryServerFixture>
{
    readonly QueryServerFixture m_fx;
    /// <summary>
    /// Every test uses the fixture's database through this proxy; parameters added to it stay until
    /// ClearParameters.
    /// </summary>
    readonly MySqlClientProxy m_db = new MySqlClientProxy(QueryServerFixture.Db);

    public MySqlClientTests(QueryServerFixture fx_) { m_fx = fx_; }

    void Table(string name_, string columns_)
    {
        // Dropping and recreating gives each test an empty table whose ids start at 1.
        m_db.ExecuteScript("DROP TABLE IF EXISTS " + name_ + "; CREATE TABLE " + name_ + " (id INT AUTO_INCREMENT PRIMARY KEY, " + columns_ + ");");
    }

    [Fact]
    public void QueriesInsertUpdateDeleteAndScripts()
    {
        Table("sample", "name VARCHAR(40), result INT");
        var ids = new List<int>();
        foreach (var n in new[] { "glucose", "sodium", "potassium" })
        {
            m_db.ClearParameters();
            m_db.AddWithValue("name", n);
            // Parameter names are accepted with and without the @ prefix.
            m_db.AddWithValue("@result", n.Length);
            ids.Add(m_db.Insert("INSERT INTO sample (name, result) VALUES (@name, @result)"));
        }
        m_db.ClearParameters();
        // Insert returns the new AUTO_INCREMENT id, so three inserts into a fresh table give 1, 2,
        // 3.
        Assert.Equal(new[] { 1, 2, 3 }, ids);

        Assert.True(m_db.Update("UPDATE sample SET result = result * 10 WHERE id > 1"));
        Assert.True(m_db.Delete("DELETE FROM sample WHERE id = 1"));
        Assert.True(m_db.NonQuery("INSERT INTO sample (name, result) VALUES ('chloride', 8)"));
        Assert.True(m_db.ExecuteScript("UPDATE sample SET result = 1 WHERE id = 4; INSERT INTO sample (name) VALUES ('urea');"));

        DataTable dt = m_db.DtQuery("SELECT name, result FROM sample ORDER BY id");
        // Traced: id 1 is deleted, ids 2 and 3 become 60 and 90, chloride becomes id 4 and is then
        // set to 1, and urea is id 5 with a NULL result, shown as empty.
        Assert.Equal(new[] { "sodium:60", "potassium:90", "chloride:1", "urea:" },
            dt.Rows.Cast<DataRow>().Select(r => r["name"] + ":" + r["result"]));
        Assert.Equal(4, m_db.GetScalarInt("SELECT COUNT(*) FROM sample"));
        Assert.Equal("potassium", m_db.GetScalarString("SELECT name FROM sample WHERE result = 90"));
    }

    [Fact]
    public void ParametersIncludingNullReachTheQuery()
    {
        Table("param", "txt VARCHAR(40), note VARCHAR(40), at DATETIME");
        m_db.ClearParameters();
        // A quote, a backslash and a percent sign show the value reaches the row unchanged.
        m_db.SetAndAdd("txt", "O'Brien \\ 50%", m_db);
        m_db.SetAndAdd("note", null, m_db);
        m_db.AddWithValue("at", new DateTime(2024, 2, 29, 13, 5, 0));
        m_db.Insert("INSERT INTO param (txt, note, at) VALUES (@txt, @note, @at)");
        // @note_null reads back as "true", so SetAndAdd with null also defines a parameter named
        // after the field with a _null suffix.
        DataTable dt = m_db.DtQuery("SELECT txt, note, at, @note_null AS flag FROM param");
        m_db.ClearParameters();

        DataRow row = dt.Rows.Cast<DataRow>().Single();
        Assert.Equal("O'Brien \\ 50%", row["txt"]);
        Assert.Equal(DBNull.Value, row["note"]);
        Assert.Equal(new DateTime(2024, 2, 29, 13, 5, 0), row["at"]);
        Assert.Equal("true", row["flag"]);
    }

    [Fact]
    public void PushedAttachmentIsPulledBackByteForByte()
    {
        Table("attachment", "data LONGBLOB");
        // 300,000 bytes cycling through the byte range check a large blob in both directions.
        var bytes = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        Assert.True(m_db.PushAttachment("INSERT INTO attachment (data) VALUES (@BinaryBlob)", new MemoryStream(bytes)));
        Assert.Equal(bytes, m_db.PullAttachment("SELECT data FROM attachment WHERE id = 1"));
    }

    [Fact]
    public void CheckOutLocksUntilReleased()
    {
        Table("orders", "name VARCHAR(40)");
        m_db.NonQuery("INSERT INTO orders (name) VALUES ('a'), ('b')");

        // The lock on id 2 under ORD2 is now held by m_db, and the query's rows come back with it.
        Assert.Equal("b", m_db.CheckOut(2, "ORD2", 1, "SELECT name FROM orders WHERE id = 2").Rows[0]["name"]);
        var other = new MySqlClientProxy(QueryServerFixture.Db);
        // A second proxy asking for the same lock id throws, while a different id is granted to
        // it.
        var ex = Assert.Throws<Exception>(() => other.CheckOut(2, "ORD2", 1, "SELECT name FROM orders WHERE id = 2"));
        Assert.StartsWith("Checkout Error:", ex.Message);
        Assert.Equal("a", other.CheckOut(1, "ORD1", 1, "SELECT name FROM orders WHERE id = 1").Rows[0]["name"]);

        m_db.ReleaseLock(2);
        // Once m_db releases it, lock 2 can be taken by the other proxy.
        Assert.Equal(1, other.CheckOut(2, "ORD2", 1, "SELECT name FROM orders WHERE id = 2").Rows.Count);
        other.ReleaseLock(2);
        other.ReleaseLock(1);
    }

    [Fact]
    public void BadStatementRaisesTheServersMessage()
    {
        // The server's MySQL message comes back in the exception, after a prefix naming the
        // failing proxy call.
        var ex = Assert.Throws<Exception>(() => m_db.DtQuery("SELEC 1"));
        Assert.StartsWith("QueryDt Error:", ex.Message);
        Assert.Contains("SQL syntax", ex.Message);
        ex = Assert.Throws<Exception>(() => m_db.GetScalarInt("SELECT x FROM no_such_table"));
        Assert.Contains("no_such_table", ex.Message);
        // A failed request leaves the proxy usable for the next one.
        Assert.Equal(2, m_db.GetScalarInt("SELECT 2"));
    }

    [Fact]
    public void RequestsRetryWhileTheServerIsDownAndSucceedOnceItIsBack()
    {
        var seen = new List<eConnectionEvent>();
        // Events may be raised on other threads, so every access to the list takes a lock.
        EventHandler<ConnectionEventArgs> onStatus = (s, e) => { lock (seen) seen.Add(e.ConnectionStatus); };
        ConnectionEvent.ConnectionStatus += onStatus;
        try
        {
            Assert.Equal(5, m_db.GetScalarInt("SELECT 5"));
            lock (seen) Assert.Contains(eConnectionEvent.Connected, seen);

            m_fx.StopServer();
            lock (seen) seen.Clear();
            // Run on a pool thread because the call keeps retrying, and so blocks, while the
            // server is stopped.
            Task<int> pending = Task.Run(() => new MySqlClientProxy(QueryServerFixture.Db).GetScalarInt("SELECT 7"));
            // Within 20 seconds the client must report a failed connection and a reconnect attempt
            // while the request is still pending.
            Assert.True(SpinWait.SpinUntil(() => { lock (seen) return seen.Contains(eConnectionEvent.ConnectionFailed); }, 20000));
            lock (seen) Assert.Contains(eConnectionEvent.Reconnecting, seen);
            Assert.False(pending.IsCompleted);

            m_fx.StartServer();
            // After the restart the same request finishes with 7, and Connected is the last event
            // raised.
            Assert.True(pending.Wait(30000));
            Assert.Equal(7, pending.Result);
            lock (seen) Assert.Equal(eConnectionEvent.Connected, seen.Last());

            // a server that takes each connection and drops it: the request gives up with an error
            m_fx.StopServer();
            // Listens on the fixture's port and closes each accepted connection; stopping the
            // listener ends the accept loop through its SocketException.
            var dropper = new TcpListener(System.Net.IPAddress.Loopback, m_fx.Port);
            dropper.Start();
            Task.Run(() => { try { while (true) dropper.AcceptTcpClient().Close(); } catch (SocketException) { } });
            Task<int> dropped = Task.Run(() => new MySqlClientProxy(QueryServerFixture.Db).GetScalarInt("SELECT 8"));
            // Against this listener the request gives up within 30 seconds, and Wait wraps its
            // Connection Error in an AggregateException.
            var ex = Assert.Throws<AggregateException>(() => dropped.Wait(30000));
            dropper.Stop();
            Assert.Contains("Connection Error", ex.InnerException.Message);
        }
        finally
        {
            // The handler is removed and the server restarted even if an assertion failed, so
            // later tests and Dispose find the server running.
            ConnectionEvent.ConnectionStatus -= onStatus;
            m_fx.StartServer();
        }
    }
}
