/*
 * Reads patient records from two sources and reconciles them. One source is the xLab database,
 * where a patient, visit, insurance, sample, medications, results, orders, ICDs and outgoing-list
 * rows are read by patient MRN, visit, sample id and accession number. The other is a tenant's
 * client database, where a patient is read into a MasterPatientObject wrapped in an ApiResponse.
 * xLab DTOs are turned into tenant objects by loading tenant lookup sets and running the Map*
 * steps in order. Static helpers turn Syncfusion grid search and sort requests into SQL fragments
 * and parameters through whitelisting field maps. SaveChanges compares the stored patient with the
 * posted model, then inserts a new patient and notifies Lorvolix, or saves only the diffed
 * changes.
 */
using System;
using System.Threading.Tasks;
using xLab.Enums;
using WebPortal.Types;
using xLab.Types;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel.DataAnnotations;

/// <summary>
/// Service level class
/// 
/// Internal work of this class shall not return ApiResponse types. Caler
/// decides what shall be responded.
/// 
/// </summary>

namespace WebPortal.Services

{
     public partial class ApiService
    {
        /// <summary>
        /// Read xLab Master Patient including all child tables. Takes input as 
        /// input __json formatted arguments:
        /// {
        ///     PatientMrn:string,
        ///     VisitId:string,
        ///     Sid:int,
        ///     Accno: string
        /// }
        /// </summary>
        public async Task<PatientDtoType> xLab_ReadMasterPatient(JToken dto_)
        {
            // The batch returns eight result sets that are read below in exactly this order,
            // because Dapper's grid reader only moves forward; adding, removing or reordering a
            // SELECT means changing the reads to match.
            string sql = @"
SELECT p.*, r.sr_code 
FROM patient p
LEFT JOIN racestatic r ON r.sr_idx = p.pt_race
WHERE p.pt_mrn = @Mrn;

SELECT v.*, b.bt_code, b.bt_description
FROM visit v
LEFT JOIN billingtype b ON b.bt_id = v.v_billtype
WHERE v_id = @VisitId;

SELECT vi.*, ip.ins_carriercode AS primarycarrier, si.ins_carriercode AS secondarycarrier
FROM visitins vi
LEFT JOIN insurance ip ON ip.ins_id = vi.vins_pinsurance
LEFT JOIN insurance si ON si.ins_id = vi.vins_sinsurance
WHERE vi.vins_vid = @VisitId;

SELECT s.*, u1.ucode AS collectedby, u2.ucode AS orderedby, p.doc_code AS doc_code 
FROM samples s
LEFT JOIN users u1 ON u1.UID = s.s_bycollected
LEFT JOIN users u2 ON u2.UID = s.s_byordered
LEFT JOIN physicians p ON p.doc_id = s.s_orderphysician
WHERE s.s_accno = @Accno;

SELECT s.*, m.pmed_name 
FROM sampledrug s
LEFT JOIN medication m ON m.pmed_idx = s.sd_mid
WHERE sd_sid = @Sid;

SELECT r.*
FROM results r
WHERE r.r_sid = @SID;

SELECT o.*, ts.ts_code, ts.ts_name, c.cs_name, c.cs_notes 
FROM orders o
LEFT JOIN teststatic ts ON ts.ts_id = o.o_testid
LEFT JOIN containerstatic c ON c.cs_id = ts.ts_primarycontainer
WHERE o.o_sid = @Sid;

SELECT i.*, ic.icd_desc
FROM samples s
LEFT JOIN orders o ON o.o_sid = s.s_id
LEFT JOIN xordtoicd i ON i.x_oid = o.o_id
LEFT JOIN icd ic ON ic.icd_code = i.x_icd
WHERE s.s_accno = @Accno;

";
            using (MySqlConnection xlabDb = apidb.xLab)
            {

                // Sid is read as int while the other keys stay strings; all four values bind to
                // every statement in the batch that names them.
                var o = await xlabDb.QueryMultipleAsync(sql, new
                {
                    Mrn = dto_.Value<string>("PatientMrn"),
                    VisitId = dto_.Value<string>("VisitId"),
                    Sid = dto_.Value<int>("Sid"),
                    Accno = dto_.Value<string>("Accno")
                });

                // Only the first patient row is used; when none exists an empty DTO is returned
                // and the remaining result sets are never read.
                PatientDtoType mPatient = o.Read<PatientDtoType>().FirstOrDefault();

                if (mPatient == null)
                {
                    return new PatientDtoType();
                }

                mPatient.status = eStatus.Existing;

                // The visit and insurance results are each reduced to their first row and flagged
                // Existing so later saves treat them as stored records.
                var visit = o.Read<VisitDtoType>().FirstOrDefault();

                if (visit != null)
                {
                    mPatient.visit = visit;
                    mPatient.visit.Status = eStatus.Existing;
                }

                var visitIns = o.Read<VisitInsuranceDtoType>().FirstOrDefault();

                if (visitIns != null)
                {
                    mPatient.visit.VisitInsurance = visitIns;
                    mPatient.visit.VisitInsurance.Status = eStatus.Existing;
                }

                // Medications, results, orders, ICDs and outgoing-list rows are read only when a
                // sample row was found, so those result sets are skipped otherwise.
                var sample = o.Read<SampleDtoType>().FirstOrDefault();

                if (sample != null)
                {
                    mPatient.visit.sample = sample;
                    sample.Status = eStatus.Existing;

                    mPatient.visit.sample.medications = o.Read<SampleMedicationDtoType>().ToList();

                    mPatient.visit.sample.SampleResults = o.Read<SampleResultDtoType>().ToList();

                    foreach (var x in mPatient.visit.sample.SampleResults)
                    {
                        x.Status = eStatus.Existing;
                    }

                    mPatient.visit.sample.orders = o.Read<OrderDtoType>().ToList();

                    foreach (var m in mPatient.visit.sample.orders)
                    {
                        m.Status = eStatus.Existing;
                    }

                    // The ICD query joins from samples by accession, so its rows can cover several
                    // orders; each row is attached only to the order whose o_id equals its x_oid,
                    // and rows matching no loaded order are dropped.
                    var icds = o.Read<OrderIcdDtoType>().ToList();

                    foreach (var itm in icds)
                    {
                        var order = mPatient.visit.sample.orders.Find(i => i.o_id == itm.x_oid);
                        
                        if (order != null)
                        {
                            itm.Status = eStatus.Existing;
                            order.Icds.Add(itm);
                        }
                    }

                    // This issues one extra query per order after the batch is fully read; for
                    // example, three orders cost three more round trips, and all their rows go
                    // into the single sample-level Ooutlist rather than into each order.
                    foreach (var mo in mPatient.visit.sample.orders)
                    {
                        string orderOoutLinesql = @"
SELECT oo.*
FROM
    ooutlist oo
WHERE oo_oid = @OID";

                        var t = await xlabDb.QueryAsync<OoutlistTypeDto>(orderOoutLinesql, new 
                        {
                            OID = mo.o_id
                        });

                        var oo = t.ToList();

                        foreach (var ooItem in oo)
                        {
                            ooItem.Status = eStatus.Existing;
                            mPatient.visit.sample.Ooutlist.Add(ooItem);
                        }
              
                    }

                }

                if (mPatient == null)
                {
                    return new PatientDtoType();
                }
                return mPatient;
            }
        }

