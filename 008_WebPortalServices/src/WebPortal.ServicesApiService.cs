/*
 * Loads and saves patient, visit, sample, order and medication records in a per-client MySQL
 * database opened through apidb.Client, and calls remote services over HTTP with JSON.
 * ReadMasterPatient fills a MasterPatientObject from one multi-statement query. CurrentMpColapse
 * folds its flat Visit and Sample into the Patient's nested lists, and PatientExpand goes the
 * other way by taking the first visit and first sample. Saving is driven by each record's
 * recordstatus string: New inserts, Dirty updates and Delete deletes, while rows read from the
 * database are marked Existing. InsertOrUpdateOrder saves an order, then its OrderIcds through
 * InsertOrUpdateOrderIcd, each write in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebPortal.Types;

namespace WebPortal.Services;

public partial class ApiService
{
    /// <summary>
    /// Builds a fresh MasterPatientObject from the database using the patient id and the optional
    /// visit idx and sample sid taken from mpo_. Every record it returns is tagged Existing, so a
    /// later save pass leaves it alone unless the record is changed.
    /// </summary>
    public async Task<MasterPatientObject> ReadMasterPatient(string clientId, MasterPatientObject mpo_)
    {
        MasterPatientObject readMpo = new MasterPatientObject();
        // The seven result sets come back in this order, and the Read calls below must consume
        // them in the same order, because Dapper's grid reader only moves forward.
        string query = """
                       
                       SELECT * FROM patient WHERE patient_id = @PatientId;
                       SELECT * FROM visit WHERE idx = @VisitIdx;
                       SELECT * FROM visitinsurance Where visit = @VisitIdx;
                       SELECT * FROM sample Where sid = @SampleId;
                       SELECT * FROM sample_meds Where sid = @SampleId;
                       SELECT * FROM orders WHERE sample_sid = @SampleId;
                       SELECT * FROM order_icd WHERE sid = @SampleId;
                       """;
        // Try to create the connection
        using var clientDb = apidb.Client(clientId);

        // Setup a multiple query that returns one of each object in our Master patient object.
        var multi = await clientDb.QueryMultipleAsync(query, new { PatientId = mpo_.Patient.Patient_id, VisitIdx = mpo_.Visit?.Idx, SampleId = mpo_.Sample?.Sid });
        
        // Read the patient, if none is found, stop processing.
        var patient = multi.Read<Patient>().FirstOrDefault();
        // If no patient is found, the result still holds its default members, so callers can tell
        // a missing patient apart only by inspecting Patient.
        if (patient == null)
        {
            return readMpo;
        }

        readMpo.Patient = patient;
        readMpo.Patient.recordstatus = "Existing";
        
        // Read the Visit, if none is found, stop processing.
        var visit = multi.Read<Visit>().FirstOrDefault();
        // When mpo_.Visit is null, VisitIdx is sent as NULL and "idx = NULL" matches no row in
        // SQL, so the method returns here with only the patient filled in.
        if (visit == null)
        {
            return readMpo;
        }

        readMpo.Visit = visit;
        readMpo.Visit.recordstatus = "Existing";
        
        // The visit is both the flat Visit and an entry in Patient.Visits, the same object in two
        // places, which matches the nested shape CurrentMpColapse builds.
        readMpo.Patient.Visits.Add(visit);

        // Insurance is attached to the visit and not to readMpo.VisitInsurance; PatientExpand
        // reads it back from Visit.VisitInsurance.
        var visitInsurance = multi.Read<VisitInsurance>().FirstOrDefault();
        if (visitInsurance != null)
        {
            readMpo.Visit.VisitInsurance = visitInsurance;
            readMpo.Visit.VisitInsurance.recordstatus = "Existing";
        }
        
        // If there is no sample, the medication, order and ICD result sets are never read. A
        // sample that is present is linked under the visit, like the visit under the patient.
        var sample = multi.Read<Sample>().FirstOrDefault();
        if (sample != null)
        {
            readMpo.Sample = sample;
            readMpo.Sample.recordstatus = "Existing";
            readMpo.Visit.Samples.Add(sample);

            readMpo.Sample.Medications = multi.Read<SampleMedication>().ToList();
            foreach (var expr in readMpo.Sample.Medications)
            {
                expr.recordstatus = "Existing";
            }

            readMpo.Sample.Orders = multi.Read<Order>().ToList();
            List<OrderIcd> oidcds;
            // All ICDs for the sample are read in one list and then shared out to orders by
            // matching oid to order_id. For example, orders 10 and 11 with ICD rows whose oid is
            // 10, 10 and 11 give order 10 two ICDs and order 11 one.
            oidcds = multi.Read<OrderIcd>().ToList();
            foreach (var order in readMpo.Sample.Orders)
            {
                order.recordstatus = "Existing";
                var oids = oidcds.FindAll(i => i.oid == order.order_id);
                if (oids.Count > 0)
                {
                    order.OrderIcds.AddRange(oids);
                    foreach (var expr in oids)
                    {
                        expr.recordstatus = "Existing";
                    }
                }
            }
        }
        return readMpo;
    }

    /// <summary>
    /// Turns the flat MasterPatientObject back into a single Patient graph, with the visit in
    /// Patient.Visits and the sample in that visit's Samples, creating the Samples list if it is
    /// null.
    /// </summary>
    public Patient CurrentMpColapse(MasterPatientObject current_)
    {
        if (current_.Visit != null)
        {
            // The visit is appended and the sample goes to that visit. Calling this twice adds
            // the visit twice.
            current_.Patient.Visits.Add(current_.Visit);
            if (current_.Sample != null)
            {
                if (current_.Visit.Samples == null)
                {
                    current_.Visit.Samples = new List<Sample>();
                }
                
                current_.Visit.Samples.Add(current_.Sample);
            }
        }
        return current_.Patient;
    }

    /// <summary>
    /// Wraps a Patient graph in a MasterPatientObject by taking the first visit and that visit's
    /// first sample, so any other visits or samples are reachable only through Patient.
    /// </summary>
    public MasterPatientObject PatientExpand(Patient patient_)
    {
        MasterPatientObject mpo = new MasterPatientObject();
        mpo.Patient = patient_;
        mpo.Visit = mpo.Patient?.Visits?.FirstOrDefault();
        mpo.VisitInsurance = mpo.Visit?.VisitInsurance;
        mpo.Sample = mpo.Visit?.Samples?.FirstOrDefault();
        if (mpo.Sample != null)
        {
            if (mpo.Sample?.Medications != null)
            {
                // Medications are copied only when mpo.SampleMedications already exists, because
                // the null-conditional call skips AddRange when that list is null.
                mpo.SampleMedications?.AddRange(mpo.Sample?.Medications);
            }
        }
            return mpo;
    }
    
    public async Task<PagedResponse<Medication>> PagedGetMedications(string clientId_, SyncfusionGridReqModel model_)
    {
        // "1=1" is always true, so the base query returns every medication and any filter text
        // added after it joins an existing WHERE clause.
        var sbSql = new StringBuilder(@"
            SELECT * FROM medications WHERE 1=1
        ");

        var sqlParams = new DynamicParameters();

        // Only the grid field "name" is mapped for searching, to the column Name. Any other field
        // maps to null.
        Details.ApplySearch(
            model_,
            sbSql,
            sqlParams,
            field => field switch
            {
                "name" => new[] { "Name" },
                _ => null
            }
        );

        // Sorting accepts only the field "name", passed through unchanged. Any other sort field
        // maps to null.
        Details.ApplySort(
            model_,
            sbSql,
            field => field switch
            {
                "name" => field,
                _ => null
            }
        );
        
        using var clientDb = apidb.Client(clientId_);
        
        // Returns both the total match count and the page of rows, so the grid can show the page
        // and the full count, echoing the requested Skip.
        var (total, rows) = await clientDb.QueryAsync_WithRowCount<Medication>(sbSql, sqlParams, model_);

        return new PagedResponse<Medication>
        {
            Result = rows.ToArray(),
            Count = total,
            Skip = model_.Skip
        };
    }

    /// <summary>
    /// Inserts the medication and writes the generated key back into Idx on the same object, since
    /// dbret and dto_ are one reference. A duplicate-key error becomes WP2ObjectExistsException;
    /// any other MySqlException passes up unchanged.
    /// </summary>
    public async Task<Medication> AddMedication(string clientId_, Medication dto_)
    {
        try
        {
            using var clientDb = apidb.Client(clientId_);
            var dbret = dto_;
            var rec = await clientDb.InsertAsync(dto_);
            dbret.Idx = rec;
            return dto_;
        }
        catch (MySqlException ex)
        when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
        {
            throw new WP2ObjectExistsException("Medication '" + dto_.Name + "' already exists.");
        }
    }

    /// <summary>
    /// Lists the medications linked to one sample through sample_meds, one dynamic row per link,
    /// with the link idx as ref_id and the hours value hrs.
    /// </summary>
    public async Task<List<object>> GetMedicationsForSampleByPk(string clientId_, string samplePk_)
    {
        using var clientDb = apidb.Client(clientId_);

        const string sql = @"
SELECT
    sm.idx as ref_id,
    s.sid as sample_id,
    m.idx AS med_id,
    m.name AS med_name,
    sm.hrs
FROM sample s
INNER JOIN sample_meds sm ON s.sid = sm.sid
INNER JOIN medications m ON m.idx = sm.med_idx
WHERE s.sid = @samplePk
";

        var result = await clientDb.QueryAsync<dynamic>(sql, new { samplePk = samplePk_ });
        // All serves here only as a loop: the lambda returns true, so every row is visited and
        // gets an sHrs member computed by SampleMedication.ReturnAge. The buffered result keeps
        // these changes for ToList.
        result.All(r =>
        {
            r.sHrs = SampleMedication.ReturnAge(r.hrs);
            return true;
        });

        return result.ToList();
        
    }

    public async Task<List<Medication>> GetMedications(string clientId_)
    {
        using var clientDb = apidb.Client(clientId_);

        return (await clientDb.GetAllAsync<Medication>()).ToList();
    }

    public async Task<MessagePostResp> IsServerOnLine(string url_, int timeOutSec_ = 5)
    {
        var o = new { Version = "Version" };
        try
        {
            using (var http = new HttpClient
                   {
                       BaseAddress = new Uri(url_),
                       Timeout = TimeSpan.FromSeconds(timeOutSec_)
                   })
            {
                // The HTTP status code is not checked: the body is parsed whatever the status, and
                // a non-JSON body ends in the catch below.
                var response = await http.PostAsync("version", new StringContent(JsonConvert.SerializeObject(o), Encoding.UTF8, "application/json"));
                using (var s = new StreamReader(await response.Content.ReadAsStreamAsync()))
                using (var r = new JsonTextReader(s))
                {
                    var _JsonIin = new JsonSerializer().Deserialize<JToken>(r);
                    // An empty body deserializes to null and is thrown, so it comes back through
                    // the catch as a failed response.
                    if (_JsonIin == null)
                    {
                        throw new Exception("No Data Returned");
                    }

                    return new MessagePostResp
                    {
                        Success = _JsonIin.Value<bool>("success"),
                        Message = _JsonIin.Value<string>("message")
                    };   
                }
            }
        }
        catch (Exception ex)
        {
            return new MessagePostResp
            {
                Success = false,
                Message = "Failed to connect to " + url_ + ". Exception: " + ex.Message
            };
        }
    }


    /// <summary>
    /// Serializes data_ as JSON, POSTs it to api_ relative to url_, and reads success and message
    /// from the JSON reply. Any exception during the post or the parsing is turned into a failed
    /// MessagePostResp.
    /// </summary>
    public async Task<MessagePostResp> PostMessage(string url_, string api_, object data_, int timeoutSec_ = 5)
    {
        try
        {
            using (var http = new HttpClient
                   {
                       BaseAddress = new Uri(url_),
                       Timeout = TimeSpan.FromSeconds(timeoutSec_)
                   })
            {
                var response = await http.PostAsync(api_, new StringContent(JsonConvert.SerializeObject(data_), Encoding.UTF8, "application/json"));
                using (var s = new StreamReader(await response.Content.ReadAsStreamAsync()))
                using (var r = new JsonTextReader(s))
                {
                    var _JsonIin = new JsonSerializer().Deserialize<JToken>(r);
                    return new MessagePostResp
                    {
                        Success = _JsonIin.Value<bool>("success"),
                        Message = _JsonIin.Value<string>("message")
                    };   
                }
            }
        }
        catch (Exception ex)
        {
            return new MessagePostResp
            {
                Success = false,
                Message = "Failed to connect to the Web Poral Client. Exception: " + ex.Message
            };
        }

    }

    /// <summary>
    /// Returns the nav strip items a user may see. An item is joined when the user's permission
    /// bits and the item's Permission share a bit: permissions 6 with Permission 4 gives 4 and is
    /// kept, while Permission 1 gives 0 and is dropped.
    /// </summary>
    public async Task<NavStripItem[]> GetNavStripFor(string clientId_, string userId_)
    {
        using var clientDb = apidb.Client(clientId_);

        // Ordering by Parent then Order puts the items of each parent together in display order.
        const string query = @"
SELECT
    n.*
FROM
    navstrip AS n
INNER JOIN user AS u ON
    u.permissions & n.Permission
WHERE
    u.user_id = @user_id
ORDER BY
    n.Parent, n.Order
";
        return (await clientDb.QueryAsync<NavStripItem>(query, new { user_id = userId_ })).ToArray();
    }

    /// <summary>
    /// Returns every nav strip row regardless of user, turning a null result into an empty list.
    /// </summary>
    public async Task<List<NavStripItem>> GetNavStripItems(string clientId_)
    {
        using var clientDb = apidb.Client(clientId_);

        var result = await clientDb.GetAllAsync<NavStripItem>();
        if (result == null)
        {
            result = new List<NavStripItem>();
        }

        return result.ToList();
    }

    /// <summary>
    /// Saves one OrderIcd according to its recordstatus. A New insert writes the generated key into
    /// idx, and a successful insert or update sets the status to Existing. A failed transaction
    /// adds one error with ErrorCode 3 and returns at once. Any other status does nothing.
    /// </summary>
    public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateOrderIcd(string clientId_, OrderIcd icd_)
    {
        InsertOrUpdateResp resp = new InsertOrUpdateResp();
        try
        {
            switch (icd_.recordstatus)
            {
                case "New":
                    // ClientTransaction's result is null on success; otherwise it carries a
                    // Message that is copied into the error text.
                    var inserted = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                    {
                        var dbret = icd_;
                        var rec = await db.InsertAsync(icd_, txn);
                        dbret.idx = rec;
                    });

                    if (inserted != null)
                    {
                        resp.Values.Add(new SaveUpdateError()
                        {
                            ErrorCode = 3, FieldName = "", ErrorText = "Failed to Insert Sample ICD: " + inserted.Message
                        });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }
                    else
                    {
                        icd_.recordstatus = "Existing";
                    }

                    break;

                case "Dirty":
                    var updated = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                    {
                        await db.UpdateAsync(icd_, txn);
                    });

                    if (updated != null)
                    {
                        resp.Values.Add(new SaveUpdateError()
                        {
                            ErrorCode = 3, FieldName = "", ErrorText = "Failed to Insert Sample ICD: " + updated.Message
                        });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }
                    else
                    {
                        icd_.recordstatus = "Existing";
                    }

                    break;
                
                // A successful delete leaves recordstatus as Delete.
                case "Delete":
                    var deleted = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                    {
                        await db.DeleteAsync(icd_, txn);
                    });

                    if (deleted != null)
                    {
                        resp.Values.Add(new SaveUpdateError()
                        {
                            ErrorCode = 3, FieldName = "", ErrorText = "Failed to Insert Sample ICD: " + deleted.Message
                        });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }

                    break;
            }

            return new ApiResponse<InsertOrUpdateResp>(resp);
        }
        catch (Exception ex)
        {
            var _ = ex.Message;
            return Api.UnableToFetchData<InsertOrUpdateResp>();
        }
    }

    /// <summary>
    /// Saves an order, then its ICDs. Each save runs in its own transaction, so an ICD failure does
    /// not undo an order already written. The first ICD that reports errors stops the loop, and
    /// ICDs saved before it stay saved.
    /// </summary>
    private async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateOrder(string clientId_, Order order_)
    {
        InsertOrUpdateResp resp = new InsertOrUpdateResp();
        resp.Values = new List<SaveUpdateError>();
        try
        {
            switch (order_.recordstatus)
            {
                case "New":
                    var inserted = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                    {
                        // The new order_id is stored on the order before the ICD loop, which
                        // copies it into each ICD's oid.
                        order_.order_id = await db.InsertAsync(order_, txn);
                    });

                    if (inserted != null)
                    {
                        resp.Values.Add(new SaveUpdateError()
                        {
                            ErrorCode = 3, FieldName = "", ErrorText = "Failed to Insert Order: " + inserted.Message
                        });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }

                    // Only an insert sets the order to Existing; a successful update keeps Dirty.
                    order_.recordstatus = "Existing";
                    break;

                case "Dirty":
                    var updated = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                    {
                        await db.UpdateAsync(order_, txn);
                    });

                    if (updated != null)
                    {
                        resp.Values.Add(new SaveUpdateError()
                        {
                            ErrorCode = 3, FieldName = "", ErrorText = "Failed to Update Order: " + updated.Message
                        });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }

                    break;

                case "Delete":
                    var deleted = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
                    {
                        await db.DeleteAsync(order_, txn);
                    });

                    if (deleted != null)
                    {
                        resp.Values.Add(new SaveUpdateError()
                        {
                            ErrorCode = 3, FieldName = "", ErrorText = "Failed to Delete Order: " + deleted.Message
                        });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }

                    // After a delete the method returns without visiting the order's ICDs.
                    return new ApiResponse<InsertOrUpdateResp>(resp);

                // Any other status, including Existing, returns at once with no errors, so the
                // ICDs of an unchanged order are not saved by this path.
                default:
                    return new ApiResponse<InsertOrUpdateResp>(resp);
            }

            // Each ICD is re-linked to the order's id and sample before saving, so ICDs added to a
            // new order point at the key just generated.
            foreach (var expr in order_.OrderIcds)
            {
                expr.oid = order_.order_id;
                expr.sid = order_.sample_sid;
                var resp1 = await InsertOrUpdateOrderIcd(clientId_, expr);
                // Any error from an ICD is merged into this response, and the loop stops there.
                if (resp1.Data.Values.Count > 0)
                {
                    resp.Values.AddRange(resp1.Data.Values);
                    return new ApiResponse<InsertOrUpdateResp>(resp);
                }
            }

            return new ApiResponse<InsertOrUpdateResp>(resp);
        }
        catch (Exception ex)
        {
            var _ = ex.Message;
            return Api.UnableToFetchData<InsertOrUpdateResp>();
        }
    }
}
