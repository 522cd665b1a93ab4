/*
 * Holds per-client database operations for patients, physicians, reference lists, sample
 * medications and samples, plus two helpers that convert between hour counts and short age
 * strings. Reads open a connection from apidb.Client inside a using block for each call. Writes
 * run inside apidb.ClientTransaction, which returns an exception instead of throwing, so each
 * write branch checks that result and turns it into a SaveUpdateError. Saving a patient first
 * writes the patient row and then saves each of its visits through InsertOrUpdateVisit. The paged
 * queries build SQL on a "WHERE 1=1" base so later filters can each start with AND, then
 * QueryAsync_WithRowCount returns the total count together with the page.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WebPortal.Types;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        /*********************
          PATIENT/ETH/RACE
         *********************/
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdatePatient(string clientId_, MasterPatientObject mpo_)
        {
            // Errors collect in resp.Values; callers treat a non-empty list as failure, as the
            // visit loops below do with the result of InsertOrUpdateVisit.
            var resp = new InsertOrUpdateResp();

            // Only "New" and "Dirty" do anything; any other recordstatus skips both the database
            // and the visits and returns an empty response.
            switch (mpo_.Patient.recordstatus)
            {
                case "New":
                    // A new patient whose MRN passes IsEmptyOrAutoRn gets one from ClaimNextMrn
                    // before the insert, so the stored row and the visits below carry the same
                    // MRN.
                    if (mpo_.Patient.Patient_mrn.IsEmptyOrAutoRn()) mpo_.Patient.Patient_mrn = ClaimNextMrn();

                    // InsertAsync returns the generated key, which is written back to Patient_id
                    // so the visits can point at the new row.
                    var ex = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                    {
                        // perform actions on db
                        mpo_.Patient.Patient_id = await db.InsertAsync(mpo_.Patient, txn);
                    });

                    // A non-null exception means the insert did not commit; one error carrying its
                    // message is returned and no visit is saved.
                    if (ex != null)
                    {
                        resp.Values.Add(new SaveUpdateError
                        {
                            ErrorCode = WP2Error.SaveError,
                            FieldName = "",
                            ErrorText = "Failed to Insert Patient: " + ex.Message
                        });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }

                    // Switching to "Existing" sends a later save of the same object down an update
                    // path instead of a second insert.
                    mpo_.Patient.recordstatus = "Existing";
                    foreach (var visit in mpo_.Patient.Visits)
                    {
                        // Each visit gets the patient's id and MRN before it is saved.
                        visit.Patientid = mpo_.Patient.Patient_id;
                        visit.Patient_mrn = mpo_.Patient.Patient_mrn;

                        // Every visit is saved in a separate call. If the third visit fails, the
                        // patient and the first two visits stay stored; that visit's errors are
                        // copied out and the loop stops.
                        var r = await InsertOrUpdateVisit(clientId_, visit);
                        if (r.Data.Values.Count > 0)
                        {
                            resp.Values.AddRange(r.Data.Values);
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }
                    }

                    break;

                case "Dirty":
                    // An update matches the row by key, so Patient_id must already hold the stored
                    // row's id.
                    ex = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                    {
                        // perform actions on db
                        await db.UpdateAsync(mpo_.Patient, txn);
                    });

                    if (ex != null)
                    {
                        resp.Values.Add(new SaveUpdateError
                        {
                            ErrorCode = WP2Error.SaveError,
                            FieldName = "",
                            ErrorText = "Failed to Update Patient: " + ex.Message
                        });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }

                    mpo_.Patient.recordstatus = "Existing";

                    // Visits are cascaded the same way as in the "New" branch, using the id the
                    // object already carries.
                    foreach (var visit in mpo_.Patient.Visits)
                    {
                        visit.Patientid = mpo_.Patient.Patient_id;
                        visit.Patient_mrn = mpo_.Patient.Patient_mrn;

                        var r = await InsertOrUpdateVisit(clientId_, visit);
                        if (r.Data.Values.Count > 0)
                        {
                            resp.Values.AddRange(r.Data.Values);
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }
                    }

                    break;
            }

            // Reached after every visit saves without error, or when the status is not handled; in
            // both cases resp.Values is empty.
            return new ApiResponse<InsertOrUpdateResp>(resp);
        }

        /**************
         * PHYSICIANS
         **************/
        public async Task<PagedResponse<PhysicianViewModel>> PagedGetPhysicians(string clientId_, SyncfusionGridReqModel model_)
        {
            // handcrafted the SQL as Dapper doesn't really support advanced searches, and this is easier to manage in the long run
            var sql = new StringBuilder(@"
SELECT *
FROM `physicians`
WHERE 1=1
");
            // ApplySearch fills these parameters, so search values travel as query parameters
            // rather than as SQL text.
            var dapperParams = new DynamicParameters();

            // filter out disabled physicians by default, unless specified in Params["ShowDisabled"]
            if (!model_.GetParam<int>("ShowDisabled").Item2 || !(model_.GetParam<int>("ShowDisabled").Item1 == 1))
            {
                // GetParam returns the value and whether the key was found. The filter is skipped
                // only when ShowDisabled is present and equals 1; a missing key or a 0 keeps
                // disabled rows out.
                sql.AppendLine("AND `enabled` = 1");
            }

            // Maps grid field names to the columns they search; the lambda returns null for any
            // other field name.
            Details.ApplySearch(model_, sql, dapperParams, (field) =>
            {
                switch (field)
                {
                    case "upin": return new[] { "Physician_upin" };
                    case "lastName": return new[] { "Physician_lname" };
                    case "code": return new[] { "Physician_code" };
                }

                return null;
            });

            // Five grid fields have sortable columns; every other name maps to null.
            Details.ApplySort(model_, sql, (field) =>
            {
                switch(field)
                {
                    case "enabled": return "Enabled";
                    case "code": return "Physician_code";
                    case "upin": return "Physician_upin";
                    case "firstName": return "Physician_fname";
                    case "lastName": return "Physician_lname";
                }

                return null;
            });

            // Skip is echoed back next to the total count, so the grid can position the returned
            // page.
            using (var clientDb = apidb.Client(clientId_))
            {
                (int count, var list) = await clientDb.QueryAsync_WithRowCount<PhysicianEntity>(sql, dapperParams, model_);

                return new PagedResponse<PhysicianViewModel>()
                {
                    Result = list.Select(r => r.ToViewModel()).ToArray(),
                    Count = count,
                    Skip = model_.Skip
                };
            }
        }

        /// <summary>
        /// Builds a request with Take set to -1 and ShowDisabled set to 1, so disabled physicians
        /// are included, and reuses the paged query.
        /// </summary>
        private async Task<List<PhysicianViewModel>> GetPhysiciansInternal(string clientId_)
        {
            SyncfusionGridReqModel param = new SyncfusionGridReqModel()
            {
                Take= -1,
                Params = new Dictionary<string, object>
                {
                    {"ShowDisabled", 1 }
                }
            };
            var resp = await PagedGetPhysicians(clientId_, param);
            return resp.Result.ToList();
        }


        public async Task<PhysicianViewModel> GetPhysicianById(string clientId_, string model_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                // GetAsync looks the row up by its primary key, using the string as given.
                var result = await clientDb.GetAsync<PhysicianEntity>(model_);
                return result.ToViewModel();
            }
        }

        public async Task<PhysicianViewModel> GetPhysicianByCode(string clientId_, string model_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                // The code is passed as a parameter; if several rows share the code, only the
                // first is used.
                var result = await clientDb.QueryFirstOrDefaultAsync<PhysicianEntity>("SELECT * FROM `physicians` WHERE `physician_code` = @code", new { code = model_ });
                return result.ToViewModel();
            }
        }

        public async Task<PhysicianViewModel> GetPhysicianByUpin(string clientId_, string model_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                // Same lookup as by code, but on the physician_upin column.
                var result = await clientDb.QueryFirstOrDefaultAsync<PhysicianEntity>("SELECT * FROM `physicians` WHERE `physician_upin` = @code", new { code = model_ });
                return result.ToViewModel();
            }
        }

        public async Task<PhysicianViewModel> AddPhysician(string clientId_, PhysicianAddModel model_)
        {
            try
            {
                using (var clientDb = apidb.Client(clientId_))
                {
                    var entity = model_.ToEntity();
                    // The generated key from the insert is copied onto the entity before it is
                    // turned into the returned view model.
                    entity.Physician_id = await clientDb.InsertAsync(entity);
                    return entity.ToViewModel();
                }
            }
            catch (MySqlException exception) when (exception.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                // A MySQL duplicate-key error on insert becomes WP2ObjectExistsException with the
                // submitted code and UPIN; any other error propagates unchanged.
                throw new WP2ObjectExistsException($"Phycisian with code '{model_.code}' and/or UPIN '{model_.upin}' already exists.");
            }
        }

        public async Task<PhysicianViewModel> EditPhysician(string clientId_, PhysicianEditModel model_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                var entity = model_.ToEntity();
                // UpdateAsync returns false when no row matched the entity's key, and in that case
                // null is returned instead of a view model.
                return await clientDb.UpdateAsync(entity) ? entity.ToViewModel() : null;
            }
        }

        /***************
         * Races
         ***************/

        public async Task<List<Race>> GetRaces(string clientId_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                // GetAllAsync loads every row of the table mapped to Race, with no filter or
                // paging.
                var result = await clientDb.GetAllAsync<Race>();
                return result.ToList();
            }
        }

        /*********************
         * Ethnic Group
         *********************/

        public async Task<List<EthnicGroup>> GetEthnicGroups(string clientId_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                var result = await clientDb.GetAllAsync<EthnicGroup>();
                return result.ToList();
            }
        }

        public async Task<List<XLabEthnicGroup>> GetXLabEthnicGroups()
        {
            // Reads from the xLab connection rather than a client database, which is why no
            // clientId_ is needed; the connection is disposed at the end of the block.
            using (var xlabDb = apidb.xLab)
            {
                var result = await xlabDb.GetAllAsync<XLabEthnicGroup>();
                return result.ToList();
            }
        }

        /*********************
         * Relationships
         *********************/

        public async Task<List<Relationship>> GetRelationships(string clientId_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                var result = await clientDb.GetAllAsync<Relationship>();
                return result.ToList();
            }
        }
        /**
         * 
         *Sample Medication
         * 
         */

        // CREATE
        private async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateMedication(string clientId_, SampleMedication sm_)
        {
            var resp = new InsertOrUpdateResp();
            // Values is created here, so the error checks below always have a list to add to.
            resp.Values = new List<SaveUpdateError>();

            using (var clientDb = apidb.Client(clientId_))
            {
                try
                {
                    // Handles "New", "Dirty" and "Delete"; any other status returns an empty
                    // response and writes nothing.
                    switch (sm_.recordstatus)
                    {
                        case "New":
                            // Before the insert, the age text in sHrs is converted by
                            // SampleMedication.ConvertAge and stored in hrs.
                            sm_.hrs = SampleMedication.ConvertAge(sm_.sHrs);

                            var ex = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                            {
                                // perform actions on db
                                sm_.idx = await db.InsertAsync(sm_, txn);
                            });

                            if (ex != null)
                            {
                                resp.Values.Add(new SaveUpdateError
                                {
                                    ErrorCode = WP2Error.SaveError,
                                    FieldName = "",
                                    ErrorText = "Failed to Insert Medication: " + ex.Message
                                });
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }

                            sm_.recordstatus = "Existing";
                            break;


                        case "Dirty":
                            ex = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                            {
                                // perform actions on db
                                await db.UpdateAsync(sm_, txn);
                            });

                            if (ex != null)
                            {
                                resp.Values.Add(new SaveUpdateError
                                {
                                    ErrorCode = WP2Error.SaveError,
                                    FieldName = "",
                                    ErrorText = "Failed to Update Medication: " + ex.Message
                                });
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }

                            // Both insert and update end in "Existing"; the delete branch leaves
                            // recordstatus as it was.
                            sm_.recordstatus = "Existing";
                            break;

                        case "Delete":
                            ex = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                            {
                                // perform actions on db
                                await db.DeleteAsync(sm_, txn);
                            });

                            if (ex != null)
                            {
                                resp.Values.Add(new SaveUpdateError
                                {
                                    ErrorCode = WP2Error.SaveError,
                                    FieldName = "",
                                    ErrorText = "Failed to Delete Medication: " + ex.Message
                                });
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }

                            break;
                    }

                    return new ApiResponse<InsertOrUpdateResp>(resp);
                }
                catch (Exception exception)
                {
                    var msg = exception.Message;
                    // Any exception raised outside the transaction results becomes the generic
                    // UnableToFetchData response; the message is read but not passed on.
                    return Api.UnableToFetchData<InsertOrUpdateResp>();
                }
            }
        }

        /**
         * 
         * Sample
         * 
         **/


        // This function converts a number of hours to an age-like string, b'coz in Sample and Order number of hrs is stored
        public string HrsToString(int? hrs, bool fExpand = false)
        {
            // Null gives an empty string and zero gives "0", so neither reaches the unit checks.
            if (!hrs.HasValue)
                return string.Empty;

            if (hrs == 0)
                return "0";


            // One year is 8760 hours (365 × 24), one month is 730 (8760 / 12, exact in integer
            // math) and one day is 24.
            decimal D = ((decimal)hrs) / (365 * 24);
            decimal M = ((decimal)hrs) / (365 * 24 / 12);
            decimal H = ((decimal)hrs) / 24;
            // The largest unit that divides evenly wins, tried in the order years, months, days,
            // hours. For example, 17520 gives "2Y", 1460 gives "2M", 720 gives "30D" (720 / 730 is
            // not whole) and 30 gives "30H".
            if (D != 0 && D == Math.Truncate(D))
            {
                // With fExpand the result is written out in words with a singular or plural unit,
                // for example 8760 gives "1 Year ago".
                if (fExpand && D == 1)
                    return string.Format("{0} Year ago", D);
                else if (fExpand)
                    return string.Format("{0} Years ago", D);
                return string.Format("{0}Y", D);
            }

            if (M != 0 && M == Math.Truncate(M))
            {
                if (fExpand && M == 1)
                    return string.Format("{0} Month ago", M);
                else if (fExpand)
                    return string.Format("{0} Months ago", M);
                return string.Format("{0}M", M);
            }

            if (H != 0 && H == Math.Truncate(H))
            {
                if (fExpand && H == 1)
                    return string.Format("{0} Day ago", H);
                else if (fExpand)
                    return string.Format("{0} Days ago", H);
                return string.Format("{0}D", H);
            }

            if (fExpand && hrs == 1)
                return string.Format("{0} Hour ago", hrs);
            else if (fExpand)
                return string.Format("{0} Hours ago", hrs);
            return string.Format("{0}H", hrs);
        }


        // This function converts a 'Age' like string to integer, passed from fron end
        public int? HrsToInt(string hrs)
        {
            int Num;
            char Letter = 'x';
            string NumberString = string.Empty;

            if (string.IsNullOrEmpty(hrs))
                return null;

            // Upper-casing lets "2m" and "2M" parse the same way.
            hrs = hrs.ToUpper();

            // A bare number is read as years, for example "3" returns 3 × 8760 = 26280.
            if (int.TryParse(hrs, out Num))
                return Num * 365 * 24;


            char[] hrsArray = hrs.ToCharArray();
            // Every non-letter character is appended to the number text and the last letter seen
            // is kept as the unit. For example, "48d" gives the number "48" with unit 'D'.
            for (int i = 0; i < hrsArray.Length; i++)
            {
                if (!Char.IsLetter(hrsArray[i]))
                {
                    NumberString += hrsArray[i].ToString();
                    continue;
                }

                Letter = hrsArray[i];
            }

            // Text with no digits, such as "Y", leaves NumberString unparsable and returns null.
            if (!int.TryParse(NumberString, out Num))
                return null;

            // Y multiplies by 8760, M by 730 and D by 24, while H is already in hours. For
            // example, "2M" gives 1460, which HrsToString turns back into "2M". Any other letter,
            // such as 'W', returns null.
            switch (Letter)
            {
                case 'Y':
                    Num *= 24 * 365;
                    break;
                case 'M':
                    Num *= 365 * 24 / 12;
                    break;
                case 'D':
                    Num *= 24;
                    break;
                case 'H':
                    break;
                default:
                    return null;
            }

            return Num;
        }

        public async Task<PagedResponse<SampleViewModel>> PagedGetSamplesByVisitPk(string clientId_, string visitPk_, SyncfusionGridReqModel model_)
        {
            var dapperParams = new DynamicParameters();
            // The visit key is bound as a parameter and used by the visit_id condition.
            dapperParams.Add("@visitPk", visitPk_);

            // Rows with status 'X', the value MarkSampleAsCancelled sets, are left out.
            var sql = new StringBuilder(@"
SELECT * FROM `sample`
WHERE 1=1
    AND `visit_id` = @visitPk
    AND `status` != 'X'
");

            // Only the first sort entry is applied. A name that MapSampleFieldToColumn does not
            // map leaves the query unsorted, and any direction other than "descending" sorts
            // ascending.
            if (model_.Sorted?.Length > 0)
            {
                var first = model_.Sorted[0];
                var field = MapSampleFieldToColumn(first.Name);
                if (field != null) //success
                {
                    var order = first.Direction switch
                    {
                        "ascending" => "ASC",
                        "descending" => "DESC",
                        _ => "ASC",
                    };

                    // Only the mapped column name is put into the SQL text, not the client's field
                    // name.
                    sql.AppendLine($"ORDER BY {field} {order}");
                }
            }

            using (var clientDb = apidb.Client(clientId_))
            {
                (int count, var list) = await clientDb.QueryAsync_WithRowCount<Sample>(sql, dapperParams, model_);

                return new PagedResponse<SampleViewModel>()
                {
                    Result = list.Select(r => r.ToViewModel()).ToArray(),
                    Count = count,
                    Skip = model_.Skip
                };
            }
        }

        public async Task<PagedResponse<SampleViewModel>> PagedGetSampleByRn(string clientId_, string sampleRn_)
        { 
            using (var clientDb = apidb.Client(clientId_))
            {
                // Returns every row with this sample_id and applies no paging or status filter.
                var result = await clientDb.QueryAsync<Sample>("SELECT * FROM sample WHERE sample_id = @sampleRn", new { sampleRn = sampleRn_ });
                // Count is set to 1 and Skip to 0 regardless of how many rows the query returned.
                return new PagedResponse<SampleViewModel>()
                {
                    Result = result.Select(r => r.ToViewModel()).ToArray(),
                    Count = 1,
                    Skip = 0
                };
            }
        }

        public async Task<Sample> GetSampleByPk(string clientId_, string samplePk_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                // Looks the sample up by its sid key; returns null when no row matches.
                var result = await clientDb.QueryFirstOrDefaultAsync<Sample>("SELECT * FROM `sample` WHERE `sid` = @samplePk", new { samplePk = samplePk_ });
                return result;
            }
        }

        public async Task<Sample> GetSampleByRn(string clientId_, string sampleRn_, bool idOnly_ = false)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                // With idOnly_ only sample_id is selected, so all other properties of the returned
                // Sample keep their default values.
                return await clientDb.QueryFirstOrDefaultAsync<Sample>($"SELECT {(idOnly_ ? "sample_id" : "*")} FROM sample WHERE sample_id = @sampleRn", new { sampleRn = sampleRn_ });
            }
        }

        public async Task MarkSampleAsCancelled(string clientId_, string sampleRn_)
        {
            var ex = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
            {
                // The multi-table UPDATE sets status 'X' on the sample and on every order joined
                // through sample_sid. Because of that join condition, a sample with no order rows
                // produces no match and is not changed.
                var q = @"
UPDATE
    `sample` s, `orders` o
SET 
    s.`status` = 'X',
    o.`status` = 'X'
WHERE 1=1
    AND s.sid = o.`sample_sid`
    AND s.`sample_id` = @sampleRn;
";

                await db.ExecuteAsync(q, new { sampleRn = sampleRn_ }, txn);
            });

            if (ex != null)
            {
                // The transaction's exception is rethrown to the caller, unlike the save methods,
                // which turn such exceptions into error entries.
                throw ex;
            }
        }
    }
}
