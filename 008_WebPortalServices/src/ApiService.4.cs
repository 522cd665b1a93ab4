/*
 * Maps one patient's sample data, read from the xLab MySQL database, onto the portal's
 * MasterPatientObject, and creates any physicians, users, medications, tests and ICD codes the
 * portal lacks along the way. MapSample, MapMedications and MapOrder all work on the first sample
 * of the first visit. MapSample is the one that creates that sample when it is missing; the other
 * two index it directly. Each takes caller-owned lists of portal records that it searches and
 * appends to, so later lookups in the same run find records created earlier. Updated portal
 * records go from "Existing" to "Dirty", records missing from xLab become "Delete", and "New" ones
 * are left alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using WebPortal.Types;
using WebPortal.Service.Extensions;
using Newtonsoft.Json;
using System.Net.Http;
using MySqlConnector;

using xLab.Types;
using xLab.Enums;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        /// <summary>
        /// Resolves an xLab physician to a portal physician id. A match on code returns that
        /// physician's id. If code doesn't match but upin does, nothing is added and null is
        /// returned. If neither matches, the physician is created through AddPhysician and its new
        /// id is returned.
        /// </summary>
        async Task<int?> TryAddPhysician(
            List<PhysicianViewModel> sysPhysicians,
            PhysicianDtoType xlabPhy_,
            PatientDtoType xLabPatient,
            string clientId)
        {
            int? rval = null;

            PhysicianViewModel phy = sysPhysicians.Find((p) => { return p.code == xlabPhy_.doc_code; });

            if (phy == null)
            {
                // 
                // if not found by code we will add using the upin
                // remember that each physicain address uses the system 
                // designated unique identifier called code.
                // for now the interop will only add physicians who have unique upin
                // you are probably thinking why? Well its simple, if a physician has an 
                // existing account token if we automatically append or change the 
                // providers email it would break the SSO process.
                phy = sysPhysicians.Find((p) => { return p.upin == xlabPhy_.doc_upin; });
                if (phy == null)
                {
                    // The new record carries the xLab doc_code as its code, which is what the
                    // first lookup above matches on in later calls.
                    PhysicianAddModel newPhy = new PhysicianAddModel()
                    {
                        code        = xlabPhy_.doc_code,
                        upin        = xlabPhy_.doc_upin,
                        lastName    = xlabPhy_.doc_lname,
                        firstName   = xlabPhy_.doc_fname,
                        middleName  = xlabPhy_.doc_middlename,
                        enabled     = true
                    };

                    PhysicianViewModel newVmPhy = await AddPhysician(clientId, newPhy);
                    // Appending keeps sysPhysicians in step with the portal, so MapSample and
                    // MapOrder find this physician when they search the list by code right after
                    // this returns.
                    sysPhysicians.Add(newVmPhy);
                    rval = newVmPhy.id;
                }
            }
            else
            {
                rval = phy.id;
            }

            return rval;
        }

        /// <summary>
        /// Copies the xLab sample onto Samples[0], then resolves the ordering physician, the
        /// orderer and the collector to portal ids. Always returns true. A failed user lookup
        /// leaves its id null, while a failed physician fetch throws out of the method.
        /// </summary>
        public async Task<bool> MapSample(
            List<PhysicianViewModel> sysPhysicians,
            List<UserViewModel> sysUsers,
            MasterPatientObject MpObj,
            PatientDtoType xLabPatient,
            string clientId)
        {
            Visit visit = MpObj.Patient.Visits[0];

            // Makes sure Samples[0] exists, creating the list too when it is null, so the mapping
            // below and the later MapMedications and MapOrder calls can index it.
            if (visit.Samples == null || visit.Samples.Count == 0)
            {
                (visit.Samples ??= new List<Sample>()).Add(new Sample());
            }

            xLabPatient.visit.sample.ToWebPortalType(visit.Samples[0]);

            if(xLabPatient.visit.sample.s_orderphysician.HasValue)
            {
                // First() throws when xLab has no physician row for the id, which ends the mapping
                // with an exception.
                PhysicianDtoType physician = (await xLab_PhysicianAsync(xLabPatient.visit.sample.s_orderphysician.Value)).First();

                Task<int?> createPhysicianTask = TryAddPhysician(sysPhysicians, physician, xLabPatient, clientId);
                // Result waits for TryAddPhysician to finish. A null result, from a upin-only
                // match, leaves Ordering_provider null and skips the user step.
                visit.Samples[0].Ordering_provider = createPhysicianTask.Result;

                if(createPhysicianTask.Result.HasValue)
                {
                    // Finds the physician by the sample's doc_code and passes its code, so a
                    // portal user with that same code is found or created for the provider.
                    var createdPhy = sysPhysicians.Find(p => p.code == xLabPatient.visit.sample.doc_code);
                    await GetOrAddPhysicianAsUser(sysUsers, createdPhy.code, xLabPatient.visit.sample.s_orderphysician, clientId);
                }
            }

            if(string.IsNullOrWhiteSpace(xLabPatient.visit.sample.orderedby) == false)
            {
                // GetOrAddUser returns null when it can't create the user, so Orderedby can be
                // null even when orderedby is not blank.
                Nullable<int> byWho = await GetOrAddUser(sysUsers, xLabPatient.visit.sample.orderedby,
                    xLabPatient.visit.sample.s_byordered, clientId);
                visit.Samples[0].Orderedby = byWho;
            }

            if(string.IsNullOrWhiteSpace(xLabPatient.visit.sample.collectedBy) == false)
            {
                Nullable<int> coWho = await GetOrAddUser(sysUsers, xLabPatient.visit.sample.collectedBy,
                    xLabPatient.visit.sample.s_bycollected, clientId);
                visit.Samples[0].Collectedby = coWho;
            }

            // Only "Existing" becomes "Dirty"; a sample in any other status keeps it, so a freshly
            // added sample is not reported as an update.
            if (visit.Samples[0].recordstatus == "Existing")
            {
                visit.Samples[0].recordstatus = "Dirty";
            }

            return true;
        }

        /// <summary>
        /// Finds a portal user by code, ignoring case, after stripping a client id prefix. If none
        /// is found, it reads the xLab user by id, creates a portal user from its name, login and
        /// password, adds it to sysUsers and returns the new id. Any exception along the way,
        /// including a null UserId_ or an empty xLab result, gives null.
        /// </summary>
        async Task<int?> GetOrAddUser(List<UserViewModel> sysUsers, string UserCode_, int? UserId_, string clientId )
        {
#region Client Id Prefix Fix
            // Some labs prefix their user codes with the client id;
            // strip it before matching against the portal users.
            if (UserCode_.Length > clientId.Length && UserCode_.StartsWith(clientId, StringComparison.Ordinal))
            {
                // For example, with clientId "AB" the code "AB123" becomes "123". "AB" alone is
                // kept because the code must be longer than the prefix, and "ab123" is kept
                // because the prefix check is case-sensitive.
                UserCode_ = UserCode_.Substring(clientId.Length);
            }
#endregion

            // The code match ignores case, so "x12" finds a portal user coded "X12".
            var user = sysUsers.FirstOrDefault((itm) => { return String.Compare(itm.code, UserCode_, StringComparison.OrdinalIgnoreCase) == 0; });
            if(user != null)
            { 
                return user.id;
            }

            try
            {
                var tempuser = (await xLab_UserAsync(UserId_.Value)).First();    

            UserAddModel newUser = new UserAddModel()
            {
                enabled     = true,
                code        = UserCode_,
                lastName    = tempuser.ULname,
                firstName   = tempuser.UFname,
                username    = tempuser.ULogin,
                password    = tempuser.UPassword,
                homePage    = "/portal/inbox"
            };
                // The ACL is set before AddUser, and the same value is turned into Permissions on
                // the returned user. That way the entry cached in sysUsers carries permissions
                // without being read back.
                newUser.acl             = WebPortalUser.eACL.Admin_Api_Users_Master_Getter;
                user                    = await AddUser(clientId, newUser);
                user.Permissions        = WebPortalUser.PermissionList.FromAcl(newUser.acl);
                sysUsers.Add(user);
                return user.id;
            }
            catch(Exception)
            {
              return null;
            }
        }

        // Add As User seems to make the most sense here as we couple the physician with a user to both
        // establish physician password and provider access to the system
        async Task<int?> GetOrAddPhysicianAsUser(List<UserViewModel> sysUsers, string PhysicianCode_, int? PhysicianId_, string clientId)
        {
            // Matches portal users by physician code, ignoring case. Unlike GetOrAddUser, no
            // client id prefix is stripped first.
            var user = sysUsers.FirstOrDefault((itm) => { return String.Compare(itm.code, PhysicianCode_, StringComparison.OrdinalIgnoreCase) == 0; });
            if(user != null)
            { 
                return user.id;
            }

            try
            {
                // First() throws when no physician row exists, and a null PhysicianId_ throws on
                // Value. Both are caught below and return -1 instead of null, so a caller testing
                // HasValue still sees a value.
                var tempuser = (await xLab_PhysicianAsync(PhysicianId_.Value)).First();    

                // Both username and code come from doc_code, so the physician signs in with that
                // code.
                UserAddModel newUser = new UserAddModel()
                {
                    enabled     = true,
                    code        = tempuser.doc_code,
                    lastName    = tempuser.doc_lname,
                    firstName   = tempuser.doc_fname,
                    username    = tempuser.doc_code,
                    homePage    = "/portal/inbox"
                };

                // After trimming, a null, empty or whitespace-only stored password is replaced by
                // 24 random bytes in Base64, which is 32 characters.
                string dbPassword = tempuser.doc_password?.Trim();
                if(string.IsNullOrEmpty(dbPassword))
                {
                    dbPassword = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
                }

                newUser.password = dbPassword;
                newUser.acl = WebPortalUser.eACL.Admin_Api_Users_Master_Getter;

                user                    = await AddUser(clientId, newUser);
                user.Permissions        = WebPortalUser.PermissionList.FromAcl(newUser.acl);
                sysUsers.Add(user);
                return user.id;
            }
            catch(Exception)
            {
              return -1;
            }
        }

        /// <summary>
        /// Makes sure each xLab medication exists in the portal catalogue and on Samples[0], keyed
        /// by catalogue Idx. Every non-"New" sample medication whose name is no longer in the xLab
        /// list is then marked "Delete". It indexes Samples[0] directly, so MapSample must run
        /// first.
        /// </summary>
        public async Task<bool> MapMedications(
            List<Medication> sysMedications,
            MasterPatientObject MpObj,
            PatientDtoType xLabPatient,
            string clientId)
        {
            Visit visit = MpObj.Patient.Visits[0];

            foreach(var itm in xLabPatient.visit.sample.medications)
            {
                SampleMedication MpSampleMed = new SampleMedication();
                // short circuit
                Medication med = sysMedications.FirstOrDefault((m) => { return m.Name == itm.pmed_name; });

                if(med == null)
                {
                    // Catalogue matching by name is exact, so a name that differs only in case is
                    // added as another entry.
                    med = await AddMedication(clientId, new Medication {Name = itm.pmed_name});
                    sysMedications.Add(med);
                }

                MpSampleMed.med_idx = med.Idx;
                MpSampleMed.hrs = itm.sd_hrs;
                MpSampleMed.sHrs = SampleMedication.ReturnAge(itm.sd_hrs);
                MpSampleMed.name = med.Name;

                // Adds the medication only when none with the same catalogue index is on the
                // sample yet, so rerunning the mapping adds no duplicates. An entry that is
                // already there keeps its earlier hours.
                SampleMedication found = visit.Samples[0].Medications.Find((m) => { return m.med_idx == MpSampleMed.med_idx; });

                if( found == null)
                {
                    visit.Samples[0].Medications.Add(MpSampleMed);
                }
            }

            foreach(var itm in visit.Samples[0].Medications)
            {
                // Entries with status "New" are skipped, so this pass never marks them for
                // deletion.
                if (itm.recordstatus == "New")
                    continue;

                // Matching here is by name, not index. For example, if xLab lists only "Aspirin"
                // and the sample holds non-"New" "Aspirin" and "Ibuprofen", then "Ibuprofen"
                // becomes "Delete".
                if(xLabPatient.visit.sample.medications.Find( (m) => {return m.pmed_name == itm.name; })
                    == null)
                {
                    itm.recordstatus = "Delete";
                }
            }

            return true;
        }

        /// <summary>
        /// For each xLab order, it makes sure the test is in sysTests, then updates the sample
        /// order with the same test code or adds a new one, and then attaches any missing ICD
        /// codes. Afterwards, every non-"New" order whose test code has no xLab order outside
        /// status "D" is marked "Delete". Always returns true unless an xLab read throws.
        /// </summary>
        public async Task<bool> MapOrder(
            List<PhysicianViewModel> sysPhysicians,
            List<SysTest> sysTests,
            List<Icd> sysIcds,
            List<UserViewModel> sysUsers,
            MasterPatientObject MpObj,
            PatientDtoType xLabPatient,
            string clientId)
        {
            Visit visit = MpObj.Patient.Visits[0];

            foreach (var itm in xLabPatient.visit.sample.orders)
            {
                //short circuit
                SysTest tc = sysTests.Find((t) => { return t.ts_code == itm.ts_code; });
                if (tc == null)
                {
                    // An unknown test is built from xLab. o_testid.Value throws when it is null,
                    // and xTest[0] throws when no row is returned.
                    List<TestDtoType> xTest = await xLab_TestAsync(itm.o_testid.Value);
                    // DefaultIfEmpty supplies a blank XoeTypeDto when the xoets query finds no
                    // row. xXoe[0] then always exists, and the priority, approval and order fields
                    // take that object's defaults.
                    List<XoeTypeDto> xXoe   = (await xLab_XoeAsync(1,xTest[0].ts_code)).DefaultIfEmpty(new XoeTypeDto()).ToList();
                    tc                      = new SysTest()
                {
                    ts_name                 = xTest[0].ts_name, 
                    ts_code                 = xTest[0].ts_code,
                    ts_instructions         = xTest[0].ts_note,
                    ts_container            = xTest[0].ts_container,
                    ts_supports_priority    = xXoe[0].xoe_allowpriority,
                    ts_requires_approval    = xXoe[0].xoe_requires_approval,
                    ts_order                = xXoe[0].xoe_order,
                    ts_visible              = true
                };

                    await InsertTestAsync(clientId, tc);
                    // Adding to sysTests lets later orders with the same ts_code skip the xLab
                    // fetch and the insert.
                    sysTests.Add(tc);
                }

                // have to use this b/c the result has a 1 to 1 with test.
                Order orderObj = visit.Samples[0].Orders.Find((o) => { return o.TestCode == itm.ts_code; });
                if(orderObj != null)
                {
                    // For an existing order, the test, timestamps, status, collector and requester
                    // are refreshed. GetOrAddUser may create portal users here. Unlike the
                    // new-order branch, ordering_provider is not reassigned.
                    orderObj.test = tc.ts_id;
                    orderObj.collected_timestamp = itm.o_dtcollected;
                    orderObj.collector_identifier = string.IsNullOrWhiteSpace(xLabPatient.visit.sample.collectedBy)
                        ? (int?)null : await GetOrAddUser(sysUsers, xLabPatient.visit.sample.collectedBy, 
                        xLabPatient.visit.sample.s_bycollected, clientId);

                    orderObj.requested_timestamp = xLabPatient.visit.sample.s_dtordered;
                    orderObj.requestor_identifier = string.IsNullOrWhiteSpace(xLabPatient.visit.sample.orderedby)
                        ? (int?)null : await GetOrAddUser(sysUsers, xLabPatient.visit.sample.orderedby,
                        xLabPatient.visit.sample.s_byordered, clientId);
                    orderObj.received_timestamp = xLabPatient.visit.sample.s_dtreceived;
                    orderObj.status = itm.o_status;

                    if (orderObj.recordstatus == "Existing")
                    {
                        orderObj.recordstatus = "Dirty";
                    }
                }
                else
                {
                    // TestCode is set so that the lookup above and the deletion pass below match
                    // this order by test code on later runs.
                    orderObj = new Order()
                {
                    test                    = tc.ts_id,
                    collected_timestamp     = itm.o_dtcollected,
                    collector_identifier    = string.IsNullOrWhiteSpace(xLabPatient.visit.sample.collectedBy)
                        ? (int?)null : await GetOrAddUser(sysUsers, xLabPatient.visit.sample.collectedBy, 
                        xLabPatient.visit.sample.s_bycollected, clientId),
                    requested_timestamp     = xLabPatient.visit.sample.s_dtordered,
                    requestor_identifier    = string.IsNullOrWhiteSpace(xLabPatient.visit.sample.orderedby)
                        ? (int?)null : await GetOrAddUser(sysUsers, xLabPatient.visit.sample.orderedby,
                        xLabPatient.visit.sample.s_byordered, clientId),
                    received_timestamp      = xLabPatient.visit.sample.s_dtreceived,
                    TestCode                = itm.ts_code,
                    status                  = itm.o_status
                };

                    if(xLabPatient.visit.sample.s_orderphysician.HasValue)
                    {
                        PhysicianDtoType phy = (await xLab_PhysicianAsync(xLabPatient.visit.sample.s_orderphysician.Value)).First();

                        Task<int?> createPhysicianTask = TryAddPhysician(sysPhysicians, phy, xLabPatient, clientId);
                        // Result waits for TryAddPhysician. A null result, from a upin-only match,
                        // leaves ordering_provider null and skips the user step.
                        orderObj.ordering_provider = createPhysicianTask.Result;

                        if(createPhysicianTask.Result.HasValue)
                        {
                            var createdPhy = sysPhysicians.Find(p => p.code == xLabPatient.visit.sample.doc_code);
                            await GetOrAddPhysicianAsUser(sysUsers, createdPhy.code, xLabPatient.visit.sample.s_orderphysician, clientId);                       }
                    }

                    // Only orders built in this branch are added; updated orders are already in
                    // the list.
                    visit.Samples[0].Orders.Add(orderObj);
                }


                // Each ICD is looked up in the cached catalogue. A missing one is added through
                // AddIcd, converted from the returned view model and cached, so later orders reuse
                // it.
                foreach (var icd in itm.Icds)
                {
                    //short circuit;
                    Icd x = sysIcds.FirstOrDefault((i) => {return i.Code == icd.x_icd; });

                    if(x == null)
                    {
                        IcdViewModel viewModelIcd = await AddIcd(clientId, new IcdAddModel() {Code = icd.x_icd,
                            Description = icd.icd_desc});
                        x = new Icd() { Idx = viewModelIcd.id, Code = viewModelIcd.code, Description = viewModelIcd.description };
                        sysIcds.Add(x);
                    } 

                    // Links the ICD once per code on each order, so repeated runs don't add
                    // duplicates.
                    if(orderObj.OrderIcds.Find((i) => {return i.icd_code == icd.x_icd; }) == null)
                    {
                        orderObj.OrderIcds.Add(new OrderIcd() {icd_idx = x.Idx, icd_code = x.Code});
                    }
                }
            }

            foreach(var order in visit.Samples[0].Orders)
            {
                // Skip New Orders
                if (order.recordstatus == "New")
                    continue;

                //so lets say a test is canceled and then we delete, we need to tell WebPortal its gone
                if (xLabPatient.visit.sample.orders.Find((o) =>
                {
                    // For example, a non-"New" order for test code "X1" stays only when xLab has
                    // an "X1" order whose status is not "D". If the only match is "D", or there is
                    // none, the order becomes "Delete".
                    return o.ts_code == order.TestCode && o.o_status != "D";
                })
                    == null)
                {
                    order.recordstatus = "Delete";
                }
            }


            return true;
        }


#region "xLab Packets Interop Query"
        /// <summary>
        /// Returns every insurance row with that ins_id, or an empty list when there is none. Like
        /// the helpers below, it passes values as Dapper parameters and disposes the connection
        /// from apidb.xLab when the using block ends.
        /// </summary>
        public async Task<List<InsuranceCompanyDtoType>> xLab_InsuranceCompany (int id_)
        {
            var query = "SELECT * FROM insurance WHERE ins_id = @id";

            using(MySqlConnection xlabDb = apidb.xLab)
             {
                return (await xlabDb.QueryAsync<InsuranceCompanyDtoType>(query, new { id = id_ })).ToList();
             }
        }
        public async Task<List<PhysicianDtoType>> xLab_PhysicianAsync(int id_)
        {
            var query = "SELECT * FROM physicians WHERE doc_id = @id";

            using(MySqlConnection xlabDb = apidb.xLab)
             {
                return (await xlabDb.QueryAsync<PhysicianDtoType>(query, new { id = id_ })).ToList();
             }
        }

        public async Task<List<UserDtoType>> xLab_UserAsync(int id_)
        {
            var query = "SELECT * FROM users WHERE UID = @id";
            using(MySqlConnection xlabDb = apidb.xLab)
             {
                return (await xlabDb.QueryAsync<UserDtoType>(query, new { id = id_ })).ToList();
             }
        }

        /// <summary>
        /// The LEFT JOIN keeps a test that has no primary container; ts_container is then null.
        /// </summary>
        public async Task<List<TestDtoType>> xLab_TestAsync(int id_)
        {
            var query = @"
SELECT
    t.*,
    cs.cs_name AS ts_container
FROM
    teststatic t
    LEFT JOIN containerstatic cs
        ON cs.cs_id = t.ts_primarycontainer
WHERE
    t.ts_id = @id";

            using(MySqlConnection xlabDb = apidb.xLab)
             {
                return (await xlabDb.QueryAsync<TestDtoType>(query, new { id = id_ })).ToList();
             }
        }


        public async Task<List<XoeTypeDto>> xLab_XoeAsync(int facility_, string testcode_)
        {
            var query = @"
SELECT
    x.*
FROM
    xoets x
WHERE
    x.xoe_facility = @id
AND
    x.xoe_tscode = @Tscode";
            using(MySqlConnection xlabDb = apidb.xLab)
             {
                return (await xlabDb.QueryAsync<XoeTypeDto>(query, new { id = facility_, Tscode = testcode_ })).ToList();
             }
        }

        /// <summary>
        /// QueryFirstOrDefault gives null when no insurance row has that carrier code.
        /// </summary>
        public async Task<InsuranceCompanyDtoType> xLab_ReadInsuranceCompany (string carriercode_)
        {
            var query = @"
SELECT
    *
FROM
    `insurance`
WHERE
    `ins_carriercode` = @CarrierCode";
            using(MySqlConnection xlabDb = apidb.xLab)
             {
                return (await xlabDb.QueryFirstOrDefaultAsync<InsuranceCompanyDtoType>(query, new { CarrierCode = carriercode_ }));
             }
        }

        /// <summary>
        /// Cancels a sample in xLab by accession number. Orders and results not in status "V" are
        /// set to "D", and outbound entries for "D" orders are removed. The sample itself becomes
        /// "D" when no "V" order remains, and "V" otherwise. Always returns true.
        /// </summary>
        public async Task<bool> xLab_DeleteSample (string accno_)
        {
            SampleDtoType sample = await xLab_ReadSample(accno_);

            // Proceeds only when Status is VALID, which xLab_ReadSample sets just for rows it
            // found.
            if (sample.Status != eStatus.VALID)
            {
                return true;
            }

            Nullable<int> sid = sample.s_id;
            using(MySqlConnection xlabDb = apidb.xLab)
            {
                string stmnt_cancel_order_part = @"
UPDATE
    `orders`
SET `o_status` = @OSTATUS
WHERE
    `o_sid` = @SID
AND
    `o_status` != @VSTATUS";
                // For example, a sample with orders in "V", "P" and "D" ends with "V", "D" and
                // "D". The same rule is then applied to its results.
                await xlabDb.ExecuteAsync(stmnt_cancel_order_part, new { SID = sid, OSTATUS = "D", VSTATUS = "V" });

                string stmnt_cancel_results_part = @"
UPDATE
    `results`
SET
    `r_status` = @OSTATUS
WHERE
    `r_sid` = @SID
AND
    `r_status` != @VSTATUS";
                await xlabDb.ExecuteAsync(stmnt_cancel_results_part, new { SID = sid, OSTATUS = "D", VSTATUS = "V" });

                string statusCheckQuery = @"
SELECT
    *
FROM
    `orders`
WHERE
    `o_sid` = @SID";

                 // The orders are read back after the updates, so the loop sees the new statuses.
                 // Every "D" order, including ones that were already "D", has its ooutlist rows
                 // deleted.
                 IEnumerable<OrderDtoType> orders = (await xlabDb.QueryAsync<OrderDtoType>(statusCheckQuery, new { SID = sid } ));
                 List<OrderDtoType> ordersList = orders.ToList();

                 /* remove unsent orders from the outbound list */
                 foreach (OrderDtoType o in ordersList)
                 {
                     if(o.o_status == "D")
                     {
                        string stmntUnsent = @"
DELETE FROM
    `ooutlist`
WHERE
    `oo_oid` = @OID";
                        await xlabDb.ExecuteAsync(stmntUnsent, new { OID = o.o_id } ); 
                     }
                 }

                // if there is an orders in valid status 
                OrderDtoType tmp = ordersList.Find(o => (o.o_status == "V"));

                string stmntUpdateSample = string.Empty;
                string sstatus = string.Empty;

                // Both branches run the same statement; only the status value differs. One
                // remaining "V" order is enough to keep the sample "V".
                if (tmp == null)
                {
                    sstatus = "D";
                     stmntUpdateSample = @"
UPDATE
    `samples`
SET
    `s_status` = @SSTATUS
WHERE
    `s_id` = @SID
";
                }
                else
                {
                    sstatus = "V";
                    stmntUpdateSample = @"
UPDATE
    `samples`
SET
    `s_status` = @SSTATUS
WHERE
    `s_id` = @SID
";
                }

                await xlabDb.ExecuteAsync(stmntUpdateSample, new { SID = sid, SSTATUS = sstatus } );

                // The sample's soutlist entry is removed only when the whole sample ended in "D".
                if(sstatus == "D")
                {
                    string stmntUnsent = @"
DELETE FROM
    `soutlist`
WHERE
    `so_sid` = @SID
";
                        await xlabDb.ExecuteAsync(stmntUnsent, new { SID = sid } ); 
                }

                return true;
            }
        }

        /// <summary>
        /// Never returns null. When no row matches the accession, it returns a blank SampleDtoType,
        /// and only a row that was found gets Status VALID. xLab_DeleteSample relies on that
        /// status.
        /// </summary>
        public async Task<SampleDtoType> xLab_ReadSample(string accno_)
        {
            var query = "SELECT * FROM samples WHERE s_accno = @accno";
            using(MySqlConnection xlabDb = apidb.xLab)
            {
                SampleDtoType s = (await xlabDb.QueryFirstOrDefaultAsync<SampleDtoType>(query, new { accno = accno_ } ));

                if (s != null)
                {
                    s.Status = eStatus.VALID;
                }

                s = s ?? new SampleDtoType();

                return s;
            }
        }

#endregion

    }   
}
