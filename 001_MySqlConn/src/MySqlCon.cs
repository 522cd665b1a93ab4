/*
 * Runs SQL text against a MySQL server through MySqlConnector, taking the connection string on
 * each call. Every public method opens its own connection inside a using block, so no connection
 * or other state is shared between calls. Reads fill a DataTable through a data adapter, while
 * commands go through ExecuteNonQueryAsync, with MySqlException rewrapped as a plain Exception
 * that keeps only the message. RunMySqlScriptAsync sends a whole file as one command and reports
 * the outcome through a callback. BuildScript separates a script's DELIMITER blocks from its
 * ordinary lines.
 */
using MySqlConnector;
using xLab.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MySql.Conn
{
    public class MySqlCon
    {
        /// <summary>
        /// Blocks the caller while it opens the connection and fills the table, and returns the
        /// table once Fill has finished.
        /// </summary>
        public static DataTable dtQuery(string conn, string qString)
        {
            DataTable dt = new DataTable();
            using (MySqlConnection cn = new MySqlConnection(conn))
            {

                cn.Open();
                // The adapter is built on a connection that is already open, so Fill uses that
                // connection and does not open or close it itself.
                MySqlDataAdapter mda = new MySqlDataAdapter(qString, cn);
                try
                {
                    mda.Fill(dt);
                    return dt;

                }
                catch (MySqlException ex)
                {
                    throw new Exception("Error Quering Database Error: " + ex.Message);

                }

            }
        }


        /// <summary>
        /// Opens the connection synchronously, then runs the blocking Fill on a thread-pool thread.
        /// </summary>
        public async Task<DataTable> DtQueryAsync(string conn, string qString)
        {
            DataTable dt = new DataTable();
            using (MySqlConnection cn = new MySqlConnection(conn))
            {
                cn.Open();
                MySqlDataAdapter da = new MySqlDataAdapter(qString, cn);

                try
                {
                    // The task is awaited inside the using block, so the connection is disposed
                    // only after Fill completes.
                    await Task.Run(() =>
                    {
                        return da.Fill(dt);
                    });

                    return dt;
                }
                catch (MySqlException ex)
                {
                    throw new Exception("Error Quering Database Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Gives true on success and throws on a MySqlException, so the returned value is never
        /// false.
        /// </summary>
        public async Task<bool> NonQueryAsync(string conn, string qString)
        {
            using (MySqlConnection cn = new MySqlConnection(conn))
            {
                using (MySqlCommand cmd = new MySqlCommand(qString, cn))
                {
                    cn.Open();
                    try
                    {
                        await cmd.ExecuteNonQueryAsync();
                        return true;
                    }
                    catch (MySqlException ex)
                    {
                        throw new Exception(string.Format("Error executing command: {0} MySQL error:{1}", qString, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Has the same body as NonQueryAsync and is also asynchronous, despite its name.
        /// </summary>
        public async Task<bool> NonQuery(string conn, string qString)
        {
            using (MySqlConnection cn = new MySqlConnection(conn))
            {
                using (MySqlCommand cmd = new MySqlCommand(qString, cn))
                {
                    cn.Open();
                    try
                    {
                        await cmd.ExecuteNonQueryAsync();
                        return true;
                    }
                    catch (MySqlException ex)
                    {
                        throw new Exception(string.Format("Error executing command: {0} MySQL error:{1}", qString, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQueryAsync, so inserting three rows gives
        /// 3.
        /// </summary>
        public async Task<int> InsertAsync(string conn, string qString)
        {
            using (MySqlConnection cn = new MySqlConnection(conn))
            {
                using (MySqlCommand cmd = new MySqlCommand(qString, cn))
                {
                    cn.Open();
                    try
                    {
                        var id = await cmd.ExecuteNonQueryAsync();
                        return id;

                    }
                    catch (MySqlException ex)
                    {
                        throw new Exception(string.Format("Error executing command: {0} MySQL error:{1}", qString, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Follows the NonQueryAsync pattern: true on success, an Exception that includes the SQL
        /// text on a MySqlException.
        /// </summary>
        public async Task<bool> UpdateAsync(string conn, string qString)
        {
            using (MySqlConnection cn = new MySqlConnection(conn))
            {
                using (MySqlCommand cmd = new MySqlCommand(qString, cn))
                {
                    cn.Open();
                    try
                    {
                        await cmd.ExecuteNonQueryAsync();
                        return true;
                    }
                    catch (MySqlException ex)
                    {
                        throw new Exception(string.Format("Error executing command: {0} MySQL error:{1}", qString, ex.Message));
                    }
                }
            }
        }
        /// <summary>
        /// Sends the whole file as a single command and never splits it into statements.
        /// </summary>
        public async Task<bool> RunMySqlScriptAsync(string conn_
            , string sqlFile_
            , Action<State, string, long, long> progress_)
        {
            // Neither counter is changed afterwards, so the callback always receives 0 for both.
            int TotalLines = 0;
            int linesProcessed = 0;
            string results = string.Empty;
            try
            {
                string sql = File.ReadAllText(sqlFile_);
                // MySqlConnector treats @name tokens as command parameters unless user variables
                // are allowed, so this setting lets scripts use session variables.
                conn_ = conn_ + ";AllowUserVariables = true";

                using (MySqlConnection cn = new MySqlConnection(conn_))
                {
                    using (MySqlCommand cmd = new MySqlCommand(sql, cn))
                    {
                        cn.Open();

                        await cmd.ExecuteNonQueryAsync();
                        // Called once, only after the whole script has run.
                        progress_?.Invoke(State.Success, sqlFile_ + " Completed", TotalLines, linesProcessed);
                    }
                }
            }
            catch (MySqlException ex)
            {
                // Only MySqlException is caught, so errors from reading the file reach the caller
                // as exceptions instead of going through the callback.
                progress_?.Invoke(State.Error
                    , "Exception: "
                    + ex.Message
                    + Environment.NewLine
                    + Environment.NewLine
                    + " In Script File: "
                    + sqlFile_, TotalLines, linesProcessed);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Skips blank lines and copies each other line into the main text, except DELIMITER
        /// blocks, which go into funcs_ as separate entries.
        /// </summary>
        private static string[] BuildScript(string filePath_, out List<string> funcs_)
        {
            funcs_ = new List<string>();
            string[] lines = File.ReadAllLines(filePath_);
            StringBuilder sb = new StringBuilder();
            StringBuilder sbFunc = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                {
                    if (lines[i].StartsWith("SET"))
                    {
                        sb.Append(lines[i] + Environment.NewLine);
                        continue;

                    }

                    // A DELIMITER line opens a block that runs until the next DELIMITER line, or
                    // to the end of the file if there is none.
                    if (lines[i].StartsWith("DELIMITER"))
                    {
                        sbFunc.Append(lines[i] + Environment.NewLine);
                        i++;
                        // i is advanced on every pass, so it stays equal to j, and lines[i] is the
                        // line being examined.
                        for (int j = i; j < lines.Length; j++)
                        {
                            if (string.IsNullOrWhiteSpace(lines[j]))
                            {
                                i++;
                                continue;

                            }
                            else
                            {
                                sbFunc.Append(lines[i] + Environment.NewLine);
                                i++;
                                // The closing DELIMITER line is appended before this check, so
                                // each block holds both of its delimiter lines.
                                if (lines[j].StartsWith("DELIMITER"))
                                {
                                    // Setting i to the closing line lets the outer loop's i++
                                    // resume on the line after it.
                                    i = j;
                                    break;
                                }
                            }

                        }
                        funcs_.Add(sbFunc.ToString());
                        sbFunc.Clear();
                    }
                    else
                    {
                        sb.Append(lines[i] + Environment.NewLine);
                    }
                }
            }
            // "\r\n" equals Environment.NewLine only on Windows, so on other platforms the text
            // comes back as one element, and a trailing newline leaves an empty final element.
            return sb.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);

        }
    }
}
