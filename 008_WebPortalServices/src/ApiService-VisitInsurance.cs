/*
 * Saves one visit insurance record according to its record status and reports failures as
 * SaveUpdateError entries instead of throwing. A New record is inserted inside a client
 * transaction and receives its generated key, and a Dirty record is updated through
 * Dapper.Contrib. Both then become Existing. The visit save checks the returned error list to
 * decide whether to go on.
 */
using MySqlConnector;
using System.Threading.Tasks;
using WebPortal.Types;
using Dapper;
using Dapper.Contrib.Extensions;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        #region VisitInsurance Methods
        /// <summary>
        /// Used by Visits to insert or update a visitInsurance. Handles New|Dirty;
        /// on success the record is marked Existing. Any other status is left as is.
        /// </summary>
        /// <param name="clientId_"></param>
        /// <param name="vi_"></param>
        /// <returns></returns>
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateVisitInsurance(string clientId_, VisitInsurance vi_)
        {
            try
            {
                InsertOrUpdateResp resp = new InsertOrUpdateResp();

                // Status strings are compared exactly, so any other spelling or casing falls to
                // the default branch and nothing is written.
                switch (vi_.recordstatus)
                {
                    //
                    // Create
                    case "New":
                        {
                            //
                            // Try to insert
                            //
                            var txnResult = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                            {
                                // Dapper.Contrib returns the generated identity, which is written
                                // back to idx so later saves of this object address the new row.
                                int id = await db.InsertAsync(vi_, txn);

                                vi_.idx = id;
                                return;
                            });

                            // A non-null transaction result is treated as a failed insert; the
                            // status stays New and error code 3 is returned.
                            if (txnResult != null)
                            {
                                //
                                // failed to insert
                                resp.Values.Add(new SaveUpdateError() { ErrorCode = 3, FieldName = "", ErrorText = "Failed to Insert VisitInsurance" });
                                return new ApiResponse<InsertOrUpdateResp>(resp);

                            }

                            break;
                        }

                    //
                    // Edit
                    case "Dirty":
                        {
                            using (MySqlConnection clientDb = apidb.Client(clientId_))
                            {
                                // UpdateAsync reports whether a row matched the key; a match
                                // breaks out of the switch to the status change, otherwise error
                                // code 4 is returned.
                                int result = await clientDb.UpdateAsync(vi_) ? 1 : 0;

                                if (result > 0)
                                    break;

                                resp.Values.Add(new SaveUpdateError() { ErrorCode = 4, FieldName = "", ErrorText = "Failed to Update VisitInsurance" });
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }

                    default:
                        {
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }
                }

                //
                // Status -> Existing
                vi_.recordstatus = "Existing";

                return new ApiResponse<InsertOrUpdateResp>(resp);
            }
            catch (System.Exception ex)
            {
                string msg = ex.Message;
                // Any exception is returned as the generic unable-to-fetch response rather than
                // rethrown.
                return Api.UnableToFetchData<InsertOrUpdateResp>();
            }
        }
        #endregion
    }
}
