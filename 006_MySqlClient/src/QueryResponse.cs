/*
 * Holds one decoded query-server reply; only the field matching the query type is filled, and
 * sDataError stays empty on success.
 */
using System.Data;
using xEngine.Framework;

namespace MySqlClient
{
    public class QueryResponse
    {
        public kvErrorCode dataError;
        public string sDataError = string.Empty;
        public DataTable dataTable;
        public bool dataReceived;
        public int dataInt;
        public string dataString;
        public byte[] BinaryBlob;

        public QueryResponse() { }
    }
}