        /// <summary>
        /// Read LORVOLIX client and given insurance transform into DTO 
        /// object InsuranceCompany
        /// </summary>
        /// <param name="dto_">Client ID and insurance ID</param>
        /// <returns></returns>
        public async Task<InsuranceCompany> Wp2_ReadInsuranceCompany(JToken dto_)
        {
            // The connection is chosen by the clientId key of the argument, and insuranceId
            // selects the row by idx.
            using (MySqlConnection clientDb = apidb.Client(dto_.Value<string>("clientId")))
            {
                try
                {
                    string sql = @"
SELECT
    *
FROM
    `insurance`
WHERE
    `idx` = @IDX
    ";

                    var result = await clientDb.QueryAsync<InsuranceCompany>(sql,
                        new
                        {
                            IDX = dto_.Value<int>("insuranceId")
                        }
                    );
                    // Yields the first matching row, or the type's default when no row has that
                    // idx.
                    return result.FirstOrDefault();

                }
                catch (Exception)
                {
                    throw;
                }

            }
        }

        /// <summary>
        /// Reads a patient from the tenant's own database by patient, visit and sample ids; any
        /// exception during the read is turned into the UnableToFetchData response instead of
        /// propagating.
        /// </summary>
        public async Task<ApiResponse<CreateMasterPatientResp>>
            xLab_ReadMasterPatient(string clientId_, int patient_id_, int visitIdx_, int sid_)
        {
            using (MySqlConnection clientDb = apidb.Client(clientId_))
            {

                var resp = new CreateMasterPatientResp();
                var sample = new Sample();

                try
                {

                    // Seven result sets, consumed in this order below; the early returns for a
                    // missing patient or visit leave the later sets unread.
                    string sql = @"
SELECT * FROM patient WHERE patient_id = @PatientId;
SELECT * FROM visit WHERE idx = @VisitIdx;
SELECT * FROM visitinsurance Where visit = @VisitIdx;
SELECT * FROM sample Where sid = @SampleId;

SELECT sm.*, m.name FROM sample_meds sm
LEFT JOIN medications m ON m.idx = sm.med_idx
WHERE sm.sid = @SampleId;

SELECT o.*, t.ts_code AS TestCode 
FROM orders o
LEFT JOIN systests t ON t.ts_id = o.test
WHERE sample_sid = @SampleId;

SELECT oi.*, i.code AS icd_code
FROM order_icd oi
LEFT JOIN icd i ON i.idx = oi.icd_idx
WHERE sid = @SampleId;
";

                    var q = await clientDb.QueryMultipleAsync(sql,
                    new
                    {
                        PatientId = patient_id_,
                        VisitIdx = visitIdx_,
                        SampleId = sid_
                    }
                    );

                    Patient psnt = q.Read<Patient>().FirstOrDefault();

                    // A missing patient still yields a wrapped response, with Patient set to null,
                    // rather than an error response.
                    if (psnt == null)
                    {
                        resp.MasterPatientObject.Patient = null;

                        return new ApiResponse<CreateMasterPatientResp>(resp);
                    }

                    resp.MasterPatientObject.Patient = psnt;

                    resp.MasterPatientObject.Patient.recordstatus = "Existing";

                    // Only the first visit row is attached, so the response holds at most one
                    // visit with at most one sample.
                    Visit mPsntVisit = q.Read<Visit>().FirstOrDefault();

                    if (mPsntVisit == null)
                    {
                        return new ApiResponse<CreateMasterPatientResp>(resp);
                    }

                    mPsntVisit.recordstatus = "Existing";

                    psnt.Visits.Add(mPsntVisit);

                    VisitInsurance insPsnt = q.Read<VisitInsurance>().FirstOrDefault();

                    if (insPsnt != null)
                    {
                        insPsnt.recordstatus = "Existing";
                        mPsntVisit.VisitInsurance = insPsnt;
                    }

                    Sample mPsntVisitSample = q.Read<Sample>().FirstOrDefault();

                    if (mPsntVisitSample != null)
                    {

                        mPsntVisitSample.recordstatus = "Existing";
                        mPsntVisit.Samples.Add(mPsntVisitSample);

                        // Each medication gets its sHrs text from hrs through
                        // SampleMedication.ReturnAge before the list is attached to the sample.
                        var m = q.Read<SampleMedication>().ToList();

                        foreach (var sm in m)
                        {

                            sm.sHrs = SampleMedication.ReturnAge(sm.hrs, false);
                            sm.recordstatus = "Existing";
                        }

                        mPsntVisitSample.Medications = m;

                        mPsntVisitSample.Orders = q.Read<Order>().ToList();

                        var icds = q.Read<OrderIcd>().ToList();

                        // ICDs are grouped onto orders by oid equal to order_id; an order with no
                        // matches keeps its OrderIcds unchanged, and ICD rows matching no order
                        // are not attached anywhere.
                        foreach (var m_order in mPsntVisitSample.Orders)
                        {
                            m_order.recordstatus = "Existing";

                            var fr = icds.FindAll(i => i.oid == m_order.order_id);

                            if (fr.Count > 0)
                            {
                                m_order.OrderIcds.AddRange(fr);

                                foreach (var iM_order in fr)
                                {
                                    iM_order.recordstatus = "Existing";
                                }
                            }
                        }

                    }

                    return new ApiResponse<CreateMasterPatientResp>(resp);
                }
                catch (Exception)

                {
                    return Api.UnableToFetchData<CreateMasterPatientResp>();

                }

            }
        }
        /// <summary>
        /// Transform xPatient ==> wpPatient (create new wpPatient)
        /// </summary>
        /// <param name="dto_"></param>
        /// <param name="patient"></param>
        /// <returns></returns>
        public async Task<MasterPatientObject> xLab_CreateNewWpPatient(JToken dto_, PatientDtoType patient)
        {
            // The tenant id comes from the clientId key; a skeleton of one patient, one visit and
            // one empty sample gives MapXlabToMaster existing targets to fill.
            var tenantId = dto_.Value<string>("clientId");
            
            var mpObj = new MasterPatientObject();

			mpObj.Patient = new Patient();

			Visit vis = new Visit();

	        vis.Samples.Add(new Sample());

	        mpObj.Patient.Visits.Add(vis);

            await MapXlabToMaster(mpObj, patient, tenantId);

            return mpObj;
        }

