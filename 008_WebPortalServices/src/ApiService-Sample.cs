/*
 * Saves a sample and its child orders and medications to a client database. It also reads one
 * sample back with its orders, order ICD rows and medications, and looks up a visit together with
 * its insurance, patient and samples. Every method opens its connection through apidb for the
 * given client id. InsertOrUpdateSample branches on recordstatus and can take a new sample number
 * from the ACCNO auto number; it saves children only once the sample has its Sid, because each
 * child row is keyed by it. Save problems come back as error entries in the response Values rather
 * than as exceptions, and exceptions inside the try blocks become UnableToFetchData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Newtonsoft.Json;
using WebPortal.Types;

namespace WebPortal.Services
{
   public partial class ApiService
   {
        /// <summary>
        /// The returned Values list is empty on success. The first SaveUpdateError added marks the
        /// first failure, and processing stops there. Anything already written before that failure
        /// stays in place, such as the sample row when a later order fails; this method does
        /// nothing to undo it.
        /// </summary>
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateSample(string clientId_, Sample sample_)
        {
            try {
                var resp = new InsertOrUpdateResp();
                // A null recordstatus, or any value other than the three cases, matches nothing
                // and falls through to an empty, successful response.
                switch (sample_.recordstatus)
                {
                    case "New":
                        // ToUpper makes the placeholder match regardless of case, so "<auto>" also
                        // triggers numbering. A null Sample_id throws here and ends in the catch
                        // below.
                        if (sample_.Sample_id.ToUpper() == "<AUTO>")
                        {
                            // The system_settings module decides which ACCNO numbering variant
                            // AutoSelectType picks before a number is requested.
                            var settings = await GetSettingsByModule(clientId_, "system_settings");
                            var selection = AutoNumber.AutoSelectType(settings, "ACCNO");
                            var accnoResp = await GetAutoNumber(clientId_, "ACCNO", selection);
                            // A non-blank Error means no number was issued, so the sample is not
                            // inserted at all.
                            if (!string.IsNullOrWhiteSpace(accnoResp.Error))
                            {
                                resp.Values.Add(new SaveUpdateError { FieldName = "Sample", ErrorText = "No available Auto Sample Record Numbers available" });
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                            sample_.Sample_id = accnoResp.Value;
                        }
                        // The insert runs through the client transaction helper, and the callback
                        // writes the generated key into Sid on the same object as sample_. A
                        // non-null result is reported as error code 3 with its Message.
                        var writeError = await apidb.ClientTransaction(clientId_, async (db,txn,ct) => {
                            var s = sample_;
                            var id = await db.InsertAsync(s, txn);
                            s.Sid = id;
                        });
                        if (writeError != null) {
                            resp.Values.Add(new SaveUpdateError { ErrorCode = 3, FieldName = "", ErrorText = "Failed to Insert Sample: " + writeError.Message });
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }
                        // The status is set to Existing after the insert so that a later save of
                        // the same object takes the update path instead of inserting again.
                        sample_.recordstatus = "Existing";
                        // Each order is stamped with the new Sid before saving so that it links to
                        // this sample. The first order that reports errors ends the method, and no
                        // medications are saved after it.
                        foreach (var order in sample_.Orders) {
                            order.sample_sid = sample_.Sid;
                            var orderResp = await InsertOrUpdateOrder(clientId_, order);
                            if (orderResp.Data.Values.Count > 0) {
                                resp.Values.AddRange(orderResp.Data.Values);
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }
                        // Medications link through sid rather than sample_sid. As with orders, the
                        // first failing medication ends the save.
                        foreach (var medication in sample_.Medications) {
                            medication.sid = sample_.Sid;
                            var medResp = await InsertOrUpdateMedication(clientId_, medication);
                            if (medResp.Data.Values.Count > 0) {
                                resp.Values.AddRange(medResp.Data.Values);
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }
                        break;
                    // The update uses the key that Dapper.Contrib reads from the Sample type. A
                    // false result means no row was changed and is reported as error code 4.
                    case "Dirty":
                        // The connection is disposed before the children are saved, since each
                        // child save goes through its own method.
                        using (var clientDb = apidb.Client(clientId_)) {
                            var updated = await clientDb.UpdateAsync(sample_);
                            if (!updated) {
                                resp.Values.Add(new SaveUpdateError { ErrorCode = 4, FieldName = "", ErrorText = "Failed to Update Sample" });
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }
                        // Children are stamped with the existing Sid and saved exactly as in the
                        // New branch, stopping at the first error.
                        foreach (var order in sample_.Orders) {
                            order.sample_sid = sample_.Sid;
                            var orderResp = await InsertOrUpdateOrder(clientId_, order);
                            if (orderResp.Data.Values.Count > 0) {
                                resp.Values.AddRange(orderResp.Data.Values);
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }
                        foreach (var medication in sample_.Medications) {
                            medication.sid = sample_.Sid;
                            var medResp = await InsertOrUpdateMedication(clientId_, medication);
                            if (medResp.Data.Values.Count > 0) {
                                resp.Values.AddRange(medResp.Data.Values);
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }
                        break;
                    case "Delete":
                        break;
                } // switch
                
                return new ApiResponse<InsertOrUpdateResp>(resp);
             } catch (Exception ex) {
                var _ = ex.Message;
                return Api.UnableToFetchData<InsertOrUpdateResp>();
            }
        }

        /// <summary>
        /// Runs four SELECTs in one round trip. The result sets must be read in the order they
        /// appear in the SQL: sample, orders, order ICDs, medications.
        /// </summary>
        public async Task<ApiResponse<FindSampleResp>> SampleRead(FindSampleReq req_)
        {
            using(var clientDb = apidb.Client(req_.ClientId))
            {
                var sql = @"
SELECT * FROM sample WHERE sid = @SampleId;
SELECT * FROM orders WHERE sample_sid = @SampleId;
SELECT * FROM order_icd WHERE sid = @SampleId;
SELECT * FROM sample_meds WHERE sid = @SampleId;
    ";
                try {
                    var sample = new Sample();
                    var results = await clientDb.QueryMultipleAsync(sql, new { SampleId = req_.Sid });
                    // First throws when no sample has this sid, and the catch turns that into
                    // UnableToFetchData.
                    sample = results.Read<Sample>().First();
                    sample.Orders = results.Read<Order>().ToList();
                    var icds = results.Read<OrderIcd>().ToList();
                    sample.Medications = results.Read<SampleMedication>().ToList();
                    // ICD rows are fetched for the whole sample and then handed out by matching
                    // oid to order_id. For example, rows with oid 5, 5 and 7 give order 5 two
                    // entries and order 7 one. Rows whose oid matches no order are dropped.
                    foreach (var ord in sample.Orders) {
                        var additionalSample = icds.FindAll(i => i.oid == ord.order_id);
                        if (additionalSample.Count > 0) {
                            ord.OrderIcds.AddRange(additionalSample);
                        }
                    }
                    var resp = new FindSampleResp();
                    resp.Values.Add(sample);
                    return new ApiResponse<FindSampleResp>(resp);
                } catch (Exception ) {
                    return Api.UnableToFetchData<FindSampleResp>();
                }
            }
        }

        /// <summary>
        /// Builds the lookup in four dependent steps: the visit by VisitIdx, its first insurance
        /// row, the visit's patient, then every sample whose visit_id equals the visit's Idx.
        /// </summary>
        public async Task<ApiResponse<SamplesLookUpResp>> SamplesLookup(SamplesLookUpReq req_)
        {
            using (var clientDb = apidb.Client(req_.ClientId))
            {
                try {
                    var sql = @"
SELECT 
    v.idx, v.height, v.heightunits, v.weight, v.weightunits,
    v.sid, v.patientid, v.insurance, v.createdatetime,
    v.billingcode, v.admitdatetime, v.visitid
FROM
    visit v
WHERE
    v.idx = @VisitIdx";

                    // req_ itself is the parameter object, so Dapper binds @VisitIdx from its
                    // VisitIdx property.
                    var rows = await clientDb.QueryAsync<Visit>(sql, req_);
                    if (rows == null) {
                        return Api.UnableToFetchData<SamplesLookUpResp>();
                    }
                    var v = rows.ToList();
                    // v[0] throws when no visit matches, and the catch then returns
                    // UnableToFetchData, so Found is only ever set to true here.
                    var resp = new SamplesLookUpResp
                    {
                        Visit = v[0],
                        Found = true
                    };
                    sql = @"
SELECT
    *
FROM
    visitinsurance
WHERE
    visit = @VisitIdx
    ";

                    var visitIns = await clientDb.QueryAsync<VisitInsurance>(sql, new { req_.VisitIdx });
                    if (visitIns != null)
                    {
                        var vi = visitIns.ToList();
                        // Only the first insurance row is kept. A visit without one leaves
                        // VisitInsurance as it was.
                        if (vi.Count > 0)
                        {
                            resp.Visit.VisitInsurance = vi[0];
                        }
                    }
                    sql = @"
SELECT
    p.patient_id, p.patient_mrn, p.patient_ssn, p.patient_dob, 
    p.patient_sex, p.patient_lname, p.patient_fname, p.patient_initial,
    p.patient_race,  p.visits, p.addr1, p.addr2, p.city, p.state, 
    p.zip, p.country, p.homephone, p.workphone, p.cellphone, p.email, p.island
FROM
    patient p
WHERE
    p.patient_id = @Patientid";

                    // The anonymous object's property takes the name Patientid from the member it
                    // copies, and that name is what binds @Patientid.
                    var pats = await clientDb.QueryAsync<Patient>(sql, new { resp.Visit.Patientid });
                    if (rows == null) {
                        return Api.UnableToFetchData<SamplesLookUpResp>();
                    }
                    var pa = pats.ToList();
                    // A missing patient row makes pa[0] throw, which ends in UnableToFetchData.
                    resp.Patient = pa[0];
                    sql = @"
SELECT 
    s.sid, s.sample_id, s.visit_id, s.patient_id, s.placer,
    s.filler, s.fasting, s.STATUS, s.dtcollected, s.collectedby,
    s.dtordered, s.orderedby, s.dtsent, s.ordering_provider
FROM 
    sample s
WHERE
    s.visit_id = @Idx; 
";
                    var ss = await clientDb.QueryAsync<Sample>(sql, new { resp.Visit.Idx });
                    if (rows == null) {
                        return Api.UnableToFetchData<SamplesLookUpResp>();
                    }
                    // A visit with no samples yields an empty Values list, not an error.
                    resp.Values = ss.ToList();
                    return new ApiResponse<SamplesLookUpResp>(resp);
                } catch (Exception ex) {
                    _ = ex.Message;
                    return Api.UnableToFetchData<SamplesLookUpResp>();
                }
            }
            }
    }
}
