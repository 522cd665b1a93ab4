// Stand-in for the query server that 006_MySqlClient (QueryClient) sends its requests to.
//   mono QueryServer.exe <xQueryClient.xml> [MariaDB connection string]
// Listens on qs/qsip:qs/qsport of the file and answers each xwmQueryServerRequest (xEngine framing)
// with an xwmQueryServerResponse: the query runs on MariaDB in the request's DbName, each @name in it
// replaced by Params["@name"] or Params["name"] (SQL text made by ToSqlParamString); PushBinaryObject
// binds the request's BinaryBlob as @BinaryBlob. BinaryBlob of the answer is the BinaryFormatter
// form of a DataTable (QueryDataTable, Update, ReleaseLock), an Int32 (QueryScalarInt, Insert: the
// new row's id), a String (QueryScalarString) or a byte[] (PullBinaryObject). On failure ErrorCode
// is Error and Params["ErrorMessage"] tells why. Update takes the lock LockType/LockRecNo/LockRecId
// (refused while held); ReleaseLock frees the locks whose LockRecNo is the index it is given.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using MySqlConnector;
using xEngine.Framework;

static class QueryServer
{
    static string s_connectionString = "Server=127.0.0.1;Port=3306;User ID=backend;Password=backend";
    static readonly List<Tuple<int, int, string>> s_locks = new List<Tuple<int, int, string>>(); // type, rec no, rec id

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.WriteLine("usage: QueryServer.exe <xQueryClient.xml> [connection string]"); return 2; }
        if (args.Length > 1) s_connectionString = args[1];

        XElement qs = XElement.Load(args[0]).Element("qs");
        var listener = new TcpListener(IPAddress.Parse(qs.Element("qsip").Value), int.Parse(qs.Element("qsport").Value));
        listener.Start();
        Console.WriteLine("Query server listening on " + listener.LocalEndpoint);

        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client_)
    {
        using (client_)
        {
            try
            {
                NetworkStream stream = client_.GetStream();
                var ps = new xWireParseState();
                var buffer = new byte[65536];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ps.AppendData(buffer, n);
                    xWireMessageBase msg;
                    while ((msg = xWireMessageBase.Deserialize(ps)) != null)
                    {
                        var request = msg as xwmQueryServerRequest;
                        if (request == null) continue;
                        byte[] answer = Answer(request).Serialize();
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection dropped: " + ex.Message);
            }
        }
    }

    static xwmQueryServerResponse Answer(xwmQueryServerRequest req_)
    {
        var resp = new xwmQueryServerResponse
        {
            SendingEntityUidType = req_.SendingEntityUidType, SendingEntityUid = req_.SendingEntityUid,
            RecipientEntityUidType = req_.RecipientEntityUidType, RecipientEntityUid = req_.RecipientEntityUid,
            RefMessageUid = req_.RefMessageUid, SourceDeviceUid = req_.SourceDeviceUid,
            QueryType = req_.QueryType, ErrorCode = kvErrorCode.Success
        };
        try
        {
            if (req_.QueryType == kvQueryType.ReleaseLock)
            {
                resp.BinaryBlob = Serialize(ReleaseLock(req_.LockRecNo));
                return resp;
            }

            var csb = new MySqlConnectionStringBuilder(s_connectionString) { AllowUserVariables = true };
            if (!string.IsNullOrEmpty(req_.DbName)) csb.Database = req_.DbName;
            using (var conn = new MySqlConnection(csb.ConnectionString))
            {
                conn.Open();
                var cmd = new MySqlCommand(PutParams(req_.QueryString, req_.Params), conn);
                switch (req_.QueryType)
                {
                    case kvQueryType.Update:
                        lock (s_locks)
                        {
                            var key = Tuple.Create(req_.LockType, req_.LockRecNo, req_.LockRecId);
                            if (s_locks.Contains(key))
                                throw new Exception("Record " + req_.LockRecNo + " (" + req_.LockRecId + ") is locked by another user");
                            resp.BinaryBlob = Serialize(ReadTable(cmd));
                            s_locks.Add(key);
                        }
                        break;
                    case kvQueryType.ExecuteScript:
                    case kvQueryType.NonQuery:
                        cmd.ExecuteNonQuery();
                        break;
                    case kvQueryType.QueryDataTable:
                        resp.BinaryBlob = Serialize(ReadTable(cmd));
                        break;
                    case kvQueryType.Insert:
                        cmd.ExecuteNonQuery();
                        resp.BinaryBlob = Serialize((int)cmd.LastInsertedId);
                        break;
                    case kvQueryType.QueryScalarInt:
                        object v = cmd.ExecuteScalar();
                        resp.BinaryBlob = Serialize(Convert.ToInt32(v is DBNull ? null : v, CultureInfo.InvariantCulture));
                        break;
                    case kvQueryType.QueryScalarString:
                        resp.BinaryBlob = Serialize(Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture));
                        break;
                    case kvQueryType.PullBinaryObject:
                        var blob = cmd.ExecuteScalar() as byte[];
                        if (blob == null) throw new Exception("No binary object found");
                        resp.BinaryBlob = Serialize(blob);
                        break;
                    case kvQueryType.PushBinaryObject:
                        cmd.Parameters.AddWithValue("@BinaryBlob", req_.BinaryBlob);
                        cmd.ExecuteNonQuery();
                        break;
                    default:
                        throw new NotSupportedException("Query type " + req_.QueryType + " is not supported");
                }
            }
        }
        catch (Exception ex)
        {
            resp.ErrorCode = kvErrorCode.Error;
            resp.BinaryBlob = null;
            resp.Params["ErrorMessage"] = ex.Message;
        }
        return resp;
    }

    static DataTable ReleaseLock(int lockIdx_)
    {
        var dt = new DataTable("ReleaseLock");
        dt.Columns.Add("LockType", typeof(int));
        dt.Columns.Add("LockRecNo", typeof(int));
        dt.Columns.Add("LockRecId", typeof(string));
        lock (s_locks)
        {
            foreach (var l in s_locks.Where(l => l.Item2 == lockIdx_).ToList())
            {
                dt.Rows.Add(l.Item1, l.Item2, l.Item3);
                s_locks.Remove(l);
            }
        }
        return dt;
    }

    static string PutParams(string query_, xParamDictionary params_)
    {
        return Regex.Replace(query_ ?? string.Empty, @"(?<![@\w])@(\w+)", m =>
            params_.ParamString(m.Value, null) ?? params_.ParamString(m.Groups[1].Value, m.Value));
    }

    static DataTable ReadTable(MySqlCommand cmd_)
    {
        var dt = new DataTable("Result");
        using (var r = cmd_.ExecuteReader())
        {
            while (r.FieldCount == 0 && r.NextResult()) { }
            for (int i = 0; i < r.FieldCount; i++)
            {
                string name = r.GetName(i);
                dt.Columns.Add(dt.Columns.Contains(name) ? name + "_" + i : name, r.GetFieldType(i));
            }
            var values = new object[r.FieldCount];
            while (r.Read())
            {
                r.GetValues(values);
                dt.Rows.Add(values);
            }
        }
        return dt;
    }

    static byte[] Serialize(object value_)
    {
        var ms = new MemoryStream();
        new BinaryFormatter().Serialize(ms, value_);
        return ms.ToArray();
    }
}