        /// <summary>
        ///  Update wpPatient from outdated xPatient
        /// </summary>
        /// <returns></returns>
        public async Task<MasterPatientObject> xLab_UpdatewpPatientFromxLab(
            JToken dto_, PatientDtoType xPatient_, MasterPatientObject MpObj)
        {
            // All tenant lookup sets are awaited one after another before any mapping starts; the
            // GetEthnicGroups result is not kept, and the xLab ethnic groups are what is passed to
            // MapPatient.
            var tenantId = dto_.Value<string>("clientId");

            //Get tests from this tenant system tests
            var sysTests = await GetSysTests(tenantId);

            //Get Icds from this tenants system codes
            var sysIcds = await GetIcds(tenantId);

            //Get Billing Types
            var sysBillingTypes = await GetBillingTypes(tenantId);

            //get medications from client
            var sysMedications = await GetMedications(tenantId);

            var sysInsuranceCompanies = await GetInsuranceCompanies(tenantId);

            //get physicians
            var sysPhysicians = await GetPhysiciansInternal(tenantId);

            //get users
            var sysUsers = await GetUsersInternal(tenantId);

            //read races
            var races = await GetRaces(tenantId);

            // read ethnic groups
            await GetEthnicGroups(tenantId);

            // read xLab Ethnic groups
            var xLabEthnicGroups = await GetXLabEthnicGroups();

            // The Map* steps run in hierarchy order (patient, visit, insurance, sample,
            // medications, orders), each mutating MpObj in place, which is then returned.
            await MapPatient(sysPhysicians, sysUsers, MpObj, xPatient_, races, xLabEthnicGroups, tenantId);

            await MapVisit(sysBillingTypes, MpObj, xPatient_, tenantId);

            await MapVisitInsurance(sysInsuranceCompanies, MpObj, xPatient_, tenantId);

            await MapSample(sysPhysicians, sysUsers, MpObj, xPatient_, tenantId);

            await MapMedications(sysMedications, MpObj, xPatient_, tenantId);

            await MapOrder(sysPhysicians, sysTests, sysIcds, sysUsers, MpObj, xPatient_, tenantId);

            return MpObj;
        }

