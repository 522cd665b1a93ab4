/*
 * Wraps one QueryClient and one reusable request message tied to a database name, so callers add
 * parameters and then run inserts, scalar reads, table queries, locks, scripts or attachment
 * transfers. Each query method passes the same request to QueryClient, which stamps it with new
 * ids, the query type and the query text. Each method then checks the response's error text and
 * turns any non-empty text into an exception whose message names the operation. Parameters stay on
 * the request across calls until ClearParameters is called, so a later query resends them.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using xEngine.Framework;


namespace MySqlClient
{
    /// <summary>
    /// The <c>MySqlClientProxy</c> sends queries for one database through a <c>QueryClient</c>.
    /// </summary>
    public class MySqlClientProxy : IDisposable
    {
        /// <summary>
        /// Every call on this proxy goes through this client, and its Response is read right after
        /// each call, so the value it holds belongs to the query just sent.
        /// </summary>
        private QueryClient queryClient;
        public bool dbError;
        public xwmQueryServerRequest ClientRequest;
        public string DbName;

        public MySqlClientProxy(string dBname_)
        {
            this.queryClient = new QueryClient();
            // Params accumulate on this single request object; QueryClient overwrites its ids,
            // query type and query string on each send, but not the parameters.
            this.ClientRequest = new xwmQueryServerRequest() { DbName = dBname_ };
        }
        /// <summary>
        /// Falls back to a fixed default database name.
        /// </summary>
        public MySqlClientProxy() : this("xlab") { }

        public void ClearParameters()
        {
            this.ClientRequest.Params.Clear();
        }
        public xParamDictionary GetParams()
        {
            return this.ClientRequest.Params;
        }
        /// <summary>
        /// Adds to dbSQL, not to this proxy, and returns the same name. For a null value it first
        /// adds a companion parameter with a _null suffix set to true, so "id" gives "id_null" =
        /// true followed by "id". Any failure is rethrown with the parameter name added to the
        /// front of the message.
        /// </summary>
        public string SetAndAdd(
            string paramName,
            Object value_,
            MySqlClientProxy dbSQL,
            eStringAfiOptions opts_ = eStringAfiOptions.Brackets | eStringAfiOptions.Quotes)
        {
            try
            {
                if (value_ == null)
                {
                    string paramNull = paramName + "_null";

                    dbSQL.AddWithValue(paramNull, "true", eStringAfiOptions.Brackets | eStringAfiOptions.Quotes);
                    dbSQL.AddWithValue(paramName, value_, opts_);

                    return paramName;
                }

                dbSQL.AddWithValue(paramName, value_, opts_);

                return paramName;

            }
            catch (Exception ex)
            {
                // Only the original message is kept; the original exception is not attached as the
                // inner exception.
                throw new Exception("SetAndAdd Error: " + paramName + ": " + Environment.NewLine + ex.Message);

            }
        }


        /// <summary>
        /// The value is converted to its SQL parameter string, using the bracket and quote options,
        /// before it is stored; what happens on a repeated name is decided by xParamDictionary.Add.
        /// </summary>
        public void AddWithValue(string param, object value, eStringAfiOptions opts = eStringAfiOptions.Brackets | eStringAfiOptions.Quotes)
        {
            this.ClientRequest.Params.Add(param, value.ToSqlParamString(opts));
        }
        public int Insert(string sQuery_)
        {
            this.dbError = false;

            // QueryClient returns -1 when the server reports an error; the error text check below
            // turns that case into an exception.
            int rv = this.queryClient.QueryInsert(
                sQuery_,
                this.ClientRequest);

            if (!string.IsNullOrEmpty(this.queryClient.Response.sDataError))
            {
                throw new Exception("Insert Error: " + Environment.NewLine + this.queryClient.Response.sDataError);
            }

            return rv;
        }

        /// <summary>
        /// Delete and Update have no query type of their own; both are sent as NonQuery.
        /// </summary>
        public bool Delete(string sQuery_)
        {
            return this.NonQuery(sQuery_);
        }

        public DataTable CheckOut(int lockRecNo, string lockRecId, int lockType, string sInsert)
        {
            // Sent as an Update query that carries the lock number, type and id; the arguments are
            // passed in a different order to match QueryCheckOut's signature.
            var dt = this.queryClient.QueryCheckOut(
                lockRecNo,
                lockType,
                lockRecId,
                sInsert, this.ClientRequest);
            if (!string.IsNullOrEmpty(this.queryClient.Response.sDataError))
            {
                throw new Exception("Checkout Error: " + Environment.NewLine + this.queryClient.Response.sDataError);
            }

            return dt;
        }
        public DataTable ReleaseLock(int lockidx)
        {
             // Only the lock index is sent; the query string is empty.
             var dt = this.queryClient.QueryReleaseLock(lockidx,this.ClientRequest);
            if (!string.IsNullOrEmpty(this.queryClient.Response.sDataError))
            {
                throw new Exception("Release Lock Error: " + Environment.NewLine + this.queryClient.Response.sDataError);
            }

            return dt;
        }

        /// <summary>
        /// Returns true on success; a failure throws rather than returning false.
        /// </summary>
        public bool NonQuery(string sQuery_)
        {
            this.queryClient.QueryNonQuery(
                sQuery_,
                this.ClientRequest);

            if (!string.IsNullOrEmpty(this.queryClient.Response.sDataError))
            {
                throw new Exception("Non-Query Error: " + Environment.NewLine + this.queryClient.Response.sDataError);
            }

            return true;
        }
        public bool ExecuteScript(string sQuery_)
        {
            this.queryClient.QueryExecuteScript(
                sQuery_,
                this.ClientRequest);

            if (!string.IsNullOrEmpty(this.queryClient.Response.sDataError))
            {
                throw new Exception("Non-Query Error: " + Environment.NewLine + this.queryClient.Response.sDataError);
            }

            return true;
        }

        public bool Update(string sQuery_)
        {
            return this.NonQuery(sQuery_);

        }

        public int GetScalarInt(string sQuery_)
        {
            this.dbError = false;

            int rv = this.queryClient.QueryScalarInt(
                sQuery_,
                this.ClientRequest);

            if (!string.IsNullOrEmpty(this.queryClient.Response.sDataError))
            {
                throw new Exception("ScalarInt Error: " + Environment.NewLine + this.queryClient.Response.sDataError);
            }

            return rv;
        }

        public string GetScalarString(string sQuery_)
        {
            this.dbError = false;

            string rv = this.queryClient.QueryScalarString(
                sQuery_,
                this.ClientRequest);

            if (!string.IsNullOrEmpty(this.queryClient.Response.sDataError))
            {
                throw new Exception("ScalarString Error: " + Environment.NewLine + this.queryClient.Response.sDataError);
            }

            return rv;
        }

        public DataTable DtQuery(string sQuery_)
        {
            DataTable dt = this.queryClient.QueryDT(sQuery_, this.ClientRequest);

            if (!string.IsNullOrEmpty(this.queryClient.Response.sDataError))
            {
                throw new Exception("QueryDt Error: " + Environment.NewLine + this.queryClient.Response.sDataError);
            }

            return dt;
        }

        public byte[] PullAttachment(string sQuery_)
        {
            byte[] attachment = this.queryClient.QueryPullAttachment(sQuery_, this.ClientRequest);
            
            if (!string.IsNullOrEmpty(this.queryClient.Response.sDataError))
            {
                throw new Exception("QueryDt Error: " + Environment.NewLine + this.queryClient.Response.sDataError);
            }

            return attachment;

        }

        /// <summary>
        /// The stream is copied from its current position into memory and stored as BinaryBlob on
        /// the shared request, where it stays set for later queries made through this proxy.
        /// </summary>
        public bool PushAttachment(string sQuery_, Stream stream)
        {
            //Copy the attachment stream into the ClientRequest wire message object

            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);

                this.ClientRequest.BinaryBlob = memoryStream.ToArray();
            }

            // Unlike the other methods, a failure here returns false instead of throwing, and the
            // error text is left in queryClient.Response.
            if (this.queryClient.QueryPushAttachment(sQuery_, this.ClientRequest))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Only drops references and closes nothing; the sockets belong to the shared pool. Any
        /// method called afterwards dereferences the null fields.
        /// </summary>
        public void Dispose()
        {
            this.queryClient = null;
            this.ClientRequest = null;
        }
    }
}
