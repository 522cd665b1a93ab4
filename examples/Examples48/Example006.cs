// 006: SQL through the query server (started by scripts/services.sh on the port of xQueryClient.xml).
using System;
using System.Data;
using System.IO;
using MySqlClient;

static class Example006
{
    public static int Run()
    {
        // The client loads its settings from xQueryClient.xml beside the program before any proxy
        // is created.
        QueryClient.InitializeClient(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xQueryClient.xml"));

        // A proxy on the mysql database runs the script that creates t006_example and its table.
        new MySqlClientProxy("mysql").ExecuteScript(
            "DROP DATABASE IF EXISTS t006_example; CREATE DATABASE t006_example;" +
            "CREATE TABLE t006_example.sample (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(40), result DOUBLE);");

        var db = new MySqlClientProxy("t006_example");
        foreach (var s in new[] { "glucose", "sodium", "potassium" })
        {
            // Clears the previous row's parameters, so each insert binds only its own name and
            // result.
            db.ClearParameters();
            db.AddWithValue("name", s);
            // The result is the name's length times 1.5: glucose gives 10.5, sodium 9 and
            // potassium 13.5.
            db.AddWithValue("result", s.Length * 1.5);
            Console.WriteLine("inserted id " + db.Insert("INSERT INTO sample (name, result) VALUES (@name, @result)"));
        }
        foreach (DataRow r in db.DtQuery("SELECT id, name, result FROM sample ORDER BY id").Rows)
            Console.WriteLine(r["id"] + " " + r["name"] + " " + r["result"]);
        // Three rows were inserted, so this prints 3.
        Console.WriteLine("count: " + db.GetScalarInt("SELECT COUNT(*) FROM sample"));

        // Drops the database through the same proxy.
        db.ExecuteScript("DROP DATABASE t006_example");
        return 0;
    }
}