        /// <summary>
        /// Read Param from the Sync Grid Model
        /// </summary>
        /// <param name="key_"></param>
        /// <param name="def_"></param>
        /// <returns></returns>
        private static (string s, bool isFilled) GetParamOrDefault(string key_, string def_,
            ref GridRequestContext b)
        {
            // Returns the stored value with true only when Params has the key, the value is a
            // string, and it is not blank after trimming; the value itself is returned untrimmed.
            // For example, "  " or a number yields (def_, false).
            if (b.model_.Params != null && b.model_.Params.TryGetValue(key_, out var x))
            {
                if (x is string y)
                {
                    if (!string.IsNullOrEmpty(y?.Trim()))
                    {
                        return (y, true);
                    }
                }
            }
            return (def_, false);
        }

        /// <summary>
        /// Translates a grid search field into the SQL columns to match; patient_fullname gives two
        /// columns so ApplySearch ORs a match on last name or first name, and unknown fields give
        /// null, which ApplySearch skips.
        /// </summary>
        internal static string[] MapSearchFieldToColumns(string field_)
        {
            switch (field_)
            {
                case "patient_rn":
                    return new[] { "p.`patient_mrn`" };
                case "patient_fullname":
                    return new[] { "p.`patient_lname`", "p.`patient_fname`" };
            }

            return null;
        }

