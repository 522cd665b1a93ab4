/*
 * Opens MySQL connections from the ApiDb section of the web service's settings, then uses them to
 * hand out record numbers and to read and store billing types. ApiDb builds each connection string
 * from a named JSON entry. The portal and xlab entries are used as they stand, while the
 * client_prefix entry gets the tenant id appended to its database name, so each tenant works in
 * its own database. ApiService parses the settings file once in its constructor and keeps one
 * ApiDb for its lifetime. Each read of Portal, xLab or Client opens a new connection that the
 * receiver owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using WebPortal.Types;

namespace WebPortal.Services
{
    /// <summary>
    /// The databases named by the ApiDb section of the web service's appsettings.json.
    /// </summary>
    public class ApiDb
    {
        private readonly JToken settings;

        public ApiDb(JToken apiDbSection_) { settings = apiDbSection_; }

        /// <summary>
        /// Reads server, port, user, password and database from the entry name_. A missing port
        /// falls back to 3306, and databaseSuffix_ is glued onto the database name, so database
        /// "lab_" with suffix "42" gives "lab_42".
        /// </summary>
        public MySqlConnectionStringBuilder Builder(string name_, string databaseSuffix_ = "")
        {
            var s = settings[name_];
            return new MySqlConnectionStringBuilder
            {
                Server = (string)s["server"],
                Port = (uint?)s["port"] ?? 3306,
                UserID = (string)s["user"],
                Password = (string)s["password"],
                Database = (string)s["database"] + databaseSuffix_
            };
        }

        private static MySqlConnection Open(MySqlConnectionStringBuilder csb_)
        {
            var db = new MySqlConnection(csb_.ConnectionString);
            db.Open();
            return db;
        }

        /// <summary>
        /// Each read opens a new connection, so the caller must dispose it.
        /// </summary>
        public MySqlConnection Portal => Open(Builder("portal"));
        public MySqlConnection xLab => Open(Builder("xlab"));
        public MySqlConnection Client(string clientId_) => Open(Builder("client_prefix", clientId_));

        /// <summary>
        /// Opens a tenant connection and begins a transaction on it, returning both to the caller,
        /// who owns them. configure_ may change the builder before the connection string is taken
        /// from it.
        /// </summary>
        public async Task<(MySqlConnection, MySqlTransaction)> ClientTransaction(string clientId_, CancellationToken token_,
            Action<MySqlConnectionStringBuilder> configure_ = null)
        {
            var csb = Builder("client_prefix", clientId_);
            configure_?.Invoke(csb);
            var db = new MySqlConnection(csb.ConnectionString);
            await db.OpenAsync(token_);
            return (db, await db.BeginTransactionAsync(token_));
        }

        /// <summary>
        /// Runs work_ inside a tenant transaction and reports the outcome instead of throwing: null
        /// after a commit, otherwise the exception that stopped it.
        /// </summary>
        public async Task<Exception> ClientTransaction(string clientId_, Func<MySqlConnection, MySqlTransaction, CancellationToken, Task> work_)
        {
            MySqlConnection db = null;
            MySqlTransaction txn = null;
            try
            {
                (db, txn) = await ClientTransaction(clientId_, CancellationToken.None);
                await work_(db, txn, CancellationToken.None);
                await txn.CommitAsync();
                return null;
            }
            catch (Exception ex)
            {
                // A transaction's Connection is null once it has been committed or rolled back, so
                // this rolls back only a transaction that is still open, as when work_ threw.
                if (txn?.Connection != null)
                    await txn.RollbackAsync();
                return ex;
            }
            finally
            {
                db?.Dispose();
            }
        }
    }

    public partial class ApiService
    {
        private readonly ApiDb apidb;
        private readonly ILogger log;

        /// <summary>
        /// Reads the ApiDb section of the web service's appsettings.json.
        /// </summary>
        public ApiService(string appSettingsPath_, ILogger<ApiService> log_)
        {
            apidb = new ApiDb(JObject.Parse(File.ReadAllText(appSettingsPath_))["ApiDb"]);
            log = log_;
        }

        // Each claim bumps the named counter of the autonumber table and gives its new value, never given before.
        private const string ClaimSql = @"INSERT INTO `autonumber` (`name`, `value`) VALUES (@name, LAST_INSERT_ID(1))
ON DUPLICATE KEY UPDATE `value` = LAST_INSERT_ID(`value` + 1); SELECT LAST_INSERT_ID();";

        /// <summary>
        /// The LAST_INSERT_ID(expr) form makes the bumped value the connection's last insert id, so
        /// the trailing SELECT reads back exactly this claim's number. The first claim of a name
        /// inserts 1, and each later claim adds 1 to the stored value. The number is padded to
        /// eight digits after the prefix, so value 42 with prefix "A" gives "A00000042".
        /// </summary>
        private static string Claim(MySqlConnection db_, string name_, string prefix_ = "")
        {
            // The connection passed in is disposed here, so callers hand over a freshly opened one
            // such as apidb.Portal.
            using (db_)
            {
                return prefix_ + db_.ExecuteScalar<long>(ClaimSql, new { name = name_ }).ToString("D8");
            }
        }

        public string ClaimNextMrn() => Claim(apidb.Portal, "MRN");

        public string ClaimNextVrn() => Claim(apidb.Portal, "VRN");

        public async Task<string> ClaimNextSampleRn(string clientId_)
        {
            // The tenant's system settings supply the prefix of the ACCNO counter; with no such
            // setting the number has no prefix.
            var settings = await GetSettingsByModule(clientId_, WellKnown.Module.SystemSettings);
            // Value is null when the claim failed with a MySqlException, since GetAutoNumber then
            // fills only Error.
            return (await GetAutoNumber(clientId_, "ACCNO", AutoNumber.AutoSelectType(settings, "ACCNO"))).Value;
        }

        /// <summary>
        /// The next number of the tenant's counter key_, after the prefix selection_; Error tells why
        /// none was given.
        /// </summary>
        public async Task<AutoNumberResp> GetAutoNumber(string clientId_, string key_, string selection_)
        {
            try
            {
                // Task.Run keeps the synchronous open and claim off the calling thread, and the
                // tenant connection is opened inside the same call that disposes it.
                return new AutoNumberResp { Value = await Task.Run(() => Claim(apidb.Client(clientId_), key_, selection_)) };
            }
            catch (MySqlException ex)
            {
                // Only a MySqlException becomes Error text; any other exception propagates to the
                // caller.
                return new AutoNumberResp { Error = ex.Message };
            }
        }

        public async Task<List<BillingType>> GetBillingTypes(string clientId_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                return (await clientDb.GetAllAsync<BillingType>()).ToList();
            }
        }

        /// <summary>
        /// Stores the billing type and sets its new idx on it.
        /// </summary>
        public async Task InsertBillingType(string clientId_, BillingType billingType_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                await clientDb.InsertAsync(billingType_);
            }
        }
    }
}
