// 001 MySqlCon on the running MariaDB: a table, rows in and out, and a .sql script with @user variables.
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using MySql.Conn;

static class Example001
{
    public static async Task<int> Run()
    {
        // This connection string has no database and is used to drop and create one; conn adds the
        // database for the table work.
        const string server = "Server=127.0.0.1;Port=3306;User ID=backend;Password=backend";
        const string conn = server + ";Database=t001_example";
        var con = new MySqlCon();
        // Dropping first lets a second run start from an empty database.
        await con.NonQueryAsync(server, "DROP DATABASE IF EXISTS t001_example");
        await con.NonQueryAsync(server, "CREATE DATABASE t001_example");
        await con.NonQueryAsync(conn, "CREATE TABLE tests (code VARCHAR(10) PRIMARY KEY, name VARCHAR(40), price DECIMAL(8,2))");
        Console.WriteLine("inserted: " + await con.InsertAsync(conn, "INSERT INTO tests VALUES ('GLU','Glucose',4.50),('HBA1C','HbA1c',12.00)"));

        string script = Path.Combine(Path.GetTempPath(), "t001_example.sql");
        // The script raises every price by 10 percent and rounds to cents, so GLU goes from 4.50
        // to 4.95 and HBA1C from 12.00 to 13.20. TSH is inserted after the update, so it stays at
        // 9.80.
        File.WriteAllText(script, "SET @rise := 1.10;\nUPDATE tests SET price = ROUND(price * @rise, 2);\n"
            + "SET @code := 'TSH';\nINSERT INTO tests VALUES (@code, 'Thyroid stimulating hormone', 9.80);\n");
        // The callback prints each state and message, and ok decides the exit code.
        bool ok = await con.RunMySqlScriptAsync(conn, script, (state, msg, total, done) => Console.WriteLine($"script: {state} {msg}"));

        foreach (DataRow r in (await con.DtQueryAsync(conn, "SELECT * FROM tests ORDER BY code")).Rows)
            Console.WriteLine($"  {r["code"],-6} {r["name"],-30} {r["price"]}");
        // Removes the database again; the script file stays in the temp folder.
        await con.NonQueryAsync(server, "DROP DATABASE t001_example");
        return ok ? 0 : 1;
    }
}