        /// <summary>
        /// Whitelist of grid field names: an allowed name is returned unchanged and anything else
        /// becomes null.
        /// </summary>
        internal static string FilterAllowedField(string field_)
        {
            switch (field_)
            {
                case "patient_fullname":
                    return field_;
                case "patient_rn":
                    return field_;
                case "patient_sex":
                    return field_;
                case "patient_dob":
                    return field_;
                case "sample_rn":
                    return field_;
                case "dt_collected":
                    return field_;
                case "status":
                    return field_;
            }

            return null;
        }

        /// <summary>
        /// Maps camelCase sample grid fields to column names; any other field gives null, which
        /// ApplySort treats as no sort.
        /// </summary>
        internal static string MapSampleFieldToColumn(string field_)
        {
            switch (field_)
            {
                case "sampleRn":
                    return "Sample_id";
                case "dtCollected":
                    return "Dtcollected";
            }

            return null;
        }

        /// <summary>
        /// Same scheme for visit grid fields; unlisted names give null.
        /// </summary>
        internal static string MapVisitFieldToColumn(string field_)
        {
            switch (field_)
            {
                case "visitId":
                    return "Visitid";
                case "admitted":
                    return "Admitdatetime";
            }

            return null;
        }

        private static class Details
        {
            /// <summary>
            /// Apply Wherre Like filter
            /// </summary>
            /// <param name="model_">Request</param>
            /// <param name="sb_">Query Argument String Builder</param>
            /// <param name="dp_">Query Dynamic Parameters</param>
            /// <param name="applySearch">Applies Supported Search terms to Col</param>
            /// <returns></returns>
			public static bool ApplySearch(SyncfusionGridReqModel model_, StringBuilder sb_, DynamicParameters dp_, Func<string, string[]> applySearch)
            {
                // A null or empty Search array appends nothing and reports false.
                if ((model_.Search?.Length ?? -1) <= 0)
                {
                    return false;
                }

                // The group starts at FALSE and each matching column adds an OR, so a row passes
                // if any column matches; if no search field maps to columns, the group stays FALSE
                // and filters out every row.
                sb_.AppendLine(" AND (FALSE ");

                foreach (var item in model_.Search)
                {
                    foreach (var col in item.Fields)
                    {
                        var cols = applySearch(col);

                        if (cols is null)
                        {
                            continue;
                        }

                        // Wildcards come from the match mode; for Key " ab ", isEqual gives "=
                        // ab", isStartsWith gives "LIKE ab%", isEndsWith gives "LIKE %ab", and
                        // neither gives "LIKE %ab%".
                        string x1 = item.isEqual || item.isStartsWith ? string.Empty : "%";
                        string x2 = item.isEqual || item.isEndsWith ? string.Empty : "%";

                        string cmp = item.isEqual ? "=" : "LIKE";

                        foreach (var c in cols)
                        {
                            // The parameter is named after the grid field, not the column, so both
                            // columns of patient_fullname compare against the same
                            // @patient_fullname value; the search text reaches SQL only as a
                            // parameter, while column names come from the mapping function.
                            sb_.AppendLine(" OR " + c + " " + cmp + " @" + col);
                            dp_.Add("@" + col, x1 + item.Key.Trim() + x2);
                        }
                    }
                }
                sb_.AppendLine(")");

                return true;
            }

