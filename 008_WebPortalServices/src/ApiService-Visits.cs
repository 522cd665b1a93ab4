/*
 * Reads visits from a client database and saves a visit together with its insurance and samples.
 * The patient query adds an optional sort column mapped from a grid field name. The keyed query
 * joins each visit to its insurance row and splits each row into two objects. Saving follows a
 * fixed order: the visit row first so its generated key exists, then the visit insurance that
 * points at that key, then each sample, stopping at the first error.
 */
using MySqlConnector;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WebPortal.Types;
using Dapper;
using Dapper.Contrib.Extensions;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        #region Visit Methods
        /// <summary>
        /// Returns a list of all Visits for the patient provided
        /// </summary>
        /// <param name="clientId_"></param>
        /// <param name="patientId_"></param>
        /// <param name="model_"></param>
        /// <returns></returns>
        public async Task<PagedResponse<VisitViewModel>> PagedGetVisitsForPatient(string clientId_, string patientId_, VisitListReqModel model_)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@patientId", patientId_);

            StringBuilder sb = new StringBuilder(@"
SELECT * FROM visit WHERE patientid = @patientId
");
            //
            // Sync Fusion Sorted
            //
            SyncfusionGridReqModel.SortModel sort = model_.Sorted?.FirstOrDefault();
            // Only the first sort entry is used; a null or empty Sorted list leaves the query
            // unordered.
            if (sort is object)
            {
                // A grid field that MapVisitFieldToColumn does not map yields null and no ORDER BY
                // is added, so only mapped column names reach the interpolated SQL.
                string syncFusionSort = MapVisitFieldToColumn(sort.Name);

                if (syncFusionSort != null)
                {
                    string direction;

                    // The direction is one of two fixed keywords; any text other than "ascending"
                    // or "descending", null included, sorts ascending.
                    switch (sort.Direction)
                    {
                        case "ascending":
                            direction = "ASC";
                            break;
                        case "descending":
                            direction = "DESC";
                            break;
                        default:
                            direction = "ASC";
                            break;
                    }

                    sb.AppendLine($"ORDER BY {syncFusionSort} {direction}");
                }
            }

            using (MySqlConnection clientDb = apidb.Client(clientId_))
            {
                (int count, IEnumerable<Visit> result) = await clientDb.QueryAsync_WithRowCount<Visit>(sb, p, model_);

                // Count comes from QueryAsync_WithRowCount and Skip is echoed from the request.
                return new PagedResponse<VisitViewModel>
                {
                    Result = result.Select(r => r.ToViewModel()).ToArray(),
                    Count = count,
                    Skip = model_.Skip
                };
            }
        }

        public async Task<PagedResponse<VisitViewModel>> PagedGetVisitWithInsuranceByPk(string clientId_, string visitPk_)
        {
            using (MySqlConnection clientDb = apidb.Client(clientId_))
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@visitPk", visitPk_);

                // The literal ':' column gets ':' as its name and marks where splitOn divides each
                // row: columns before it map to Visit, columns from it on map to VisitInsurance.
                // Because of the inner join, a visit with no insurance row returns no result.
                StringBuilder sb = new StringBuilder(@"
SELECT v.*, ':', vi.*
FROM visit v
INNER JOIN visitinsurance vi
    ON v.idx = vi.visit
WHERE v.idx = @visitPk;
");

                // Each joined row yields its own Visit, so a visit with two insurance rows would
                // appear twice, each carrying one insurance.
                var result = await clientDb.QueryAsync<Visit, VisitInsurance, Visit>(sb.ToString(), (v, vi) =>
                {
                    v.VisitInsurance = vi;

                    return v;

                }, p, splitOn: ":");

                // Count is set to 1 and Skip to 0 whatever number of rows the query returned.
                return new PagedResponse<VisitViewModel>
                {
                    Result = result.Select(r => r.ToViewModel()).ToArray(),
                    Count = 1,
                    Skip = 0
                };
            }
        }

        /// <summary>
        /// Fetches a visit by its Id (Visitid)
        /// </summary>
        /// <param name="clientId_">Client database</param>
        /// <param name="model_">The VRN of the Visit to get</param>
        /// <returns></returns>
        public async Task<Visit> GetVisitById(string clientId_, string model_, bool idOnly_ = false)
        {
            using (MySqlConnection clientDb = apidb.Client(clientId_))
            {
                // The select list is one of two fixed strings; with idOnly_ only Visitid is filled
                // and the other properties keep their defaults.
                var name = idOnly_ ? "visitid" : "*";
                Visit result = await clientDb.QueryFirstOrDefaultAsync<Visit>(
                    "SELECT " + name + " FROM visit WHERE visitid = @visitId",
                    new
                    {
                        visitId = model_
                    });

                // Null when no visit has that id.
                return result;
            }
        }

        /// <summary>
        /// Used to insert or update a visit together with its visit insurance
        /// and samples
        /// </summary>
        /// <param name="clientId_"></param>
        /// <param name="visit_"></param>
        /// <returns></returns>
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateVisit(string clientId_, Visit visit_)
        {
            //
            // This method updates the following tables:
            //      - visit
            //      - visitinsurance
            //      - samples #1..#*
            //
            try
            {
                InsertOrUpdateResp resp = new InsertOrUpdateResp();

                switch (visit_.recordstatus)
                {
                    //
                    // Create
                    case "New":
                        {
                            // A blank id, or one IsEmptyOrAutoRn reports as an auto-number
                            // placeholder, is replaced by the next claimed VRN before the insert.
                            if (visit_.Visitid.IsEmptyOrAutoRn())
                            {
                                visit_.Visitid = ClaimNextVrn();
                            }

                            //
                            // Try to insert
                            //
                            var txnResult = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                            {
                                int result = await db.InsertAsync(visit_, txn);

                                // The identity returned by the insert is stored in Idx, which the
                                // insurance and samples below use as their visit key.
                                visit_.Idx = result;

                                return;
                            });

                            // A non-null transaction result means the insert failed; error code 3
                            // is returned and neither insurance nor samples are saved.
                            if (txnResult != null)
                            {
                                //
                                // failed to insert
                                resp.Values.Add(new SaveUpdateError() { ErrorCode = 3, FieldName = "", ErrorText = "Failed to Insert Visit" });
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
                                // The update runs outside a transaction; a matched row breaks out
                                // to the shared save path, otherwise error code 4 stops before
                                // insurance and samples.
                                int result = await clientDb.UpdateAsync(visit_, null) ? 1 : 0;

                                if (result > 0)
                                    break;

                                resp.Values.Add(new SaveUpdateError() { ErrorCode = 4, FieldName = "", ErrorText = "Failed to Update Visit" });
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }

                    default:
                        {
                            // Statuses other than New or Dirty return an empty response, and the
                            // insurance and samples are not saved either.
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }
                }

                //
                // Status -> Existing
                visit_.recordstatus = "Existing";

                // Visit insurance
                visit_.VisitInsurance.visit = visit_.Idx;
                // The insurance's visit key is set just before this call, so a new insurance row
                // points at the visit key just generated. The visit is already marked Existing
                // here, so an insurance failure leaves the visit saved and its status changed.
                var response1 = await InsertOrUpdateVisitInsurance(clientId_, visit_.VisitInsurance);

                if (response1.Data.Values.Count > 0)
                {
                    resp.Values.AddRange(response1.Data.Values);
                    return new ApiResponse<InsertOrUpdateResp>(resp);
                }

                // Visit samples
                foreach (Sample item in visit_.Samples)
                {
                    // Each sample gets the visit's patient id, MRN, key and VRN before saving, so
                    // a new visit's samples carry the generated key and claimed VRN.
                    item.Patient_id = visit_.Patientid;
                    item.patient_mrn = visit_.Patient_mrn;
                    item.Visit_id = visit_.Idx;
                    item.visit_rn = visit_.Visitid;

                    var response2 = await InsertOrUpdateSample(clientId_, item);

                    // The first failing sample stops the loop; samples saved before it stay saved
                    // and only its errors are added.
                    if (response2.Data.Values.Count > 0)
                    {
                        resp.Values.AddRange(response2.Data.Values);
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }

                }

                return new ApiResponse<InsertOrUpdateResp>(resp);
            }
            catch (System.Exception ex)
            {
                string msg = ex.Message;
                // Any exception becomes the generic unable-to-fetch response, and rows already
                // saved stay in place.
                return Api.UnableToFetchData<InsertOrUpdateResp>();
            }
        }
        #endregion
    }
}
