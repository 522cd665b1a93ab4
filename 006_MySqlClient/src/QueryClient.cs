/*
 * Turns a request message into a typed answer. Each Query method uses prepareRequest to stamp the
 * caller's request with fresh ids, a query type and text, sends it through the shared connection
 * pool, and decodes the reply with handleMessage into Response, which callers read afterwards for
 * error text. When the server reports an error, the methods return a fallback (an empty DataTable,
 * -1, an empty string, null or false) instead of throwing. Reply payloads are deserialized with
 * BinaryFormatter, restricted by ResponseBinder to a short list of types.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using xEngine.Framework;

namespace MySqlClient
{
    public class QueryClient
    {
        /// <summary>
        /// The first read of Shared creates the pool, which loads the XML configuration; sockets
        /// are opened only on the first SendRequest.
        /// </summary>
        private QueryConnectionPool QCP;

        /// <summary>
        /// Must be set before the first QueryClient is created, because the pool reads it once in
        /// its constructor; null or whitespace selects the default file under common application
        /// data.
        /// </summary>
        public static string Xmlpath { get; set; }

        public QueryResponse Response { get; private set; }

        public QueryClient()
        {
            this.QCP = QueryConnectionPool.Shared;
        }

        public static void InitializeClient(string xmlPath)
        {
            QueryClient.Xmlpath = xmlPath;
        }

        /// <summary>
        /// A check-out is sent as an Update query with lock fields, and the reply is decoded as a
        /// DataTable.
        /// </summary>
        public DataTable QueryCheckOut(int lockRecNo, int lockType, string lockRecId, string sInsert, xwmQueryServerRequest xwm_)
        {
            this.Response = this.handleMessage(this.QCP.SendRequest(this.prepareRequest(xwm_, kvQueryType.Update, sInsert, lockRecNo, lockType, lockRecId)));

            if (this.Response.dataError != kvErrorCode.Success)
            {
                return new DataTable();
            }

            return this.Response.dataTable;
        }

        public DataTable QueryReleaseLock(int LockIdx,xwmQueryServerRequest xwm_)
        {
            // lockType and lockRecId take their defaults (-1 and null), so the lock fields are
            // copied only when LockIdx is 0 or more.
            this.Response = this.handleMessage(this.QCP.SendRequest(this.prepareRequest(xwm_, kvQueryType.ReleaseLock, string.Empty, LockIdx)));

            if (this.Response.dataError != kvErrorCode.Success)
            {
                return new DataTable();
            }

            return this.Response.dataTable;
        }

        public bool QueryExecuteScript(string script_, xwmQueryServerRequest xwm_)
        {
            this.Response = this.handleMessage(this.QCP.SendRequest(this.prepareRequest(xwm_, kvQueryType.ExecuteScript, script_)));
            return this.Response.dataError == kvErrorCode.Success;
        }
        public bool QueryNonQuery(string sQuery_, xwmQueryServerRequest xwm_)
        {
            this.Response = this.handleMessage(this.QCP.SendRequest(this.prepareRequest(xwm_, kvQueryType.NonQuery, sQuery_)));
            return this.Response.dataError == kvErrorCode.Success;
        }

        public DataTable QueryDT(string sQuery_, xwmQueryServerRequest xwm_)
        {
            var xwmout = this.prepareRequest(xwm_, kvQueryType.QueryDataTable, sQuery_);
            var retval = this.QCP.SendRequest(xwmout);
            this.Response = this.handleMessage(retval);

            if (this.Response.dataError != kvErrorCode.Success)
            {
                return new DataTable();
            }

            return this.Response.dataTable;
        }

        public int QueryScalarInt(string sQuery_, xwmQueryServerRequest xwm_)
        {
            xwmQueryServerRequest req =
                this.prepareRequest(xwm_, kvQueryType.QueryScalarInt, sQuery_);

            this.Response = this.handleMessage(this.QCP.SendRequest(req));

            if (this.Response.dataError != kvErrorCode.Success)
            {
                return -1;
            }

            return this.Response.dataInt;
        }

        public string QueryScalarString(string sQuery_, xwmQueryServerRequest xwm_)
        {
            xwmQueryServerRequest req =
                this.prepareRequest(xwm_, kvQueryType.QueryScalarString, sQuery_);

            this.Response = this.handleMessage(this.QCP.SendRequest(req));

            if (this.Response.dataError != kvErrorCode.Success)
            {
                return string.Empty;
            }

            return this.Response.dataString;
        }

        public int QueryInsert(string sQuery_, xwmQueryServerRequest xwm_)
        {
            xwmQueryServerRequest req =
                this.prepareRequest(xwm_, kvQueryType.Insert, sQuery_);

            this.Response = this.handleMessage(this.QCP.SendRequest(req));

            if (this.Response.dataError != kvErrorCode.Success)
            {
                return -1;
            }

            return this.Response.dataInt;
        }
        public byte[] QueryPullAttachment(string sQuery_, xwmQueryServerRequest xwm_)
        {
            xwmQueryServerRequest req =
             this.prepareRequest(xwm_, kvQueryType.PullBinaryObject, sQuery_);

            this.Response = this.handleMessage(this.QCP.SendRequest(req));

            if (this.Response.dataError != kvErrorCode.Success)
            {
                return null;
            }

            return this.Response.BinaryBlob;
        }

        public bool QueryPushAttachment(string sQuery_, xwmQueryServerRequest xwm_)
        {
            xwmQueryServerRequest req =
             this.prepareRequest(xwm_, kvQueryType.PushBinaryObject, sQuery_);

            this.Response = this.handleMessage(this.QCP.SendRequest(req));

            return (this.Response.dataError == kvErrorCode.Success);
        }

        /// <summary>
        /// The error code decides the path. On failure, the error text comes from the ErrorMessage
        /// parameter if it is present, otherwise from a string serialized in the blob, otherwise
        /// the fixed text "Connection Error". On success, the query type decides which response
        /// field the blob is deserialized into.
        /// </summary>
        private QueryResponse handleMessage(xwmQueryServerResponse xwm)
        {

            // The binder makes Deserialize throw SerializationException for any type outside
            // ResponseBinder's list.
            var bf = new BinaryFormatter() { Binder = new ResponseBinder() };

            MemoryStream ms = null;

            
            if (xwm.BinaryBlob != null)
            {
                ms = new MemoryStream(xwm.BinaryBlob);
            }
            

            // Response is assigned here, and the callers assign the returned object to it again,
            // so both refer to the same instance.
            this.Response = new QueryResponse() { dataReceived = true, dataError = xwm.ErrorCode };

            if (this.Response.dataError != kvErrorCode.Success)
            {
                string issue = xwm.Params.ParamString("ErrorMessage",string.Empty);

                if (issue != string.Empty)
                {
                    this.Response.sDataError = issue;
                }
                else if (ms != null)
                {
                    this.Response.sDataError = (string)bf.Deserialize(ms);
                }
                else this.Response.sDataError = "Connection Error";

                return this.Response;
            }

            // For example, a QueryScalarInt reply's blob is deserialized and cast to Int32 into
            // dataInt. NonQuery, ExecuteScript and PushBinaryObject reach the default case and
            // leave any payload unread. The cases that carry data expect the reply to include a
            // blob.
            switch (xwm.QueryType)
            {
                case kvQueryType.QueryDataTable:
                case kvQueryType.Update:
                case kvQueryType.ReleaseLock:
                    this.Response.dataTable = (DataTable)bf.Deserialize(ms);
                    break;
                case kvQueryType.Insert:
                case kvQueryType.QueryScalarInt:
                    this.Response.dataInt = (Int32)bf.Deserialize(ms);

                    break;
                case kvQueryType.QueryScalarString:
                    this.Response.dataString = (String)bf.Deserialize(ms);

                    break;
                case kvQueryType.PullBinaryObject:
                    this.Response.BinaryBlob = (byte[])bf.Deserialize(ms);
                    
                    break;
                default:

                    break;
            }

            return this.Response;
        }

        /// <summary>
        /// Changes the caller's request and returns the same object rather than a copy, giving it
        /// new sending, recipient and reference GUIDs on every send. Lock fields are written only
        /// when the lock number is non-negative or the lock id is non-blank; otherwise values from
        /// an earlier lock call stay on the request.
        /// </summary>
        private xwmQueryServerRequest prepareRequest(
            xwmQueryServerRequest xwm_, 
            kvQueryType queryType_, 
            string queryString_,
            int lockRecNo_ = -1,
            int locktype_ = -1,
            string LockRecId_= null
            )
        {

            xwm_.SendingEntityUidType = kvKey.Guid;

            xwm_.SendingEntityUid = Guid.NewGuid();

            xwm_.RecipientEntityUidType = kvKey.Guid;

            xwm_.RecipientEntityUid = Guid.NewGuid();

            xwm_.RefMessageUid = Guid.NewGuid();

            xwm_.QueryType = queryType_;

            xwm_.QueryString = queryString_;


            if (lockRecNo_ >= 0 || !string.IsNullOrWhiteSpace(LockRecId_))
            {
                xwm_.LockRecId = LockRecId_;
                xwm_.LockRecNo = lockRecNo_;
                xwm_.LockType = locktype_;
            }

            return xwm_;
        }

        /// <summary>
        /// Lets a response blob make only the types that a query server answers with.
        /// </summary>
        private class ResponseBinder : SerializationBinder
        {
            private static readonly Type[] answerTypes = { typeof(DataTable), typeof(Version), typeof(int), typeof(string), typeof(byte[]) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null for a name it cannot resolve, and null is not in the
                // list, so unresolvable names also throw.
                Type type = Type.GetType(typeName + ", " + assemblyName);

                if (Array.IndexOf(answerTypes, type) < 0)
                {
                    throw new SerializationException("Unexpected type in the query server's response: " + typeName);
                }

                return type;
            }
        }
    }
}