            /// <summary>
            /// Apply Sort 
            /// </summary>
            /// <param name="model_"></param>
            /// <param name="sb_"></param>
            /// <returns></returns>
			public static bool ApplySort(SyncfusionGridReqModel model_, StringBuilder sb_, Func<string, string> applySort)
            {
				// Only the first sort entry is applied; a null or empty Sorted array appends
				// nothing.
				if ((model_.Sorted?.Length ?? -1) <= 0)
				{
					return false;
				}

				var x = model_.Sorted[0];

				// An unmapped field appends nothing and reports false; a direction other than
				// "descending" sorts ascending.
				var field = applySort(x.Name);

                if (field != null)
                {

                    var s = x.Direction switch { "ascending" => "ASC", "descending" => "DESC", _ => "ASC" };

                    sb_.AppendLine("ORDER BY " + field + " " + s);

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Groups the client id, order model, open connection with its transaction, cancellation
        /// token, Lorvolix client and user for one save operation.
        /// </summary>
        private class SaveOperationBundle
        {
            public string ClientId { get; set; }
            public OrderContext Model { get; set; }
            public MySqlConnection ClientDb { get; set; }
            public MySqlTransaction ClientTxn { get; set; }
            public System.Threading.CancellationToken Token { get; set; }
            public LorvolixHttpClient Lorvolix { get; set; }
            public System.Security.Claims.ClaimsPrincipal User { get; set; }
        }

        /// <summary>
        /// Returns the validation or save errors; an empty list means the patient was saved, or
        /// that nothing needed saving.
        /// </summary>
        public async Task<List<SaveUpdateError>> SaveChanges(string clientId_, MasterPatientObject mpo_, LorvolixHttpClient lorvolix_)
        {
            List<SaveUpdateError> validateResult = new List<SaveUpdateError>();

            // The stored patient is read first so the model can be checked against it; a null
            // result means the patient is new.
            var queried = await ReadMasterPatient(clientId_, mpo_);

            var queriedPatient = queried?.Patient;

            var modelPatient = CurrentMpColapse(mpo_);

            // For an existing patient, CheckLastModified fills validateResult and a false result
            // stops the save before any write.
            if (queriedPatient != null && !CheckLastModified(queriedPatient, modelPatient, validateResult))
            {
                return validateResult;
            }

            // New patient: in the first visit's first sample, ICD entries with a blank code are
            // marked "None" so they are not inserted, then the model is expanded and inserted.
            if (queriedPatient == null)
            {
                // NEW

                var ic = modelPatient?.Visits?.FirstOrDefault()?.Samples?.FirstOrDefault()?.Orders;

                if (ic != null)
                {
                    foreach (var x in ic)
                    {
                        foreach (var i in x.OrderIcds)
                        {
                            if (string.IsNullOrWhiteSpace(i.icd_code))
                            {
                                i.recordstatus = "None";
                            }
                        }
                    }
                }

                MasterPatientObject patientExp = PatientExpand(modelPatient);

                var resp = await InsertOrUpdatePatient(clientId_, patientExp);

                // Any errors reported by InsertOrUpdatePatient are returned as they are, and no
                // notification is sent.
                if (resp.Data.Values.Count > 0)
                {
                    return resp.Data.Values;
                }

                // The notice uses the first visit and its first sample (0 when that visit holds
                // none).
                if (patientExp.Patient.Visits.Count > 0)
                {

                    //notify lorvolix for a new patient
                    var nw = new
                    {
                        tenantId = clientId_,
                        patientId = patientExp.Patient.Patient_id,
                        visitId = patientExp.Patient.Visits[0].Idx,
                        sampleId = patientExp.Patient.Visits[0].Samples.FirstOrDefault()?.Sid ?? 0
                    };
                    // Lorvolix is notified only after an insert that reported no errors.
                    await lorvolix_.NotifyAboutNewPatient(nw);
                }

                return validateResult;
            }

            DiffContextContainer diff = new DiffContextContainer();
            // Differences from the stored patient to the model are collected, and UpdatePatiendObj
            // builds an object carrying only the changes.
            queriedPatient.DiffTo(modelPatient, diff, eDiffMode.PROPERTIES);

            Patient pInsertUpdateP = DiffChanges.UpdatePatiendObj(queriedPatient, diff);

            // A null result means there is nothing to change, so no write is made and the empty
            // list is returned.
            if (pInsertUpdateP == null)
            {  // no difference but we do not update
                return validateResult;
            }

            // Data Changed, now save
            var MpEx = PatientExpand(pInsertUpdateP);

            // The changed patient is expanded and saved the same way as a new one; no notification
            // is sent for updates.
            var resp1 = await InsertOrUpdatePatient(clientId_, MpEx);

            if (resp1.Data.Values.Count > 0)
            {
                return resp1.Data.Values;
            }

            return validateResult;
        }

    }


}
